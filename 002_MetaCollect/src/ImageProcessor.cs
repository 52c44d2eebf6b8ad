/*
 * Runs images through an ordered chain of filters, either as a batch or one image at a time, and
 * reports progress, processing and cancellation state through events. Batch runs build the chain
 * once and reuse the output of an image already processed in that batch when another image has the
 * same original hash. They stop at the first cancellation. Single-image runs keep a skip table
 * keyed by image name and filter type, holding each filter's serialized settings. A rerun can then
 * skip the filters before the only one whose settings changed, provided every filter's output file
 * already exists. Every run uses one shared cancellation source, which is replaced when a run
 * starts and after a cancel is signalled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MetaCollect;

public class ImageProcessor
{
    private readonly ImagesStore _imagesStore;
    private readonly FileOperations _fileOperations;
    private readonly Settings _settings;
    private readonly FilterSettings _filterSettings;
    private readonly SettingsFactory _settingsFactory;
    private readonly PreProcessFilter _preprocessFilter;
    private readonly BackgroundRemove _backgroundRemove;
    private readonly Reframe _reframe;
    private readonly ImageEnchance _imageEnchance;
    private readonly ColorProcessing _colorProcessing;
    private readonly Quantization _quantization;
    private readonly WaterMark _watermark;
    private readonly Sharp _sharp;
    /// <summary>
    /// A new source is created rather than reset, because a cancelled source stays cancelled;
    /// CancelProcess always cancels whichever instance is current.
    /// </summary>
    private CancellationTokenSource _cancelationToken;
    /// <summary>
    /// Maps an original image hash to the first error-free image processed with that hash; a fresh
    /// dictionary is made for each batch.
    /// </summary>
    private Dictionary<string, ImageMeta> _processedHashCache;
    /// <summary>
    /// Serialized filter settings taken after the last full single-image chain; while empty,
    /// CheckFilterSettingsChanged skips its global comparison.
    /// </summary>
    private string _previousGlobal = string.Empty;
    /// <summary>
    /// Key from GetSkipStateKey mapped to (can skip, serialized filter settings); the table is
    /// replaced whole, so it only ever describes one image's last run.
    /// </summary>
    private Dictionary<string, (bool, string)> _canSkipProcessor;
    private bool _isProcessCanBeCanceled;
    private bool _isProcessing;
    private bool _isCancelRequested;

    public ImageProcessor(ImagesStore imagesStore, FileOperations fileOperations, FilterSettings filterSettings, ImageHelper imageHelper, Settings settings, SettingsFactory settingsFactory, IAppLogger appLogger)
    {
        _imagesStore = imagesStore;
        _fileOperations = fileOperations;
        _filterSettings = filterSettings;
        _settings = settings;
        _settingsFactory = settingsFactory;

        _processedHashCache = new Dictionary<string, ImageMeta>();
        _canSkipProcessor = new Dictionary<string, (bool, string)>();

        // compose all filter chain
        _preprocessFilter = new PreProcessFilter(fileOperations, filterSettings, imageHelper, appLogger);
        _backgroundRemove = new BackgroundRemove(fileOperations, filterSettings, imageHelper, appLogger);
        _reframe = new Reframe(fileOperations, filterSettings, imageHelper, appLogger);
        _imageEnchance = new ImageEnchance(fileOperations, filterSettings, imageHelper, appLogger);
        _colorProcessing = new ColorProcessing(fileOperations, filterSettings, imageHelper, appLogger);
        _quantization = new Quantization(fileOperations, filterSettings, imageHelper, appLogger);
        _watermark = new WaterMark(fileOperations, filterSettings, imageHelper, appLogger);
        _sharp = new Sharp(fileOperations, filterSettings, imageHelper, appLogger);

        _cancelationToken = new CancellationTokenSource();
    }

    public event Action<string> OnImageProcessed;
    public event Action<int> OnImageProcessedPercentChanged;

    public event Action OnProcessCanBeCanceled;

    /// <summary>
    /// After CancelProcess this reads false even though the backing flag is still true, because
    /// IsCancelRequested is now set.
    /// </summary>
    public bool IsProcessCanBeCanceled
    {
        get => _isProcessCanBeCanceled && IsProcessing && !IsCancelRequested;
        private set
        {
            _isProcessCanBeCanceled = value;
            OnProcessCanBeCanceled?.Invoke();
        }
    }

    public event Action OnProcessingChanged;

    public bool IsProcessing
    {
        get => _isProcessing;
        // Also raises OnProcessCanBeCanceled, since IsProcessCanBeCanceled depends on
        // IsProcessing.
        private set
        {
            _isProcessing = value;
            OnProcessingChanged?.Invoke();
            OnProcessCanBeCanceled?.Invoke();
        }
    }

    public event Action<bool> OnProcessCancelRequested;

    public event Action OnProcessCanceled;

    public bool IsCancelRequested
    {
        get => _isCancelRequested;
        private set
        {
            _isCancelRequested = value;
            OnProcessCancelRequested?.Invoke(value);
        }
    }

    /// <summary>
    /// The flag is set before the token is cancelled, so listeners see the request first; the token
    /// goes to each filter's Process call, and an OperationCanceledException from there ends the
    /// run.
    /// </summary>
    public void CancelProcess()
    {
        IsCancelRequested = true;
        _cancelationToken.Cancel();
    }

    /// <summary>
    /// When the store is not loaded or the first backup is missing, states are still reset so
    /// IsProcessing returns to false. Otherwise the steps are: save settings, get images, clear
    /// temp, allow cancel, run the batch, save previous photos, reset states, then release the
    /// inference sessions.
    /// </summary>
    public async Task ProcessImagesAsync()
    {
        InitProcessStates();
        
        if (!_imagesStore.ImageStateLoaded || !_settings.FirstBackupCreated)
        {
            FinishProcessStates();
            return;
        }

        _processedHashCache = new Dictionary<string, ImageMeta>();

        // in case if user is simultaniously edit settings while process is running in background
        await _settingsFactory.SaveSettingsAsync(_filterSettings);

        var images = _imagesStore.GetImagesForProcess();
        _fileOperations.CleanTempFolder();
        
        IsProcessCanBeCanceled = true;
        await ProcessImagesAsync(images);

        await _imagesStore.SavePreviousPhotosAsync();
        FinishProcessStates();
        CleanUpAllSessions();
    }

    /// <summary>
    /// Cancellation is caught here, so callers see a normal return; OnImageProcessed fires for the
    /// image either way. Copies are only updated when the image has no error and both hashes are
    /// set. This path leaves the inference sessions loaded; only the batch path releases them.
    /// </summary>
    public async Task ProcessSingleImageAsync(ImageMeta image)
    {
        InitProcessStates();
        await _settingsFactory.SaveSettingsAsync(_filterSettings);
        var filters = CreateFilterList();
        IsProcessCanBeCanceled = true;

        try
        {
            await ProcessSingleImageAsync(filters, image, ExecutionMode.single);

            if (_settings.ProcessSameImages && !image.IsError && image.Meta?.OriginalImageHash != null && image.Meta?.ProcessedImageHash != null)
            {
                UpdateCopies(image, _imagesStore.FindImageCopies(image));
            }
        }
        catch (OperationCanceledException)
        {
            SignalProcessCancel();
        }
        
        await _imagesStore.SavePreviousPhotosAsync();
        FinishProcessStates();
        OnImageProcessed?.Invoke(image.FullPath);
    }

    private void InitProcessStates()
    {
        // a cancel that came after the last check of the previous run is not carried over
        _cancelationToken = new CancellationTokenSource();
        IsProcessCanBeCanceled = false;
        IsCancelRequested = false;
        // Set last, so handlers already see the cancel flags cleared when OnProcessingChanged
        // fires.
        IsProcessing = true;
    }

    private void FinishProcessStates()
    {
        IsProcessCanBeCanceled = false;
        IsCancelRequested = false;
        IsProcessing = false;
    }

    public void CleanUpBGRemoveSession()
    {
        _backgroundRemove.ReleaseInferenceSession();
    }
    
    public void CleanUpEnchanceSession()
    {
        _imageEnchance.ReleaseInferenceSession();
    }
    public void CleanUpAutocolorSession()
    {
        _preprocessFilter.ReleaseInferenceSession();
    }

    public void CleanUpAllSessions()
    {
        CleanUpBGRemoveSession();
        CleanUpEnchanceSession();
        CleanUpAutocolorSession();
    }

    /// <summary>
    /// The chain is built once for the whole batch, so settings edited during the run do not alter
    /// it. The counter is passed by reference to CreatePercent after every image, including images
    /// served from the hash cache.
    /// </summary>
    private async Task ProcessImagesAsync(IEnumerable<ImageMeta> images)
    {
        var processed = 0;
        // Count() enumerates the sequence once before the loop enumerates it again.
        var allImages = images.Count();
        var filters = CreateFilterList();

        foreach (var image in images)
        {
            try
            {
                if (_settings.ProcessSameImages && image.Meta?.OriginalImageHash != null)
                {
                    // Example: A and B share hash h and A finished without error, so cache[h] = A;
                    // B then receives A's output file instead of running the filters. If A failed,
                    // it was never cached and B runs the full chain.
                    _processedHashCache.TryGetValue(image.Meta.OriginalImageHash, out var processedCopyExists);
                    if (processedCopyExists != null)
                    {
                        UpdateCopy(processedCopyExists, image);
                        OnImageProcessedPercentChanged?.Invoke(_fileOperations.CreatePercent(ref processed, allImages));
                        continue;
                    }
                }

                await ProcessSingleImageAsync(filters, image, ExecutionMode.chain);

                if (_settings.ProcessSameImages && !image.IsError && image.Meta?.OriginalImageHash != null &&
                    image.Meta?.ProcessedImageHash != null)
                {
                    _processedHashCache[image.Meta.OriginalImageHash] = image;
                }
            }
            catch (OperationCanceledException)
            {
                // The current image is still reported, and the remaining images are left
                // untouched; the caller then saves photos and resets states as usual.
                OnImageProcessed?.Invoke(image.FullPath);
                SignalProcessCancel();
                return;
            }

            OnImageProcessedPercentChanged?.Invoke( _fileOperations.CreatePercent(ref processed, allImages));
            OnImageProcessed?.Invoke(image.FullPath);
        }
    }

    private void SignalProcessCancel()
    {
        // A fresh source means the next run does not start already cancelled; IsCancelRequested
        // stays true until FinishProcessStates runs.
        _cancelationToken = new CancellationTokenSource();
        OnProcessCanceled?.Invoke();
    }

    private async Task ProcessSingleImageAsync(IEnumerable<(BaseFilter filter, FilterSettingsBase settings)> filters,
        ImageMeta image, ExecutionMode execution)
    {
        // Only single mode reads or refreshes the skip table. CheckFilterSettingsChanged must run
        // before the skip checks in the loop, because it rewrites the table they read.
        var singleExecution = execution == ExecutionMode.single;
        var isLoopedOK = false;

        if (singleExecution)
        {
            CheckFilterSettingsChanged(image.Name);
            // True only when every filter's output path for this image already exists on disk.
            isLoopedOK = IsImageHasFullProcessedChain(filters, image);
        }

        // Stays -1 until the loop reaches a filter of type aiBgRemove, or reframe while background
        // removal is enabled. Example: the chain is preprocess, enhance, background removal,
        // reframe. In single mode, indices 2 and 3 get 2 and the first two filters get -1. In
        // chain mode they get 0.
        var rembgZeroChainFile = -1;
        foreach (var filterSetting in filters.Select((value, idx) => (idx, value)))
        {
            var filterIdx = filterSetting.idx;
            var (filter, settings) = filterSetting.value;
            // This is the last index, not the count: four filters give 3.
            var filtersCount = filters.Count() - 1;
            var isFirst = filterIdx == 0;
            var isLast = filterIdx == filtersCount;

            if (filter.FilterType == FiltersTypes.reframe && _filterSettings.BackgroundRemoval.Enabled ||
                filter.FilterType == FiltersTypes.aiBgRemove)
            {
                var zeroChainFile = singleExecution ? filterIdx : 0;
                rembgZeroChainFile = zeroChainFile;
            }

            if (singleExecution)
            {
                (bool canSkip, string) skipState = (false, string.Empty);
                // A missing key leaves the default (false, null), so a filter with no entry always
                // runs.
                _canSkipProcessor.TryGetValue(GetSkipStateKey(image.Name, filter.FilterType), out skipState);
                // Both conditions are needed: the table only says the settings match, while
                // isLoopedOK confirms the files the skipped filters would have written exist.
                if (isLoopedOK && skipState.canSkip)
                {
                    continue;
                }
            }

            var context = new FilterExecutionContext(execution, filterIdx, filtersCount, isFirst,
                isLast, rembgZeroChainFile);
            await filter.Process(image, settings, context, _cancelationToken.Token);
            if (isLast)
            {
                // Rebuilt only after the last filter, so a run cut short by error or exclusion
                // keeps the table from CheckFilterSettingsChanged. In chain mode the table is
                // emptied.
                InitSkipState(image.Name, filters, execution);
            }

            // Stops on error or a global exclusion, so later filters never see the image.
            if (image.IsError || BaseFilter.CheckIsExcluded(image, _filterSettings.GlobalExcludes))
            {
                break;
            }
        }
    }

    /// <summary>
    /// The order is fixed and preprocess always comes first with empty settings. Example: with only
    /// enhance and watermark enabled, the list is [preprocess, enhance, watermark]. Building the
    /// list also sets the enhance filter's model type.
    /// </summary>
    private List<(BaseFilter filter, FilterSettingsBase settings)> CreateFilterList()
    {
        var filters =
            new List<(BaseFilter, FilterSettingsBase)> { (_preprocessFilter, new FilterSettingsBase()) };

        if (_filterSettings.Enchance.Enabled)
        {
            _imageEnchance.ModelType = _filterSettings.Enchance.EnchanceModel;
            filters.Add((_imageEnchance, _filterSettings.Enchance));
        }

        if (_filterSettings.BackgroundRemoval.Enabled)
        {
            filters.Add((_backgroundRemove, _filterSettings.BackgroundRemoval));
        }

        if (_filterSettings.Reframe.Enabled)
        {
            filters.Add((_reframe, _filterSettings.Reframe));
        }

        if (_filterSettings.ColorCorrection.Enabled)
        {
            filters.Add((_colorProcessing, _filterSettings.ColorCorrection));
        }

        if (_filterSettings.Sharp.Enabled)
        {
            filters.Add((_sharp, _filterSettings.Sharp));
        }

        if (_filterSettings.Watermark.Enabled)
        {
            filters.Add((_watermark, _filterSettings.Watermark));
        }

        if (_filterSettings.Quantize.Enabled)
        {
            filters.Add((_quantization, _filterSettings.Quantize));
        }

        return filters;
    }

    private void UpdateCopies(ImageMeta processed, IEnumerable<ImageMeta> copies)
    {
        foreach (var copy in copies)
        {
            UpdateCopy(processed, copy);
        }
    }

    /// <summary>
    /// Does nothing when the source image failed or either image lacks Meta. Otherwise it copies
    /// the processed file over the copy's path, passing 5 and 1000 to SafeFileCopy, and takes the
    /// hash, timestamps and reprocess flag from the source.
    /// </summary>
    private void UpdateCopy(ImageMeta processed, ImageMeta copy)
    {
        if (processed.IsError)
        {
            return;
        }
        if (copy.Meta == null || processed.Meta == null)
        {
            return;
        }
        
        // The copy is flagged as in progress only around the file copy and field updates.
        copy.IsProcessingNow = true;
        _fileOperations.SafeFileCopy(processed.FullPath, copy.FullPath, 5, 1000);
        copy.Meta.ProcessedImageHash = processed.Meta.ProcessedImageHash;
        copy.LastProcessed = processed.LastProcessed;
        copy.IsNeedToReprocess = processed.IsNeedToReprocess;
        copy.IsProcessingNow = false;
        OnImageProcessed?.Invoke(copy.FullPath);
    }

    /// <summary>
    /// In single mode every filter is marked skippable with its current serialized settings, and
    /// the global serialization is recorded. In chain mode the table becomes empty, so the next
    /// single run resets on its count check.
    /// </summary>
    private void InitSkipState(string imageName, IEnumerable<(BaseFilter filter, FilterSettingsBase settings)> filters, ExecutionMode execution)
    {
        var itemsState = new Dictionary<string, (bool, string)>();
        if (execution == ExecutionMode.single)
        {
            foreach (var (filter, setting) in filters)
            {
                var key = GetSkipStateKey(imageName, filter.FilterType);
                var settingsString = JsonConvert.SerializeObject(setting);
                itemsState.Add(key, (true, settingsString));
            }
            _previousGlobal = _filterSettings.GetOwnSerialization();
        }

        _canSkipProcessor = itemsState;
    }

    /// <summary>
    /// Builds each filter's output path with a zero-chain index of -1 and returns false at the
    /// first file that is missing. With no filters it would return false, but the list always
    /// starts with preprocess.
    /// </summary>
    private bool IsImageHasFullProcessedChain(IEnumerable<(BaseFilter filter, FilterSettingsBase settings)> filters, ImageMeta image)
    {
        var hasFullProcessedChain = false;
        foreach (var filterSetting in filters.Select((value, idx) => (idx, value)))
        {
            var filterIdx = filterSetting.idx;
            var (filter,_) = filterSetting.value;
            var filtersCount = filters.Count() - 1;
            var isFirst = filterIdx == 0;
            var isLast = filterIdx == filtersCount;
            var context = new FilterExecutionContext(ExecutionMode.single, filterIdx, filtersCount, isFirst,
                isLast, -1);
            var (outputFile, _) = filter.GetImagePathForSaving(image, context);
            hasFullProcessedChain = File.Exists(outputFile);
            
            if (!hasFullProcessedChain)
            {
                break;
            }
        }
        return hasFullProcessedChain;
    }

    private void ResetSkipListAndTemp()
    {
        // reset skip state in limit case 
        _canSkipProcessor = new Dictionary<string, (bool, string)>();
        _fileOperations.CleanTempFolder();
    }

    private string GetSkipStateKey(string imageName, FiltersTypes filterType)
    {
        // Example: image "a.jpg" and a filter type whose value is 3 give "a.jpg_3".
        return $"{imageName}_{(int)filterType}";
    }

    /// <summary>
    /// Rewrites the skip table before a single-image run. The table is reset, and temp cleared,
    /// when the filter count differs, the global settings changed, or a key is missing, which
    /// happens for a different image or on the first run. The table is kept as is when no filter
    /// changed. It is reset again when two or more changed. When exactly one changed, only the
    /// filters before it stay skippable.
    /// </summary>
    private void CheckFilterSettingsChanged(string imageName)
    {
        var filters = CreateFilterList();
        var previousState = _canSkipProcessor;
        if (filters.Count != previousState.Count)
        {
            ResetSkipListAndTemp();
            return;
        }

        // An empty value means no full single run has finished yet, so this check is skipped.
        if (!string.IsNullOrEmpty(_previousGlobal) && _previousGlobal !=  _filterSettings.GetOwnSerialization())
        {
            ResetSkipListAndTemp();
            return;
        }
        
        var changedFilterIdxList = new HashSet<int>();
        
        foreach (var filterItem in filters.Select((value, idx) => (idx, value)))
        {
            var (filterIdx, (filter, setting)) = filterItem;
            var key = GetSkipStateKey(imageName, filter.FilterType);
            if (!previousState.ContainsKey(key))
            {
                ResetSkipListAndTemp();
                return;
            }

            var (_, previous) = previousState[key];
            var currentStateString = JsonConvert.SerializeObject(setting);
            if (currentStateString != previous)
            {
                changedFilterIdxList.Add(filterIdx);
            }
        }

        if (!changedFilterIdxList.Any())
        {
            return;
        }

        // Several changes are not narrowed down to the earliest one; the whole table is reset.
        if (changedFilterIdxList.Count > 1)
        {
            ResetSkipListAndTemp();
            return;
        }

        // Example: five filters with only index 3 changed: indices 0 to 2 are marked true, and 3
        // and 4 are marked false with their new settings.
        var firstIdx = changedFilterIdxList.FirstOrDefault();
        var newState = new Dictionary<string, (bool, string)>();
        foreach (var filterItem in filters.Select((value, idx) => (idx, value)))
        {
            var (filterIdx, (filter, setting)) = filterItem;
            var currentStateString = JsonConvert.SerializeObject(setting);
            var key = GetSkipStateKey(imageName, filter.FilterType);
            // only the filters before the changed one can be skipped
            if (filterIdx >= firstIdx)
            {
                newState.Add(key, (false, currentStateString));
            }
            else
            {
                newState.Add(key, (true, currentStateString));
            }
        }

        _canSkipProcessor = newState;
    }
}
