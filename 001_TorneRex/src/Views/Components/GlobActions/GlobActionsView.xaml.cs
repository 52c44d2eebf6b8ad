using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for GlobActionsView.xaml
    /// </summary>
    public partial class GlobActionsView : UserControl
    {
        public GlobActionsView()
        {
            // Builds the controls declared in the XAML; named elements exist only afterwards.
            InitializeComponent();
        }
    }
}
