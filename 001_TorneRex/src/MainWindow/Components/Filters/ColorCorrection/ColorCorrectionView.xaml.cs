using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for ColorCorrectionView.xaml
    /// </summary>
    public partial class ColorCorrectionView : UserControl
    {
        /// <summary>
        /// Only loads the markup; this code-behind holds no logic.
        /// </summary>
        public ColorCorrectionView()
        {
            InitializeComponent();
        }
    }
}
