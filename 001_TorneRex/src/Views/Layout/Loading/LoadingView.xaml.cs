/*
 * Code-behind for the loading overlay; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorneRex
{
    public partial class LoadingView : UserControl
    {
        public LoadingView()
        {
            InitializeComponent();
        }
    }
}
