/*
 * Code-behind for the navigation bar; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorneRex
{
	public partial class NavBar : UserControl
	{
		public NavBar()
		{
			InitializeComponent();
		}
	}
}
