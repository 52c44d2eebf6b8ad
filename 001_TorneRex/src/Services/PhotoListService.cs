/*
 * Owns the photo list shown in the UI, the selected image and the search, filter and sort choices.
 * It fills the list from ImagesStore. Changes are announced through AppEventsMediator: replacing
 * Images raises ImageListChanged, and setting SelectedImage raises SelectedImageChanged. A store
 * error clears the loaded flag, so the next LoadAndSyncPhotoList call loads again. Filter-state
 * changes for the selected image are passed to the store to mark that image for reprocessing.
 */
using System.Collections.ObjectModel;
using System.IO;
using MetaCollect;

namespace TorneRex
{
    class PhotoListService
    {
        public string SearchTerm { get; set; } = string.Empty;
        /// <summary>
        /// Both options default to the first entry of their option lists.
        /// </summary>
        public Option SelectedFilter { get; set; } = FilterAndSortOptions.FilterOptions[0];
        public Option SelectedSort { get; set; } = FilterAndSortOptions.SortOptions[0];

        private readonly ImagesStore _imagesStore;
        private readonly FileOperations _fileOperations;
        private readonly AppEventsMediator _appEventsMediator;
        private readonly ImageProcessor _imageProcessor;
        private readonly Settings _settings;

        /// <summary>
        /// Set after a completed load so repeat calls skip loading unless forceLoad is true. It is
        /// cleared again by OnAnyImageStoreError.
        /// </summary>
        private bool _isStateLoaded = false;

        private string? _lastSelectedPath;
        private ObservableCollection<ImageMeta> _images = new();
        private ImageMeta? _selectedImage;

        public PhotoListService(ImagesStore imagesStore, 
                                FileOperations fileOperations, 
                                AppEventsMediator appEventsMediator, 
                                Settings settings,
                                ImageProcessor imageProcessor)
        {
            _imagesStore = imagesStore;
            _fileOperations = fileOperations;
            _appEventsMediator = appEventsMediator;
            _settings = settings;
            _imageProcessor = imageProcessor;

            // Both store events go to one handler, which acts only when the store reports
            // IsAnyLoadError.
            _imagesStore.OnCriticalStateActions += OnAnyImageStoreError;
            _imagesStore.OnPotentialEmptyLists += OnAnyImageStoreError;

            _appEventsMediator.OnFilterStateChangedForSelectedImage += MarkToReprocessWhenChanged;
        }
        public ObservableCollection<ImageMeta> Images
        {
            get => _images;
            // Only replacing the whole collection raises ImageListChanged here. Adding to the
            // existing collection, as UploadNewFilesToStore does, does not go through this setter.
            private set { _images = value; _appEventsMediator.ImageListChanged(); }
        }
        public ObservableCollection<ImageMeta> OriginalImages
        {
            get => _imagesStore.PreviousImages;
        }
        public ImageMeta? SelectedImage
        {
            get => _selectedImage;
            // The event is raised on every set, including with null when the selection is cleared.
            set { _selectedImage = value; _appEventsMediator.SelectedImageChanged(value); }
        }
        public async Task UploadNewFilesToStore(string[] paths)
        {
            // Uploads are dropped while the processor is busy, so no files are added at all in
            // that case.
            if (_imageProcessor.IsProcessing)
            {
                return;
            }
            if (paths.Length == 0)
            {
                return;
            }

            // The store adds the images.
            var addedImages = await _imagesStore.AddNewImagesToStore(paths);
            if (addedImages.Count == 0)
            {
                return;
            }

            // Update images
            foreach (var image in addedImages)
            {
                Images.Add(image);
            }

            // Select last.
            var lastImage = addedImages[addedImages.Count - 1];
            // The last added image becomes the selection; for example, adding three files selects
            // the third.
            SelectedImage = lastImage;
        }
        public string? ProcessedImageSource
        {
            get
            {
                if (SelectedImage is null) return null;
                return SelectedImage.FullPath;
            }
        }
        public string? OriginalImageSource
        {
            get
            {
                if (SelectedImage is null) return null;
                // The original is the backup copy that FileOperations resolves from the processed
                // file's path.
                return _fileOperations.GetBackupFile(SelectedImage.FullPath);
            }
        }
        public async Task LoadAndSyncPhotoList(bool forceLoad = false)
        {
            // IsImageListLoading acts as a re-entry guard. It is set before the first await, so a
            // second call made during a load returns here.
            if (_appEventsMediator.IsImageListLoading)
            {
                return;
            }
            if (_isStateLoaded && !forceLoad)
            {
                return;
            }

            _appEventsMediator.IsImageListLoading = true;

            // Directory loading.
            await _imagesStore.LoadCurrentAndPreviousPhotosAsync(forceLoad);

            // Sync the changes in the store.
            await _imagesStore.SyncChangesAsync(forceLoad);

            // Settings persistence
            _settings.FirstBackupCreated = true;
            // Both settings flags are set only after the load and sync steps have finished.
            _settings.BaseSettingsCompleted = true;

            // Take the actual images from the store.
            Images = new ObservableCollection<ImageMeta>(_imagesStore.PreviousImages);

            // The loading flag is cleared only after the new list has been published. A store
            // error clears it early through OnAnyImageStoreError.
            _appEventsMediator.IsImageListLoading = false;
            _isStateLoaded = true;
        }
        private void OnAnyImageStoreError()
        {
            if (_imagesStore.IsAnyLoadError)
            {
                _isStateLoaded = false;
                _appEventsMediator.IsImageListLoading = false;
            }
        }
        /// <summary>
        /// The selection is looked up again by path in ImagesStore, so it points to the store's
        /// current ImageMeta for that file after the list is refiltered.
        /// </summary>
        public void UpdateSelectedImage()
        {
            // to preserve the selected image after processed lists are filtered
            _lastSelectedPath = _selectedImage?.FullPath;

            if (!string.IsNullOrEmpty(_lastSelectedPath))
            {
                SelectedImage = _imagesStore.GetImageMetaByPath(_lastSelectedPath);
            }
            else
            {
                // With no current selection the setter still runs, so SelectedImageChanged is
                // raised with null.
                SelectedImage = null;
            }
        }
        public void ReInitImages(bool useImageStorePhotos, IEnumerable<ImageMeta> images)
        {
            // When useImageStorePhotos is true, the images argument is ignored.
            IEnumerable<ImageMeta>? initResults = useImageStorePhotos ? _imagesStore.PreviousImages : images;
            if (initResults is null)
            {
                return;
            }

            // Dispatcher.Invoke runs the clear and refill on the UI thread and blocks until they
            // finish. The collection the UI is bound to is changed there in place.
            App.Current.Dispatcher.Invoke(() =>
            {
                Images.Clear();
                foreach (var image in initResults)
                {
                    Images.Add(image);
                }
            });

            // The same collection instance is kept, so the setter never runs and ImageListChanged
            // must be raised here explicitly.
            _appEventsMediator.ImageListChanged();
        }
        private void MarkToReprocessWhenChanged(ImageMeta image)
        {
            _imagesStore.MarkToReprocess(image);
        }
    }
}
