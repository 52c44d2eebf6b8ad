using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for WatermarkSettingsView.xaml
    /// </summary>
    public partial class WatermarkSettingsView : UserControl
    {
        public WatermarkSettingsView()
        {
            // Builds the controls declared in the XAML; named elements exist only afterwards.
            InitializeComponent();
        }
    }
}
