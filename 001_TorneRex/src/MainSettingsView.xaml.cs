using System.Windows;
using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for MainSettingsView.xaml
    /// </summary>
    public partial class MainSettingsView : UserControl
    {
        /// <summary>
        /// Only loads the XAML; no logic lives here.
        /// </summary>
        public MainSettingsView()
        {
            InitializeComponent();
        }
    }
}
