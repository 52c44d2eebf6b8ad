/*
 * Code-behind for the size exclusion list; it only loads its XAML.
 */
using System.Windows.Controls;


namespace TorneRex
{
    public partial class SizeExcludeListView : UserControl
    {
        public SizeExcludeListView()
        {
            InitializeComponent();
        }
    }
}
