/*
 * Code-behind for the photo view; while something is dragged over its grid, it shows a copy effect
 * only when the data carries files.
 */
namespace TorneRex
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Логика взаимодействия для PhotoView.xaml
    /// </summary>
    public partial class PhotoView : UserControl
    {
        public PhotoView()
        {
            InitializeComponent();
        }

        private void Grid_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                // Any other data shows the no-drop effect.
                e.Effects = DragDropEffects.None;
            }
        }
    }
}
