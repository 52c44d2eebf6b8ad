using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for BackgroundRemoval.xaml
    /// </summary>
    public partial class BackgroundRemoval : UserControl
    {
        /// <summary>
        /// Only loads the markup; this code-behind holds no logic.
        /// </summary>
        public BackgroundRemoval()
        {
            InitializeComponent();
        }
    }
}
