/*
 * Backs two global commands, mark-all-for-reprocess and resync, each sent through
 * ConfirmDialog.OpenMessageBox with a callback and two resource strings. IsCanReprocess is derived
 * from ImageProcessor.IsProcessing and has no change source of its own. Six events from the
 * processor, settings factory and mediator therefore all re-raise it, and Dispose removes exactly
 * the handlers the constructor adds.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using System.Windows.Input;

namespace TorneRex
{
    class GlobActionsViewModel : BaseViewModel
    {

        private readonly ImagesStore _imagesStore;
        private readonly ImageProcessor _imageProcessor;
        private readonly SettingsFactory _settingsFactory;
        private readonly AppEventsMediator _appEventsMediator;
        private readonly PhotoListService _photoListService;

        public GlobActionsViewModel(ImagesStore imagesStore, ImageProcessor imageProcessor, SettingsFactory settingsFactory, AppEventsMediator appEventsMediator, PhotoListService photoListService) {
            _imagesStore = imagesStore;
            _imageProcessor = imageProcessor;
            _settingsFactory = settingsFactory;
            _appEventsMediator = appEventsMediator;
            _photoListService = photoListService;

            MarkAllToReprocess = new RelayCommand(StartReprocess);
            Resync = new RelayCommand(StartResync);

            // Each handler added here is removed in Dispose; the argument-less events take
            // PlayStopChanged directly.
            _imageProcessor.OnProcessCanceled += PlayStopChanged;
            _imageProcessor.OnProcessingChanged += PlayStopChanged;
            _imageProcessor.OnProcessCanBeCanceled += PlayStopChanged;
            _settingsFactory.SettingsChanged += PlayStopChanged;
            _appEventsMediator.OnImageListLoadingChanged += PlayStopChanged;
            _appEventsMediator.OnSelectedImageChanged += OnSelectedChanged;

        }

        public ICommand MarkAllToReprocess { get; }

        public ICommand Resync { get;  }

        /// <summary>
        /// Reprocessing is offered only while the processor is idle.
        /// </summary>
        public bool IsCanReprocess => !_imageProcessor.IsProcessing;

        private void StartReprocess() {
            ConfirmDialog.OpenMessageBox(OnReprocessAccepted, Properties.Resources.ReprocessDecriptionFull, Properties.Resources.MarkAllReprocess);
            
        }

        private void StartResync() {
            ConfirmDialog.OpenMessageBox(OnResync, Properties.Resources.SyncNowDescription, Properties.Resources.SyncNow);
        }

        private void OnReprocessAccepted() {
            _imagesStore.MarkAllToReprocess();
        }

        /// <summary>
        /// The dialog callback returns nothing, so the load is awaited inside an async void method,
        /// with true passed to LoadAndSyncPhotoList.
        /// </summary>
        private async void OnResync() {
            await _photoListService.LoadAndSyncPhotoList(true);
        }

        private void PlayStopChanged() {
            OnPropertyChanged(nameof(IsCanReprocess));
        }


        /// <summary>
        /// Adapts the event's ImageMeta parameter to the argument-less refresh and ignores the
        /// image itself.
        /// </summary>
        private void OnSelectedChanged(ImageMeta image) {
            PlayStopChanged();
        }

        private bool _disposed;
        protected override void Dispose(bool disposing)
        {
            // Second and later calls return early; handlers are removed only when disposing is
            // true.
            if (_disposed)
                return;

            if (disposing) {

                _imageProcessor.OnProcessCanceled -= PlayStopChanged;
                _imageProcessor.OnProcessingChanged -= PlayStopChanged;
                _imageProcessor.OnProcessCanBeCanceled -= PlayStopChanged;
                _settingsFactory.SettingsChanged -= PlayStopChanged;
                _appEventsMediator.OnImageListLoadingChanged -= PlayStopChanged;
                _appEventsMediator.OnSelectedImageChanged -= OnSelectedChanged;
            }

            _disposed = true;
            base.Dispose(disposing);
        }

    }
}
