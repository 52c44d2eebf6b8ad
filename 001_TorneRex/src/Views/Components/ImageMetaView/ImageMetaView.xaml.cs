using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for ImageMetaView.xaml
    /// </summary>
    public partial class ImageMetaView : UserControl
    {
        public ImageMetaView()
        {
            // Builds the controls declared in the XAML; named elements exist only afterwards.
            InitializeComponent();
        }
    }
}
