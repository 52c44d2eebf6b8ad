using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace TorneRex
{
    /// <summary>
    /// Registers the main window as a singleton. It is built on first resolve, with the main window
    /// view model from the container as its DataContext.
    /// </summary>
    internal class AddMainWindowDeps
    {
        public static void AddMainWindow(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton(s => new MainWindow()
            {
                DataContext = s.GetRequiredService<MainWindowViewModelSingleton>(),
            });
        }
    }
}
