/*
 * Code-behind for the enhancement settings view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorneRex
{
    public partial class EnchanceSettingsView : UserControl
    {
        public EnchanceSettingsView()
        {
            InitializeComponent();
        }
    }
}
