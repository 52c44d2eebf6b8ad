using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace MetaCollect
{
    /// <summary>
    /// Manages the storage, synchronization, and retrieval of image metadata for both current and previously stored images.
    /// This class handles operations related to loading, comparing, and tracking changes in images, and it maintains the backup state.
    /// </summary>
    public class ImagesStore
    {
        private readonly Settings _settings;
        private readonly ImagesLoader _imagesLoader;
        private readonly ChangesDetector _changesFinder;
        private readonly FileOperations _fileOperations;
        private readonly ParallelThreadHelper _parallelThreadHelper;
        private readonly ImageHelper _imageHelper;
        private readonly IAppLogger _appLogger;

        public event Action<int>? OnImageMetaLoadPercentChanged;
        public event Action<int>? OnImagesFoundedChanges;
        public event Action<int>? OnImagesSyncPercentChanged;
        public event Action? OnCriticalStateActions;
        public event Action? OnPotentialEmptyLists;

        /// <summary>
        /// This caps how many files one AddNewImagesToStore call imports. Wanted paths beyond this
        /// count are not imported by that call.
        /// </summary>
        private const int _maxLiveItemsLoad = 100;
        public ImagesStore(Settings settings, ImagesLoader imagesLoader, ChangesDetector changesFinder, FileOperations fileOperations, ParallelThreadHelper parallelThreadHelper, ImageHelper imageHelper, IAppLogger appLogger)
        {
            CurrentImagesDictionary = new Dictionary<string, ImageMeta>();
            PreviousImages = new ObservableCollection<ImageMeta>();
            PreviousImagesDictionary = new Dictionary<string, ImageMeta>();
            _settings = settings;
            _imagesLoader = imagesLoader;
            _changesFinder = changesFinder;
            _fileOperations = fileOperations;
            _parallelThreadHelper = parallelThreadHelper;
            _appLogger = appLogger;
            _imageHelper = imageHelper;
        }
        public bool ImageStateLoaded { get; private set; }
        public bool CriticalStateLoadError { get; private set; }
        public bool CriticalStateSaveError { get; private set; }
        public bool PotentialEmptyPrevList { get; private set; }
        public bool PotentialEmptyCurrentList { get; private set; }
        public bool IsAnyLoadError => CriticalStateLoadError || CriticalStateSaveError || PotentialEmptyCurrentList || PotentialEmptyPrevList;

        [NotNull]
        private Dictionary<string, ImageMeta> CurrentImagesDictionary { get; set; }
        [NotNull]
        public ObservableCollection<ImageMeta> PreviousImages { get; private set; }
        [NotNull]
        private Dictionary<string, ImageMeta> PreviousImagesDictionary { get; set; }
        /// <summary>
        /// Asynchronously loads both current and previously store image metadata/>
        /// </summary>
        /// <param name="forceLoad">Whether to force load metadata, even if this data already loaded
        /// </param>
        /// <returns>no value</returns>
        public async Task LoadCurrentAndPreviousPhotosAsync(bool forceLoad = false)
        {
            // ImageStateLoaded stays false here, so SyncChangesAsync stays blocked until settings
            // are completed.
            if (!_settings.BaseSettingsCompleted)
                return;
            if (ImageStateLoaded && forceLoad == false)
                return;
            // The two loads run concurrently. One writes the current dictionary and the other
            // writes the previous collections, so they never assign the same field.
            var taskPool = new List<(Task, TaskType)>
            {
                (LoadCurrentMetaAsync(forceLoad), TaskType.CPU),
                (LoadPreviousMetaAsync(forceLoad), TaskType.CPU)
            };
            await _parallelThreadHelper.RunParallel(taskPool);
            ImageStateLoaded = true;
        }

        public async Task SyncChangesAsync(bool forceLoad = false)
        {
            if (!ImageStateLoaded)
                return;
            // && binds before ||. Sync is skipped when startup sync is off and a first backup
            // exists, or when any load error is set. forceLoad overrides both cases.
            if ((!_settings.SyncOnStartup && _settings.FirstBackupCreated == true || IsAnyLoadError) && !forceLoad)
                return;
            // Changes are applied before the state is saved, so the saved file reflects the backup
            // after the sync.
            var changeList = await _changesFinder.FindChangesAsync(PreviousImagesDictionary, CurrentImagesDictionary, onPercentChanged: OnImagesFoundedChanges);
            await SyncCurrentStateChangesAsync(changeList);
            await SavePreviousPhotosAsync();
        }

        private Task SyncCurrentStateChangesAsync(ImageChangesList changeList) => Task.Run(() => SyncCurrentStateChanges(changeList));
        /// <summary>
        /// Synchronizes the backup state with the current image state by performing deletions and updates.
        /// </summary>
        /// <returns></returns>
        private void SyncCurrentStateChanges(ImageChangesList changeList)
        {
            int actionDone = 0;
            int allAction = changeList.AddToBackup.Count + changeList.DeleteFromBackup.Count;
            // Deletions run before additions. A name that appears in both lists is removed first
            // and then re-added as a new entry.
            foreach (ImageMeta delete in changeList.DeleteFromBackup)
            {
                ImageMeta? search = GetImageMetaByName(delete.Name);
                if (search is not null)
                {
                    _fileOperations.DeleteFromBackup(search);
                    PreviousImages.Remove(search);
                    PreviousImagesDictionary.Remove(search.Name);
                    OnImagesSyncPercentChanged?.Invoke(_fileOperations.CreatePercent(ref actionDone, allAction));
                }
            }
            foreach (ImageMeta update in changeList.AddToBackup)
            {
                ImageMeta? search = GetImageMetaByName(update.Name);
                if (search is not null)
                {
                    // A name that is in the dictionary but not in the list is skipped, and its
                    // backup is not written.
                    int index = PreviousImages.IndexOf(search);
                    if (index != -1)
                    {
                        _fileOperations.AddUpdateToBackup(update);
                        // Replacing by index keeps the item's position in the list.
                        PreviousImages[index] = update;
                        PreviousImagesDictionary[update.Name] = update;
                    }
                }
                else 
                {
                    _fileOperations.AddUpdateToBackup(update);
                    PreviousImages.Add(update);
                    PreviousImagesDictionary.Add(update.Name, update); 
                }
                OnImagesSyncPercentChanged?.Invoke(_fileOperations.CreatePercent(ref actionDone, allAction));
            }
        }

        private async Task LoadCurrentMetaAsync(bool forceLoad = false)
        {

            // When skipped, CurrentImagesDictionary keeps whatever it already held, which is empty
            // at startup.
            if (_settings.FirstBackupCreated && !_settings.SyncOnStartup && !forceLoad)
                return;
            CurrentImagesDictionary = await _imagesLoader.GetPhotoMetaAsync(_settings.ImagesFolder, OnImageMetaLoadPercentChanged);
            // An empty images folder after a first backup is flagged as suspicious. A forced load
            // never raises the flag.
            if (_settings.FirstBackupCreated && !CurrentImagesDictionary.Any() && !forceLoad)
            {
                PotentialEmptyCurrentList = true;
                OnPotentialEmptyLists?.Invoke();
            }
            else
            {
                PotentialEmptyCurrentList = false;
                OnPotentialEmptyLists?.Invoke();
            }
        }

        private async Task LoadPreviousMetaAsync(bool forceLoad = false)
        {
            (var list, var dict) = await LoadPreviousPhotosAsync(forceLoad);
            // On a critical load error the previous collections are not replaced.
            if (CriticalStateLoadError)
                return;
            PreviousImages = list;
            PreviousImagesDictionary = dict;
            if (_settings.FirstBackupCreated && !PreviousImages.Any() && !forceLoad)
            {
                PotentialEmptyPrevList = true;
                OnPotentialEmptyLists?.Invoke();
            }
            else 
            {
                PotentialEmptyPrevList = false;
                OnPotentialEmptyLists?.Invoke();
            }
        }
        /// <summary>
        /// Asynchronously loads previously stored image metadata from the backup state file.
        /// Verifies that the corresponding backup images exist on the disk.
        /// </summary>
        /// <returns>
        /// A tuple where the first collection contains image metadata that have been verified to exist in the backup directory,
        /// and the second collection contains the same image metadata keyed by image name.
        /// </returns>
        private async Task<(ObservableCollection<ImageMeta>, Dictionary<string, ImageMeta>)> LoadPreviousPhotosAsync(bool forceLoad = false)
        {
            var photos = new ObservableCollection<ImageMeta>();
            var dict = new Dictionary<string, ImageMeta>();

            // A missing state file is created from whatever PreviousImages holds at this moment.
            if (!File.Exists(Settings.LastPhotoState))
            {
                await SavePreviousPhotosAsync();
                return (photos, dict);
            }
            try
            {
                string jsonString = await File.ReadAllTextAsync(Settings.LastPhotoState);
                var loadedPhotos = JsonConvert.DeserializeObject<ObservableCollection<ImageMeta>>(jsonString);
                // A null deserialization result falls through to empty collections and leaves
                // CriticalStateLoadError unchanged.
                if (loadedPhotos != null)
                {
                    CriticalStateLoadError = false;
                    // Entries whose backup file no longer exists are dropped from the loaded
                    // state.
                    var backupPhotos = new ObservableCollection<ImageMeta>(loadedPhotos.Where(i => File.Exists(_fileOperations.GetBackupFile(i.FullPath))));
                    // ToDictionary throws on duplicate names, which lands in the critical-error
                    // branch below.
                    var backupDict = backupPhotos.ToDictionary(item => item.Name, item => item);
                    return (backupPhotos, backupDict);
                }
            }
            catch(Exception ex)
            {
                _appLogger.Error(ex, "Помилка завантаження попереднього стану фото. Додаток не виконуватиме синхронізацію, оскільки оброблені фото можуть повністю перезаписати бекап.");
                // A forced load clears the error flag so that a later forced sync can proceed.
                if (forceLoad)
                {
                    CriticalStateLoadError = false;
                    OnCriticalStateActions?.Invoke();
                }
                else
                {
                    CriticalStateLoadError = true;
                    OnCriticalStateActions?.Invoke();
                }
                return (photos, dict);
            }
            return (photos, dict);
        }
        /// <summary>
        /// Asynchronously saves the list of previously stored image metadata to a json file in a safe way.
        /// </summary>
        /// <returns>Whenever the save operation is successful</returns>
        public async Task<bool> SavePreviousPhotosAsync()
        {
            // The JSON is written to a temp file first and then swapped in with Replace or Move. A
            // failed write leaves the existing state file as it was.
            string tempPhotos = FileOperations.CreateTempFilePath(Settings.LastPhotoState);
            try
            {
                string jsonContent = JsonConvert.SerializeObject(PreviousImages);
                await File.WriteAllTextAsync(tempPhotos, jsonContent);
                if (File.Exists(Settings.LastPhotoState))
                    File.Replace(tempPhotos, Settings.LastPhotoState, null);
                else
                    File.Move(tempPhotos, Settings.LastPhotoState);
                return true;
            }
            catch(Exception ex)
            {
                _appLogger.Error(ex, "Критична помилка збереження стану фото. Додаток не виконуватиме синхронізацію, оскільки оброблені фото можуть повністю перезаписати бекап.");
                // In this class, only UnsafeStateRestore clears this flag once it is set.
                CriticalStateSaveError = true;
                OnCriticalStateActions?.Invoke();
                return false;
            }
            finally
            {
                // The temp file is still present only when Replace or Move did not consume it.
                if (File.Exists(tempPhotos))
                    File.Delete(tempPhotos);
            }
        }
        /// <summary>
        /// Retrieves the image metadata associated with a specific image path using the image file name.
        /// </summary>
        /// <param name="path">The file path of the image.</param>
        /// <returns>The image metadata of the image, or null if none exisits.</returns>
        public ImageMeta? GetImageMetaByPath(string path) => GetImageMetaByKey(Path.GetFileName(path));
        /// <summary>
        /// Retrieves the image metadata associated with a specific image path using the image file name.
        /// </summary>
        /// <param name="name">File name from the list</param>
        /// <returns>The image metadata of the image, or null if none exisits.</returns>
        public ImageMeta? GetImageMetaByName(string name) => GetImageMetaByKey(name);
        
        private ImageMeta? GetImageMetaByKey(string key)
        {
            _ = PreviousImagesDictionary.TryGetValue(key, out ImageMeta? item);
            return item;
        }
        /// <summary>
        /// Return enumerable images that required to proccess.
        /// </summary>
        /// <returns>Enumerable with images that need to process.</returns>
        public IEnumerable<ImageMeta> GetImagesForProcess() => PreviousImages.Where(image => !image.LastProcessed.HasValue || image.IsNeedToReprocess == true);
        /// <summary>
        /// Takes image meta and search all similar images in the current images state list.
        /// </summary>
        /// <param name="imageMeta">Image meta that will be used to find same images</param>
        /// <returns>A list of image copies/</returns>
        /// <remarks>Original image can be processed, so we use consistent OriginalImageHash</remarks>
        public IEnumerable<ImageMeta> FindImageCopies(ImageMeta imageMeta)
        {
            // Without a hash there are no copies. Without this check, every other hash-less image
            // would match null == null.
            if (imageMeta.Meta?.OriginalImageHash == null)
                return new List<ImageMeta>();
            // The image itself is excluded by name, not by reference.
            return PreviousImages!
                .Where(i => i.Meta?.OriginalImageHash == imageMeta.Meta?.OriginalImageHash && i.Name != imageMeta.Name)
                .ToList();
        }
        /// <summary>
        /// Marks all images in the previous images list for reprocessing by setting the <see cref="ImageMeta.IsNeedToReprocess"/> property to <c>true</c>.
        /// </summary>
        public void MarkAllToReprocess()
        {
            // Images with a loading error are never marked.
            foreach (var image in PreviousImages!)
                if (image.IsLoadingError == false)
                    image.IsNeedToReprocess = true;
        }
        /// <summary>
        /// Specified image and its copies to reprocess by set <see cref="ImageMeta.IsNeedToReprocess"/> 
        /// </summary>
        /// <param name="image">image to mark as reprocess</param>
        public void MarkToReprocess(ImageMeta image)
        {
            // The stored instance found by name is changed, not the object passed in. Copies are
            // matched by the passed image's hash.
            var searchImage = GetImageMetaByName(image.Name);

            if (searchImage == null)
                return;
            searchImage.IsNeedToReprocess = true;
            if (_settings.ProcessSameImages)
            {
                foreach (var imageCopy in FindImageCopies(image))
                    imageCopy.IsNeedToReprocess = true;
            }
        }
        /// <summary>
        /// Unmark image and copies for reprocess.
        /// </summary>
        /// <param name="image"></param>
        public void UnmarkForReprocess(ImageMeta image)
        {
            var searchImage = GetImageMetaByName(image.Name);

            if (searchImage == null)
                return;
            searchImage.IsNeedToReprocess = false;
            if (_settings.ProcessSameImages)
            {
                foreach (var imageCopy in FindImageCopies(image))
                    imageCopy.IsNeedToReprocess = false;
            }
        }
        /// <summary>
        /// Critical function that make attempt to reconstruct images process state based on backup folder.
        /// Please see description of fix to understand all possible side effects.
        /// </summary>
        /// <returns>True if restore successed and state saved, false if restore was not successful.</returns>
        /// <remarks>
        /// <para>
        /// This function is a last resort fix for the problem where the application removes previously processed images from the complete list.
        /// This issue arises from an attempt to determine an image data as changed by comparing hash values, which can fail due to environmental factors.
        /// For example, a protected watermark image might be present in the backup state but not in the current images state, leading to a failure in the comparison.
        /// More cases might break the app this feature will fix the issue
        /// </para>
        /// Fix steps:
        /// <list type="number">
        /// <item>Load the current image state from <see cref="Settings.ImagesFolder"/> storage</item>
        /// <item>Load the previous image state from <see cref="Settings.BackupFolder"/> storage</item>
        /// <item>Compares images state by image names and collections lenght. Breaks if collections is empty</item>
        /// <item>Sets last processed as date and time of fix and the processed hash to the current hash if an image was changed, otherwise clears the processed hash</item>
        /// <item>Saves new state to a state file and load it to application</item>
        /// </list>
        /// </remarks>
        public async Task<bool> UnsafeStateRestore()
        {
            _appLogger.Warning("Увага, буде виконано спробу відновити стан обробки зображень.");
            var currentImages = await _imagesLoader.GetPhotoMetaAsync(_settings.ImagesFolder, OnImageMetaLoadPercentChanged);
            var oldBackupImages = await _imagesLoader.GetPhotoMetaAsync(_settings.BackupFolder, OnImageMetaLoadPercentChanged);
            Dictionary<string, ImageMeta> restoredItems = new();
            int backupCount = oldBackupImages.Count();
            int currentCount = currentImages.Count();
            // Both folders must hold images and the same number of them. Together with the name
            // lookup below, this requires identical name sets.
            if (currentCount == 0 || backupCount == 0)
            {
                _appLogger.Warning("Під час спроби відновлення, не виявлено зображень.");
                return false;
            }
            if (currentCount != backupCount)
            {
                _appLogger.Warning("Під час спроби відновлення, колекції зображень не збігаються.");
                return false;
            }
            foreach ((string name, ImageMeta backupImage) in oldBackupImages)
            {
                // Every backup name must also exist in the images folder, or the whole restore is
                // abandoned and nothing is changed.
                currentImages.TryGetValue(name, out var currentImage);
                if (currentImage is null)
                {
                    _appLogger.Error("Під час спроби відновлення, не знайдено оброблене зображення для порівняння з оригіналом для " + backupImage.Name);
                    return false;
                }
                // The backup meta is copied so the loaded backup entry stays unchanged. The path
                // is pointed at the file in the images folder.
                ImageMeta restoredImage = _changesFinder.CopyImage(backupImage);
                restoredImage.FullPath = currentImage.FullPath;
                // An entry without a hash is still restored, but it is marked with HashLoadError.
                if (backupImage.Meta?.OriginalImageHash == null || currentImage.Meta?.OriginalImageHash == null || restoredImage.Meta?.OriginalImageHash == null)
                {
                    restoredImage.ErrorReason = ErrorReasons.HashLoadError;
                    restoredItems.Add(restoredImage.Name, restoredImage);
                    continue;
                }
                // If the original image was not changed, we will not set the current hash for processed hash
                if (backupImage.Meta.OriginalImageHash == currentImage.Meta.OriginalImageHash)
                {
                    restoredImage.Meta.ProcessedImageHash = null;
                    restoredItems.Add(restoredImage.Name, restoredImage);
                    continue;
                }
                // Image was changed and now need be reprocessed again
                restoredImage.Meta.ProcessedImageHash = currentImage.Meta.OriginalImageHash;
                restoredImage.LastProcessed = DateTime.Now;
                restoredItems.Add(restoredImage.Name, restoredImage);
            }
            // The old instances are emptied first, so anything still holding them sees no stale
            // entries. The restored instances are assigned afterwards.
            PreviousImages.Clear();
            PreviousImagesDictionary.Clear();
            PreviousImages = new(restoredItems.Select(item => item.Value));
            PreviousImagesDictionary = restoredItems;
            CurrentImagesDictionary.Clear();
            CurrentImagesDictionary = currentImages;
            var saveResult = await SavePreviousPhotosAsync();
            if (saveResult)
            {
                _appLogger.Warning("Увага, стан вдалося відновити, буде виконано спробу зберегти стан заново.");
                CriticalStateLoadError = false;
                CriticalStateSaveError = false;
                OnCriticalStateActions?.Invoke();
            }
            else
            {
                _appLogger.Warning("Увага, стан вдалося відновити, але виникла критична помилка при збереженi стану.");
                CriticalStateSaveError = true;
                OnCriticalStateActions?.Invoke();
            }
            // The state counts as loaded and the empty-list flags are cleared even when the save
            // failed. In that case CriticalStateSaveError stays set and still blocks sync.
            ImageStateLoaded = true;
            PotentialEmptyCurrentList = false;
            PotentialEmptyPrevList = false;
            OnPotentialEmptyLists?.Invoke();
            return saveResult;
        }
        
        /// <summary>
        /// Imports a set of new image files into the store and returns their metadata.
        /// </summary>
        /// <param name="paths">An array of file paths pointing to the new image files.</param>
        /// <returns>A list of ImageMeta objects representing the newly added images.</returns>
        public async Task<List<ImageMeta>> AddNewImagesToStore(string[] paths)
        {
            List<ImageMeta> loadedImagesMeta = new();
            List<string> wantedImages = new ();
            foreach (string path in paths)
            {
                // A path is kept only when it lies outside the user photo folders, has an allowed
                // format, and its name is not stored yet. Duplicate paths within the batch are
                // rejected later by the name check in AddNewImageToStore.
                if (!_fileOperations.IsFileFromUserPhotosFolders(path) && _imageHelper.IsAllowedFormat(path) && GetImageMetaByName(Path.GetFileName(path)) == null)
                    wantedImages.Add(path);
            }
            // The cap is applied after filtering, so only wanted paths count toward it.
            foreach (string path in wantedImages.Take(_maxLiveItemsLoad))
            {
                var loadedMeta = await AddNewImageToStore(path);
                if (loadedMeta != null)
                    loadedImagesMeta.Add(loadedMeta);
            }
            // AddNewImageToStore does not save the state itself, so the batch saves once here and
            // only when something was added.
            if (loadedImagesMeta.Count > 0)
                await SavePreviousPhotosAsync();
            return loadedImagesMeta;
        }
        /// <summary>
        /// Add image from path to the store, load image meta and save current state.
        /// </summary>
        /// <param name="path">Full path to image file.</param>
        /// <returns>ImageMeta if file was copied and meta loaded, null if no.</returns>
        public async Task<ImageMeta?> AddNewImageToStore(string path)
        {
            try
            {
                string fileName = Path.GetFileName(path);
                if (GetImageMetaByName(fileName) != null)
                    return null;

                string? copiedFile = _fileOperations.CopyImageToImagesFolder(path);
                if (string.IsNullOrEmpty(copiedFile))
                    return null;

                FileInfo copiedFileInfo = new FileInfo(copiedFile);
                var imageMeta = await _imagesLoader.GetSinglePhotoAsync(copiedFileInfo);
                // Images that failed to load are not added to the store.
                if (imageMeta.ErrorReason != null)
                    return null;
                // The backup is written before the in-memory entries. Both dictionaries use Add,
                // which throws on a duplicate name and returns null through the catch below.
                _fileOperations.AddUpdateToBackup(imageMeta);
                CurrentImagesDictionary.Add(imageMeta.Name, imageMeta);
                PreviousImages.Add(imageMeta);
                PreviousImagesDictionary.Add(imageMeta.Name, imageMeta);
                return imageMeta;
            }
            catch (Exception ex)
            {
                _appLogger.Error(ex, "Не вдалося додати зображення " + path + " в бібілотеку.");
                return null;
            }
        }

        private bool FindBackupImage(ImageMeta i) => File.Exists(_fileOperations.GetBackupFile(i.FullPath));
    }
}
