/*
 * Code-behind for the reframe settings view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorneRex
{
    public partial class ReframeSettingsView : UserControl
    {
        public ReframeSettingsView()
        {
            InitializeComponent();
        }
    }
}
