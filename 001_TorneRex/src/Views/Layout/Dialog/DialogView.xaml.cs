/*
 * Code-behind for the dialog host; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorneRex
{
	public partial class DialogView : UserControl
	{
		public DialogView()
		{
			InitializeComponent();
		}
	}
}
