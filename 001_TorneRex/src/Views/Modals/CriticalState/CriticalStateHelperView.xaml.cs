namespace TorneRex
{
    using System.Windows.Controls;

    /// <summary>
    /// Логика взаимодействия для CriticalStateHelperView.xaml
    /// </summary>
    public partial class CriticalStateHelperView : UserControl
    {
        /// <summary>
        /// Only loads the markup; this code-behind has no other logic.
        /// </summary>
        public CriticalStateHelperView()
        {
            InitializeComponent();
        }
    }
}
