/*
 * Publishes app-wide image-list loading state and its progress for a loading view. IsStateLoading
 * reads the mediator's flag and is re-announced whenever the mediator signals a change. Three
 * ImagesStore progress events feed one LoadingViewModel, and the title moves to the matching stage
 * only when that stage reports positive progress. Dispose detaches all four handlers.
 */
using MetaCollect;
using TorneRex.Properties;

namespace TorneRex
{
    internal class StateLoadingViewModelSingleton : BaseViewModel
    {
        private readonly ImagesStore _imagesStore;
        private readonly AppEventsMediator _eventsMediator;
        private readonly LoadingViewModel _loadingViewModel;
        private bool _disposed;

        public StateLoadingViewModelSingleton(ImagesStore imagesStore, AppEventsMediator eventsMediator)
        {
            _imagesStore = imagesStore;
            _eventsMediator = eventsMediator;
            _loadingViewModel = new(Resources.LoadingPhotoMeta);

            _imagesStore.OnImageMetaLoadPercentChanged += OnMetaPercentChanged;
            _imagesStore.OnImagesFoundedChanges += OnChangesFindPercentChanged;
            _imagesStore.OnImagesSyncPercentChanged += OnSyncPercentChanged;
            // The mediator's flag has no notification of its own, so this subscription is what
            // refreshes bindings on IsStateLoading.
            _eventsMediator.OnImageListLoadingChanged += OnImageListLoadingChanged;
        }

        public bool IsStateLoading => _eventsMediator.IsImageListLoading;
        public LoadingViewModel LoadingViewModel => _loadingViewModel;

        private void OnMetaPercentChanged(int percent)
        {
            _loadingViewModel.LoadingPercent = percent;
        }

        private void OnChangesFindPercentChanged(int percent)
        {
            // A zero percent keeps the current title and only resets the percent value.
            if(percent > 0)
            {
                _loadingViewModel.LoadingTitle = Resources.FindingChanges;
            }
            _loadingViewModel.LoadingPercent = percent;
        }

        private void OnSyncPercentChanged(int percent)
        {
            if (percent > 0)
            {
                _loadingViewModel.LoadingTitle = Resources.LoadingPhotoCopy;
            }
            _loadingViewModel.LoadingPercent = percent;
        }

        private void OnImageListLoadingChanged()
        {
            OnPropertyChanged(nameof(IsStateLoading));
        }

        /// <summary>
        /// Detaching from the store and mediator, which this object does not own, stops them from
        /// invoking handlers after disposal; the guard makes repeated calls no-ops.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _imagesStore.OnImageMetaLoadPercentChanged -= OnMetaPercentChanged;
                _imagesStore.OnImagesFoundedChanges -= OnChangesFindPercentChanged;
                _imagesStore.OnImagesSyncPercentChanged -= OnSyncPercentChanged;
                _eventsMediator.OnImageListLoadingChanged -= OnImageListLoadingChanged;
                _loadingViewModel.Dispose();
            }

            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
