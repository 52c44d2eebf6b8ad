using MetaCollect;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace TorneRex
{
    /// <summary>
    /// Resolves the requested view model from the DI container and hands it, together with the
    /// caller's view, to NavViewStore.SetCurrentMainView.
    /// </summary>
    class NavigationService : INavService
    {
        private readonly NavViewStore _navigationStore;
        private readonly IServiceProvider _services;

        public NavigationService(NavViewStore navigationStore, IServiceProvider services)
        {
            _navigationStore = navigationStore;
            _services = services;
        }
        // INavService
        public void Navigate<TViewModel>(UserControl attachedView) 
            where TViewModel : BaseViewModel
        {
            // GetRequiredService throws if TViewModel is not registered, so navigation fails with
            // an exception instead of doing nothing.
            TViewModel? viewModel = _services.GetRequiredService<TViewModel>();
            if (viewModel is not null)
            {
                _navigationStore.SetCurrentMainView(viewModel, attachedView);
            }
        }
    }
}
