using MetaCollect;
using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TorneRex
{
    // This class mimicrs actually much of listviewing. 
    // And the desktop wpf listview loads only the visible elements.
    class SidePreviewsStore
    {
        private readonly PhotoListService _photoListService;
        private readonly FrontendImageLoader _frontendImageLoader;
        private readonly ImagesStore _imageStore;
        private readonly ImageProcessor _imageProcessor;

        private readonly ConcurrentDictionary<string, BitmapSource> _loadedPreviews = new();

        /// <summary>
        /// Paths waiting on a delayed removal. Taking a path out of this set before its delay ends
        /// cancels that removal.
        /// </summary>
        private HashSet<string> _pendingImagesRemovals = new HashSet<string>();
        /// <summary>
        /// Milliseconds a preview stays cached after leaving the visible range, so a short scroll
        /// back reuses it instead of reloading.
        /// </summary>
        private readonly int _removalDelay = 5000; // 5 secs

        /// <summary>
        /// -1 until the first UpdatePreviewCache call stores a range.
        /// </summary>
        private int _lastStartIndex = -1;
        private int _lastEndIndex = -1;

        public SidePreviewsStore(PhotoListService photoListService, FrontendImageLoader imageLoader, ImagesStore imageStore, ImageProcessor imageProcessor)
        {
            _photoListService = photoListService;
            _frontendImageLoader = imageLoader;
            _imageStore = imageStore;
            _imageProcessor = imageProcessor;

            _imageProcessor.OnImageProcessed += OnImageProcessed;
        }

        /// <summary>
        /// Reads the cache preview and returns it.
        /// </summary>
        public BitmapSource? GetPreview(string imagePath)
        {
            _loadedPreviews.TryGetValue(imagePath, out var img);
            return img;
        }

        // - Reloading
        private async Task ReloadPreview(string imagePath)
        {
            var imageMeta = _imageStore.GetImageMetaByPath(imagePath);
            if (imageMeta is null)
            {
                return;
            }

            await AddImageToPreviewCache(imageMeta);
        }

        // - Update Preview based on list index.
        public async Task UpdatePreviewCache(int currentStartIndex, int currentEndIndex)
        {
            // Load current
            var images = _photoListService.Images;
            int count = images.Count;

            // Clamp to the list bounds. With an empty list the end becomes -1, Take gets 0 and the
            // visible set is empty.
            currentStartIndex = Math.Max(currentStartIndex, 0);
            currentEndIndex = Math.Min(currentEndIndex, count - 1);

            var currentPathSet = new HashSet<string>(
                images.Skip(currentStartIndex)
                      .Take(currentEndIndex - currentStartIndex + 1)
                      .Select(img => img.FullPath)
            );

            // Cancel any removal for items that come back into view.
            foreach (var p in _pendingImagesRemovals.Intersect(currentPathSet).ToList())
            {
                _pendingImagesRemovals.Remove(p);
            }

            // For items in the previous range that are no longer visible,
            // if not already pending removal, start the delayed removal now.
            var oldPathSet = new HashSet<string>(
                images.Skip(_lastStartIndex)
                      .Take(_lastEndIndex - _lastStartIndex + 1)
                      .Select(img => img.FullPath)
            );

            // Only paths not already pending start a timer; a path already pending keeps its
            // running timer.
            var toRemove = oldPathSet.Except(currentPathSet).ToList();
            foreach (var path in toRemove)
            {
                if (!_pendingImagesRemovals.Contains(path))
                {
                    _pendingImagesRemovals.Add(path);
                    // Start the actual removal after a delay
                    RemovePreviewDelayed(path, _removalDelay);
                }
            }

            // For all currently visible items, ensure they're loaded (if they're not).
            foreach (var imagePath in currentPathSet)
            {
                // Linear search per visible path; if two items share a FullPath the first one is
                // loaded.
                var imageItem = images.First(img => img.FullPath == imagePath);
                // Loads run one after another; each await finishes before the next path starts.
                await LoadPreviewIfNeeded(imageItem);
            }

            // The clamped values are stored, so the next call's old range matches what was
            // actually loaded.
            _lastStartIndex = currentStartIndex;
            _lastEndIndex = currentEndIndex;
        }

        /// <summary>
        /// - Listens for events by the processor to reload previews.
        /// </summary>
        private async void OnImageProcessed(string imagePath)
        {
            // Only previews already in the cache are refreshed; the rest load when they scroll
            // into view.
            if (!_loadedPreviews.ContainsKey(imagePath))
            {
                return;
            }

            await ReloadPreview(imagePath);
            OnPreviewUpdatedAfterProcessing?.Invoke(imagePath);
        }

        // - Adding
        public event Action<string>? OnPreviewAdded;
        private async Task LoadPreviewIfNeeded(ImageMeta imageItem)
        {
            if (_loadedPreviews.ContainsKey(imageItem.FullPath))
            {
                return;
            }

            await AddImageToPreviewCache(imageItem);
            OnPreviewAdded?.Invoke(imageItem.FullPath);
        }
        private async Task AddImageToPreviewCache(ImageMeta imageItem)
        {
            imageItem.IsLoadingPreview = true;

            // Nothing keeps this token source, so this load can't be cancelled from here.
            var loadedImage = await _frontendImageLoader.LoadAndAutoOrientImageAsync(imageItem.FullPath, new CancellationTokenSource().Token);
            _loadedPreviews[imageItem.FullPath] = loadedImage;

            imageItem.IsLoadingPreview = false;
            // Raised after the cache write so bindings that read GetPreview see the new image.
            imageItem.PhotoPropertyChanged();
        }

        // Removing
        public event Action<string>? OnPreviewUpdatedAfterProcessing;
        /// <summary>
        /// async void so the caller doesn't wait out the delay. The pending check after the delay
        /// is what makes cancelling work.
        /// </summary>
        private async void RemovePreviewDelayed(string imagePath, int delay)
        {
            await Task.Delay(delay);

            // If it was removed from pending (because it came into view), skip removing it.
            if (!_pendingImagesRemovals.Contains(imagePath))
            {
                return;
            }

            // Otherwise actually remove it now.
            if (_loadedPreviews.TryRemove(imagePath, out _))
            {
                // A path that was not in the cache stays in the pending set.
                _pendingImagesRemovals.Remove(imagePath);
            }
        }
    }
}
