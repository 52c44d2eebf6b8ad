/*
 * Shell view model for the main window. It exposes the current view from NavViewStore, plus the
 * navbar, dialog, loading and critical-state view models, for binding. It listens to navigation
 * and dialog-open events and re-raises them as PropertyChanged for CurrentView and
 * DialogViewModel, which is how the window learns that its content changed. Dispose removes those
 * subscriptions and disposes the four child view models.
 */
using MetaCollect;
using System.Windows.Controls;

namespace TorneRex
{
    internal class MainWindowViewModelSingleton : BaseViewModel
    {
        private readonly NavViewStore _navStore;
        private readonly NavBarViewModelSingleton _navbarViewModel;
        private readonly DialogViewModelSingleton _dialogViewModel;
        private readonly StateLoadingViewModelSingleton _stateLoadingViewModel;
        private readonly CriticalStateHelperViewModelSingleton _criticalStateHelperViewModel;

        public MainWindowViewModelSingleton(
            NavViewStore navStore,
            NavBarViewModelSingleton navbarViewModel,
            DialogViewModelSingleton dialogViewModel,
            StateLoadingViewModelSingleton stateLoadingViewModel,
            CriticalStateHelperViewModelSingleton criticalStateHelperViewModel,
            FilterSettings filterSettings,
            PhotoListService photoListService,
            AppEventsMediator appEventsMediator,
            ImageHelper imageHelper,
            ImageProcessor imageProcessor)
        {
            _navStore = navStore;
            // CurrentView is a computed property that reads the store, so without this handler the
            // bound view would not refresh after navigation.
            _navStore.CurrentViewModelChanged += OnCurrentViewModelChanged;
            _navbarViewModel = navbarViewModel;
            _stateLoadingViewModel = stateLoadingViewModel;
            _criticalStateHelperViewModel = criticalStateHelperViewModel;
            _dialogViewModel = dialogViewModel;
            // Each OnOpen is re-raised as a DialogViewModel change notification for the window's
            // bindings.
            _dialogViewModel.OnOpen += OnDialogChanged;
        }

        public string ProgramName => "Торгсофт Pixel Perfect " + "1.7.2";
        public UserControl CurrentView => _navStore.CurrentView;
        public NavBarViewModelSingleton NavBarViewModel => _navbarViewModel;
        public DialogViewModelSingleton DialogViewModel => _dialogViewModel;
        public StateLoadingViewModelSingleton StateLoadingViewModel => _stateLoadingViewModel;
        public CriticalStateHelperViewModelSingleton CriticalStateHelper => _criticalStateHelperViewModel;

        private void OnCurrentViewModelChanged()
        {
            OnPropertyChanged(nameof(CurrentView));
        }

        private void OnDialogChanged()
        {
            OnPropertyChanged(nameof(DialogViewModel));
        }

        private bool _disposed;

        /// <summary>
        /// The _disposed flag makes any later Dispose call a no-op. Removing the handlers first
        /// stops the navigation store and the dialog view model from keeping a reference to this
        /// instance through their events.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _navStore.CurrentViewModelChanged -= OnCurrentViewModelChanged;
                _dialogViewModel.OnOpen -= OnDialogChanged;

                _navbarViewModel.Dispose();
                _dialogViewModel.Dispose();
                _stateLoadingViewModel.Dispose();
                _criticalStateHelperViewModel.Dispose();
            }
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
