/*
 * Code-behind for the sharpening view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorneRex
{
    public partial class SharpView : UserControl
    {
        public SharpView()
        {
            InitializeComponent();
        }
    }
}
