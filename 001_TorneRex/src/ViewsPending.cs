using System.Windows;
using System.Windows.Controls;

namespace TorneRex
{
    // The three views that code outside the views names (NavViewStore, AddMainWindowDeps, App), declared here
    // while their .xaml is not written and their .xaml.cs is out of the build (see TorneRex.csproj).
    // When the views come back, these empty partial declarations merge with them, and this file can go.
    public partial class MainWindow : Window
    {
    }

    public partial class PhotoView : UserControl
    {
    }

    public partial class SettingsView : UserControl
    {
    }
}
