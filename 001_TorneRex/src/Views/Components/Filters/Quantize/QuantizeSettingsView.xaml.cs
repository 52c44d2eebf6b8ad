/*
 * Code-behind for the quantize settings view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorneRex
{
    public partial class QuantizeSettingsView : UserControl
    {
        public QuantizeSettingsView()
        {
            InitializeComponent();
        }
    }
}
