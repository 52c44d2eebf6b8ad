/*
 * Creates one PhotoView and one SettingsView for the lifetime of the store. It also holds the
 * active view model and user control pair. SetCurrentMainView replaces that pair and then raises
 * CurrentViewModelChanged so listeners can read the new CurrentView and CurrentViewModel.
 */
using System.Windows.Controls;

namespace TorneRex
{
    class NavViewStore
    {
        // Backup original current active view. (PhotosView() or SettingsView()).
        private PhotoView _mainPhotoView;
        private SettingsView _mainSettingsView;

        public NavViewStore()
        {
            _mainPhotoView = new PhotoView();
            _mainSettingsView = new SettingsView();
        }

        public PhotoView MainPhotoView => _mainPhotoView;
        public SettingsView MainSettingsView => _mainSettingsView;
        public event Action? CurrentViewModelChanged;

        private BaseViewModel _current = new();
        public BaseViewModel CurrentViewModel { get => _current; }

        private UserControl _currentView = new();
        public UserControl CurrentView { get => _currentView; }

        /// <summary>
        /// The outgoing view's DataContext is cleared before its view model is disposed, so the
        /// view stops binding to it. The first call disposes the default BaseViewModel created at
        /// construction.
        /// </summary>
        public void SetCurrentMainView(BaseViewModel viewModel, UserControl userControl)
        {
            _currentView.DataContext = null;
            _current?.Dispose();

            _current = viewModel;
            _currentView = userControl;

            _currentView.DataContext = viewModel;

            OnCurrentViewModelChanged();
        }
        private void OnCurrentViewModelChanged()
        {
            CurrentViewModelChanged?.Invoke();
        }
    }
}
