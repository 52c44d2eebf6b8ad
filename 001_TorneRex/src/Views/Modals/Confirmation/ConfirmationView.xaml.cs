namespace TorneRex
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ConfirmationView.xaml
    /// </summary>
    public partial class ConfirmationView : UserControl
    {
        /// <summary>
        /// Only loads the markup; this code-behind has no other logic.
        /// </summary>
        public ConfirmationView()
        {
            InitializeComponent();
        }
    }
}
