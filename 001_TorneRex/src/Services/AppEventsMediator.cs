/*
 * Relays app-wide notifications between services and views: a caller invokes one of the raise
 * methods, and every handler subscribed to the matching event runs synchronously. Raising an event
 * with no subscribers does nothing. The only stored state is the image-list loading flag.
 */
using MetaCollect;

namespace TorneRex
{
    class AppEventsMediator
    {
        // Event processing..
        public event Action? OnImageListLoadingChanged;
        public event Action<ImageMeta>? OnSelectedImageChanged;
        public event Action? OnImageListChanged;
        public event Action<ImageMeta>? OnFilterStateChangedForSelectedImage;
        public event Action<bool>? OnViewSyncChanged;
        public event Action? OnPhotoListPanelChanged;
        public event Action? OnFilterListPanelChanged;

        // True - Show progress bar and status text that images are loading.
        private bool _isImageListLoading;
        /// <summary>
        /// Each assignment raises OnImageListLoadingChanged, even when the value has not changed.
        /// Handlers read the new value back through this getter.
        /// </summary>
        public bool IsImageListLoading
        {
            get => _isImageListLoading; 
            set 
            { 
                _isImageListLoading = value; 
                OnImageListLoadingChanged?.Invoke(); 
            }
        }
        public void ImageListChanged()
        {
            OnImageListChanged?.Invoke();
        }
        public void SelectedImageChanged(ImageMeta image)
        {
            OnSelectedImageChanged?.Invoke(image);
        }
        /// <summary>
        /// Raises OnFilterStateChangedForSelectedImage. PhotoListService subscribes to it and marks
        /// the image for reprocessing in ImagesStore.
        /// </summary>
        public void StateChangedForSelectedImage(ImageMeta image)
        {
            OnFilterStateChangedForSelectedImage?.Invoke(image);
        }
        public void ViewSyncChanged(bool isSync)
        {
            OnViewSyncChanged?.Invoke(isSync);
        }
        public void PhotoListPanelChanged()
        {
            OnPhotoListPanelChanged?.Invoke();
        }
        public void FilterListPanelChanged()
        {
            OnFilterListPanelChanged?.Invoke();
        }
    }
}
