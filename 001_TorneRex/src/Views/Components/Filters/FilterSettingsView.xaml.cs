/*
 * Code-behind that only loads the control's XAML-defined layout.
 */
using ColorPicker;
using System.Windows.Controls;

namespace TorneRex
{
    public partial class FilterSettingsView : UserControl
    {
        public FilterSettingsView()
        {
            InitializeComponent();
        }
    }
}
