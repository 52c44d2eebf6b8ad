using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Логика взаимодействия для FirstSettingView.xaml
    /// </summary>
    public partial class FirstSettingView : UserControl
    {
        public FirstSettingView()
        {
            // InitializeComponent loads the XAML markup; named elements stay null until it runs.
            InitializeComponent();
        }
    }
}
