using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Логика взаимодействия для StateLoadingView.xaml
    /// </summary>
    public partial class StateLoadingView : UserControl
    {
        public StateLoadingView()
        {
            // Builds the XAML-defined tree; any code touching named elements must follow this
            // call.
            InitializeComponent();
        }
    }
}
