using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for HowToView.xaml
    /// </summary>
    public partial class HowToView : UserControl
    {
        public HowToView()
        {
            // Builds the controls declared in the XAML; named elements exist only afterwards.
            InitializeComponent();
        }
    }
}
