using System.Windows;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// DataContext is assigned by the factory in AddMainWindowDeps, not here.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
