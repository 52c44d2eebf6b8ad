/*
 * Code-behind for the size exclusion form; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorneRex
{
    public partial class SizeExcludeFormView : UserControl
    {
        public SizeExcludeFormView()
        {
            InitializeComponent();
        }
    }
}
