using Microsoft.Extensions.DependencyInjection;

namespace TorneRex
{
    /// <summary>
    /// Registers the view models. The main window view model and the four shell view models it
    /// holds are created once for the app's lifetime, so it shares them with every other consumer.
    /// Each page and settings view model is created anew on every resolve, so no state carries over
    /// between resolutions.
    /// </summary>
    internal class AddViewModelsDeps
    {
        public static void AddViewModels(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<MainWindowViewModelSingleton>();
            serviceCollection.AddSingleton<NavBarViewModelSingleton>();
            serviceCollection.AddSingleton<DialogViewModelSingleton>();
            serviceCollection.AddSingleton<StateLoadingViewModelSingleton>();
            serviceCollection.AddSingleton<CriticalStateHelperViewModelSingleton>();

            serviceCollection.AddTransient<PhotoViewModel>();
            serviceCollection.AddTransient<SettingsViewModel>();
            serviceCollection.AddTransient<FilterSettingsViewModel>();
            serviceCollection.AddTransient<PhotoListViewModel>();
            serviceCollection.AddTransient<PhotoResultViewModel>();
            serviceCollection.AddTransient<FirstSettingsViewModel>();
            serviceCollection.AddTransient<ImageViewerViewModel>();
            serviceCollection.AddTransient<MainSettingsViewModel>();
            serviceCollection.AddTransient<GlobActionsViewModel>();
        }
    }
}
