/*
 * Code-behind for the resource usage display; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorneRex
{
	public partial class ResourceUsageInfo : UserControl
	{
		public ResourceUsageInfo()
		{
			InitializeComponent();
		}
	}
}
