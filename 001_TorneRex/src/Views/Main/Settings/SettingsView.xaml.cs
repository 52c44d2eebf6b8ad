namespace TorneRex
{
    using System.Windows.Controls;

    /// <summary>
    /// Логика взаимодействия для SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Only loads the markup; this code-behind has no other logic.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
