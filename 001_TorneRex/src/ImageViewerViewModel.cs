/*
 * Shows one image for the current path: setting ImagePath first tries a cached preview from the
 * preview store and otherwise starts an asynchronous load that also auto-orients the image. Each
 * load takes a fresh number from _currentLoadId. Only the load that still holds the latest number
 * may publish its bitmap and clear IsLoading, so a slow load for an earlier path is dropped
 * without effect.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorneRex
{
    internal class ImageViewerViewModel : BaseViewModel
    {
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private string _imagePath = string.Empty;

        /// <summary>
        /// Counter shared by LoadImageSource and LoadAndAutoOrientImage; bumping it invalidates
        /// every load that captured an older value.
        /// </summary>
        private int _currentLoadId;

        private readonly FrontendImageLoader _frontendImageLoader;
        private readonly SidePreviewsStore _imagePreviewStore;

        public ImageViewerViewModel(FrontendImageLoader imageLoader, SidePreviewsStore imagePreviewStore)
        {
            _frontendImageLoader = imageLoader;
            _imagePreviewStore = imagePreviewStore;
        }

        /// <summary>
        /// Unlike the ImagePath setter, this runs even when the path is unchanged. An empty path
        /// gets no preview, and the load returns at once, so ImageSource stays as it is.
        /// </summary>
        public void ForceReloadPreview()
        {
            var imagePath = ImagePath;
            BitmapSource preview = null;
            if (!string.IsNullOrEmpty(imagePath))
            {
                preview = _imagePreviewStore.GetPreview(imagePath);
            }

            if (preview != null)
            {
                ImageSource = preview;
            }
            else
            {
                _ = LoadAndAutoOrientImage(imagePath);
            }
        }

        #region props
        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public string ImagePath
        {
            get => _imagePath;
            set
            {
                if (_imagePath != value)
                {
					// Runs before _imagePath is updated, so during this call ImagePath still
					// returns the old path.
					LoadImageSource(value);
				}
                _imagePath = value;
                OnPropertyChanged(nameof(ImagePath));
            }
        }


        private BitmapSource _imageSource;
        public BitmapSource ImageSource
        {
            get => _imageSource;
            private set
            {
                _imageSource = value;
                OnPropertyChanged(nameof(ImageSource));
            }
        }
		#endregion

		#region load image source
		private void LoadImageSource(string imagePath)
        {
            // A load still running for the previous path must not replace this path's image.
            _currentLoadId++;
            // A superseded load never reaches its own reset because its id no longer matches, so
            // the flag is cleared here.
            IsLoading = false;

            if (string.IsNullOrEmpty(imagePath))
            {
                ImageSource = null;
                return;
            }

            var cachedPreview = _imagePreviewStore.GetPreview(imagePath);
            if (cachedPreview != null)
            {
                ImageSource = cachedPreview;
                return;
            }

            _ = LoadAndAutoOrientImage(imagePath);
		}

        private async Task LoadAndAutoOrientImage(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath)) return;

            // Example: a load for path A takes id 1. Setting path B bumps the counter to 2 in
            // LoadImageSource and to 3 here, so when A finishes, its 1 no longer matches and its
            // bitmap is discarded.
            var loadId = ++_currentLoadId;

            // Signals the previous load's token before this load gets a new source of its own.
            _cts.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            IsLoading = true;


            BitmapSource loadedImage = null;

            try
            {
                loadedImage = await _frontendImageLoader.LoadAndAutoOrientImageAsync(imagePath, token);
                token.ThrowIfCancellationRequested();

            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }
			finally
            {
                // Still runs after either catch returns, so a current load that failed sets
                // ImageSource to null.
                if (loadId == _currentLoadId)
                {
                    ImageSource = loadedImage;

					IsLoading = false;
				}
            }
        }

        private void ClearImageSource()
        {
            ImageSource = null;
        }

		#endregion

		#region IDisposable

		private bool _disposed = false;

        /// <summary>
        /// The _disposed flag makes repeat calls, including the finalizer's, return at once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _cts.Cancel();
				_cts.Dispose();
				ClearImageSource();
			}

			ClearImageSource();
			_disposed = true;
            base.Dispose(disposing);
        }

        ~ImageViewerViewModel()
        {
            Dispose(false);
        }

        #endregion
    }
}
