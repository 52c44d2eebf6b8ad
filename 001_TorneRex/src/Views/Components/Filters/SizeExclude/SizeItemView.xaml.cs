/*
 * Code-behind for one size exclusion row; it only loads its XAML.
 */
using System.Windows.Controls;


namespace TorneRex
{

    public partial class SizeItemView : UserControl
    {
        public SizeItemView()
        {
            InitializeComponent();
        }
    }
}
