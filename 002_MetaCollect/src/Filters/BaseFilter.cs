/*
 * Runs one image through one step of a filter pipeline and keeps the image's on-disk file and
 * status fields consistent. Process is the template: it checks exclusions, prepares a PNG working
 * copy on the first step, enforces the size limit before and after, delegates the pixel work to
 * the subclass's BaseProcess, then writes the final output and hash on the last step. Every step
 * reads and writes numbered temp files that GetImagePathForProcessing and GetImagePathForSaving
 * pick from the execution mode. Any failure, exclusion or cancellation restores the image from its
 * backup file through RevertChanges before the status is recorded.
 */
using Microsoft.ML.OnnxRuntime;
using SkiaSharp;

namespace MetaCollect
{
    /// <summary>
    /// Describes where one filter sits in a run: the mode, its position, the total count and
    /// whether it opens or closes the chain.
    /// </summary>
    public class FilterExecutionContext
    {
        /// <summary>
        /// -1 means no mask-producing filter is in the run; any other value is the temp index whose
        /// name is turned into the mask path passed to BaseProcess.
        /// </summary>
        public int MaskFilterIndex { get; } = -1;
        public FilterExecutionContext(ExecutionMode executionMode, int filterIndex, int allFiltersLength, bool isFirstInChain, bool isLastInChain, int maskFilterIndex)
        {
            ExecutionMode = executionMode;
            FilterIndex = filterIndex;
            IsFirstInChain = isFirstInChain;
            IsLastInChain = isLastInChain;
            AllFiltersLength = allFiltersLength;
            MaskFilterIndex = maskFilterIndex;
        }
        public ExecutionMode ExecutionMode { get; }
        public int FilterIndex { get; }
        public int AllFiltersLength { get; }
        public bool IsFirstInChain { get; }
        public bool IsLastInChain { get; }
    }
    /// <summary>
    /// Shared driver for concrete filters; subclasses supply only BaseProcess, which must read from
    /// the given processing path and write its result to the given saving path.
    /// </summary>
    public abstract class BaseFilter
    {
        private readonly FileOperations _fileOperations;
        private readonly FilterSettings _filterSettings;
        private readonly ImageHelper _imageHelper;
        private readonly IAppLogger _appLoger;
        /// <summary>
        /// Returns a FilterResult whose IsSuccess decides whether Process continues; maskTempPath
        /// stays null unless the context names a mask filter.
        /// </summary>
        public abstract Task<FilterResult> BaseProcess(ImageMeta image, string? loadFileForProcessing, string saveResultToFile, string? maskTempPath = null);
        public BaseFilter(FiltersTypes filterType, FileOperations fileOperations, FilterSettings filterSettings, ImageHelper imageHelper, IAppLogger appLoger)
        {
            FilterType = filterType;
            _fileOperations = fileOperations;
            _filterSettings = filterSettings;
            _imageHelper = imageHelper;
            _appLoger = appLoger;
        }

        public FiltersTypes FilterType { get; private set; }

        /// <summary>
        /// Cancellation is checked between stages so a cancelled run never starts the next file
        /// operation. OperationCanceledException is rethrown after reverting, while any other
        /// exception is logged and turned into UnknownError. IsProcessingNow is cleared in the
        /// finally block on every path.
        /// </summary>
        public async Task Process(ImageMeta image, FilterSettingsBase filterSettings, FilterExecutionContext executionContext, CancellationToken? cancellationToken = null)
        {
            try
            {
                StartProcessing(image);
                cancellationToken?.ThrowIfCancellationRequested();

                // Global excludes are checked before any temp file exists, so the revert only
                // copies the backup back over the original.
                if (CheckIsExcluded(image, _filterSettings.GlobalExcludes))
                {
                    StopProcessingWithExclude(image, executionContext);
                    return;
                }

                // Only the first filter builds the working copy; later filters rely on the temp
                // file it or an earlier filter left behind.
                if (executionContext.IsFirstInChain)
                {
                    cancellationToken?.ThrowIfCancellationRequested();
                    ErrorReasons? preProcessError = await FirstChainFilter(image, executionContext);

                    if (preProcessError != null)
                    {
                        StopProcessWithError(image, executionContext, preProcessError);
                        return;
                    }
                }

                cancellationToken?.ThrowIfCancellationRequested();
                // The input is resized in place when it exceeds the configured width and height; a
                // false result from the limiter becomes ResizeLimitError.
                ErrorReasons? sizeLimitChecked = ApplySizeLimitToInputOrOutput(image, executionContext, true);
                if (sizeLimitChecked != null)
                {
                    StopProcessWithError(image, executionContext, sizeLimitChecked);
                    return;
                }

                FilterResult result = new();

                var processingImageData = GetImagePathForProcessing(image, executionContext);
                var savingImageData = GetImagePathForSaving(image, executionContext);

                cancellationToken?.ThrowIfCancellationRequested();
                // A filter-level exclude skips this filter but not the chain. In single mode the
                // input is copied to this filter's output index so the next filter still finds a
                // file where it expects one; in chain mode input and output are the same temp
                // file, so nothing is needed.
                if (CheckIsExcluded(image, filterSettings.Exludes))
                {
                    if (executionContext.ExecutionMode == ExecutionMode.single)
                    {
                        try
                        {
                            _fileOperations.SafeFileCopy(processingImageData.imageForProcessing, savingImageData.imageForSaving);
                        }
                        catch (Exception ex)
                        {
                            result = new FilterResult() { ErrorReason = ErrorReasons.TempLoadError };
                            _appLoger.Error(ex, image, ErrorReasons.TempLoadError);
                        }
                    }
                }
                else
                {
                    string? maskTempPath = null;

                    if (executionContext.MaskFilterIndex != -1)
                    {
                        maskTempPath = BackgroundRemove.GetMaskTempName(_fileOperations.GetTempFile(image.Name, executionContext.MaskFilterIndex));
                    }

                    result = await this.BaseProcess(image, processingImageData.imageForProcessing, savingImageData.imageForSaving, maskTempPath);
                }

                cancellationToken?.ThrowIfCancellationRequested();
                if (!result.IsSuccess)
                {
                    StopProcessWithError(image, executionContext, result.ErrorReason);
                    return;
                }

                cancellationToken?.ThrowIfCancellationRequested();
                // The output is limited as well, because a filter such as an upscaler can grow the
                // image past the limit.
                sizeLimitChecked = ApplySizeLimitToInputOrOutput(image, executionContext, false);
                if (sizeLimitChecked != null)
                {
                    StopProcessWithError(image, executionContext, sizeLimitChecked);
                    return;
                }

                // The last filter converts the temp result into the final file at image.FullPath;
                // the hash is taken only after that write, so it describes the processed file.
                if (executionContext.IsLastInChain)
                {
                    cancellationToken?.ThrowIfCancellationRequested();
                    ErrorReasons? lastChainError = await LastChainFilter(image, executionContext);

                    if (lastChainError != null)
                    {
                        StopProcessWithError(image, executionContext, lastChainError);
                        return;
                    }
                    // Ganarate new hash
                    await SetProcessedHash(image);
                }
                SetSuccess(image);
                return;
            }
            catch (OperationCanceledException)
            {
                StopProcessingWithCancel(image, executionContext);
                throw;
            }
            catch (Exception ex)
            {
                _appLoger.Error(ex, image, ErrorReasons.UnknownError);
                StopProcessWithError(image, executionContext, ErrorReasons.UnknownError);
                return;
            }
            finally
            {
                StopProcessing(image);
            }
        }
        /// <summary>
        /// A failed revert takes priority over the original reason, because then the file on disk
        /// may no longer match the backup.
        /// </summary>
        private void StopProcessWithError(ImageMeta image, FilterExecutionContext executionContext, ErrorReasons? reason)
        {
            var revertError = RevertChanges(image, executionContext);
            SetError(image, revertError ?? reason);
        }
        /// <summary>
        /// An exclusion counts as a stop without an error; it becomes an error only when restoring
        /// the backup fails.
        /// </summary>
        private void StopProcessingWithExclude(ImageMeta image, FilterExecutionContext executionContext)
        {
            var revertError = RevertChanges(image, executionContext);
            SetOtherStopCase(image);

            if (revertError != null)
            {
                SetError(image, revertError);
            }
        }
        private void StopProcessingWithCancel(ImageMeta image, FilterExecutionContext executionContext)
        {
            var revertError = RevertChanges(image, executionContext);
            SetOtherStopCase(image);

            if (revertError != null)
            {
                SetError(image, revertError);
            }
        }
        /// <summary>
        /// Temp files are cleared first, then the backup is copied over the original path. Any
        /// exception in either step is reported as BackupFileNotFounded rather than thrown.
        /// </summary>
        private ErrorReasons? RevertChanges(ImageMeta image, FilterExecutionContext executionContext)
        {
            var restoreFilePath = GetImagePathForProcessing(image, executionContext).imageBackup;
            try
            {
                TryRemoveTempFiles(image, executionContext, false);
                _fileOperations.SafeFileCopy(restoreFilePath, image.FullPath);
                return null;
            }
            catch
            {
                // Не вдалося повернути файл. Потенційно, нічого не робили, файл не змінений
                return ErrorReasons.BackupFileNotFounded;
            }
        }
        private void StartProcessing(ImageMeta image)
        {
            image.IsProcessingNow = true;
        }
        private void StopProcessing(ImageMeta image)
        {
            image.IsProcessingNow = false;
        }
        /// <summary>
        /// Clearing ErrorReason and setting LastProcessed marks the image as done; the hash is
        /// written separately only on the last step.
        /// </summary>
        private void SetSuccess(ImageMeta image)
        {
            image.IsNeedToReprocess = false;
            image.LastProcessed = DateTime.Now;
            image.ErrorReason = null;
        }
        private async Task SetProcessedHash(ImageMeta image)
        {
            string? newHash = await _imageHelper.ImageLoadersSavers.GetImageHashAsync(image.FullPath);

            if (newHash != null && image.Meta != null)
            {
                image.Meta.ProcessedImageHash = newHash;
            }
        }
        /// <summary>
        /// Both error and non-error stops clear LastProcessed and the processed hash so a partial
        /// result never looks finished; a null reason is stored as UnknownError.
        /// </summary>
        private void SetError(ImageMeta image, ErrorReasons? error)
        {
            image.IsNeedToReprocess = false;
            image.LastProcessed = null;
            image.ErrorReason = error ?? ErrorReasons.UnknownError;

            if (image.Meta != null)
            {
                image.Meta.ProcessedImageHash = null;
            }
        }
        private void SetOtherStopCase(ImageMeta image)
        {
            image.IsNeedToReprocess = false;
            image.LastProcessed = null;
            image.ErrorReason = null;

            if (image.Meta != null)
            {
                image.Meta.ProcessedImageHash = null;
            }
        }

        /// <summary>
        /// The backup, not the original, is converted to a 24-bit PNG in the processing temp slot,
        /// using the background-removal fill colour.
        /// </summary>
        private async Task<ErrorReasons?> FirstChainFilter(ImageMeta image, FilterExecutionContext executionContext)
        {
            _fileOperations.CheckAndCreateDirectory(Settings.TempFolder);

            var imageData = GetImagePathForProcessing(image, executionContext);

            ErrorReasons? preProcessError = await _imageHelper.ImageLoadersSavers.ConvertImageToPNG24(imageData.imageBackup, imageData.imageForProcessing, _filterSettings.BackgroundRemoval.FillColor);

            return preProcessError;
        }
        /// <summary>
        /// Temp files are removed whether or not the conversion failed; the skip flag keeps
        /// single-mode temps, so only chain mode deletes its shared temp here.
        /// </summary>
        private async Task<ErrorReasons?> LastChainFilter(ImageMeta image, FilterExecutionContext executionContext)
        {
            var imageData = GetImagePathForSaving(image, executionContext);
            ErrorReasons? lastProcessError = await _imageHelper.ImageLoadersSavers.ConvertImageToFinalOutputImage(imageData.imageBackup, imageData.imageForSaving, image.FullPath, _filterSettings.FinalJPEGCompression, _filterSettings.CompressionThresholdKb, _filterSettings.UseProgressiveJPEG, _filterSettings.UsePNGQuant);
            TryRemoveTempFiles(image, executionContext, true);


            return lastProcessError;
        }
        /// <summary>
        /// In single mode the loop deletes indices 0 through AllFiltersLength inclusive; with 3
        /// filters that is temps 0, 1, 2 and 3. Each delete failure is logged and the loop goes on,
        /// so one locked file does not stop the rest.
        /// </summary>
        private void TryRemoveTempFiles(ImageMeta image, FilterExecutionContext executionContext, bool skipSingleTempDelete)
        {
            if (executionContext.ExecutionMode == ExecutionMode.single && !skipSingleTempDelete)
            {
                for (int i = 0; i <= executionContext.AllFiltersLength; i++)
                {
                    string singleTempFile = _fileOperations.GetTempFile(image.Name, i);
                    try
                    {
                        _fileOperations.DeleteFileIfExist(singleTempFile);
                    }
                    catch (Exception ex)
                    {
                        _appLoger.Error(ex, "Невдала спроба видалити тимчасовий файл " + singleTempFile);
                    }
                }
            }
            else if (executionContext.ExecutionMode == ExecutionMode.chain)
            {
                string tempPath = GetImagePathForSaving(image, executionContext).imageForSaving;
                try
                {
                    _fileOperations.DeleteFileIfExist(tempPath);
                }
                catch (Exception ex)
                {
                    _appLoger.Error(ex, "Невдала спроба видалити тимчасовий файл " + tempPath);
                }
            }
        }
        /// <summary>
        /// preProcess picks which file is limited: true checks the filter's input, false its
        /// output.
        /// </summary>
        private ErrorReasons? ApplySizeLimitToInputOrOutput(ImageMeta image, FilterExecutionContext executionContext, bool preProcess)
        {
            string imageToCheck;

            if (preProcess)
            {
                imageToCheck = GetImagePathForProcessing(image, executionContext).imageForProcessing;
            }
            else
            {
                imageToCheck = GetImagePathForSaving(image, executionContext).imageForSaving;
            }

            if (_imageHelper.ImageSizeLimit.LimitImageSize(imageToCheck, _filterSettings.WidthLimit, _filterSettings.HeightLimit, _filterSettings.ResizeInterpolation, _filterSettings.LimitResizeMode))
                return null;
            return ErrorReasons.ResizeLimitError;
        }

        /// <summary>
        /// Chain mode always works on temp 0. In single mode filter N reads temp N-1 and writes
        /// temp N (filter 2 reads 1 and writes 2), while the first filter reads temp 0, which
        /// FirstChainFilter has just written. The backup path depends only on the image name.
        /// </summary>
        protected (string imageForProcessing, string imageBackup) GetImagePathForProcessing(ImageMeta image, FilterExecutionContext executionContext)
        {
            int readId = executionContext.ExecutionMode switch
            {
                ExecutionMode.chain => 0,
                _ => executionContext.IsFirstInChain ? 0 : executionContext.FilterIndex - 1,
            };

            string imageForProc = _fileOperations.GetTempFile(image.Name, readId);
            string backupFile = _fileOperations.GetBackupFile(image.Name);

            return (imageForProc, backupFile);
        }
        /// <summary>
        /// Pairs with GetImagePathForProcessing: single mode writes to the filter's own index,
        /// chain mode overwrites temp 0.
        /// </summary>
        public (string imageForSaving, string imageBackup) GetImagePathForSaving(ImageMeta image, FilterExecutionContext executionContext)
        {
            int saveId = executionContext.ExecutionMode switch
            {
                ExecutionMode.chain => 0,
                _ => executionContext.FilterIndex,
            };
            string imageForProc = _fileOperations.GetTempFile(image.Name, saveId);
            string backupFile = _fileOperations.GetBackupFile(image.Name);

            return (imageForProc, backupFile);
        }

        /// <summary>
        /// File.Create truncates any existing file, so a previous result at the same path is
        /// replaced.
        /// </summary>
        protected void SaveSkBitmapAsPNG(SKBitmap imageData, string imageTemp)
        {
            using var encoded = imageData.Encode(SKEncodedImageFormat.Png, 100);
            using var outputFile = File.Create(imageTemp);
            encoded.SaveTo(outputFile);
        }


        /// <summary>
        /// An image is excluded when either its name is listed or any size rule matches.
        /// </summary>
        public static bool CheckIsExcluded(ImageMeta image, FilterExludes exludes)
        {
            bool isExcludedByName = CheckIsExcludedByName(image, exludes);
            bool isExcludedBySize = CheckIsExludedBySize(image, exludes);
            return isExcludedByName || isExcludedBySize;
        }

        /// <summary>
        /// Each size rule has its own name list that exempts listed images from that rule only.
        /// Less and Greater are strict in both dimensions: a rule of 800x600 Less excludes a
        /// 640x480 image but not 1024x480. Unknown comparison types fall back to Equal. Missing
        /// metadata or an empty rule list never excludes.
        /// </summary>
        public static bool CheckIsExludedBySize(ImageMeta image, FilterExludes exludes)
        {
            if (image.Meta == null) return false;

            int Width = image.Meta.Width;
            int Height = image.Meta.Height;

            List<bool> isExcluded = new List<bool>();

            foreach (var item in exludes.ExcludeSizes)
            {
                if (CheckIsExcludedByName(image, item.ExcludeNames)) continue;

                int itemWidth = item.Width;
                int itemHeight = item.Height;

                switch (item.ComparsionType)
                {
                    case ExludeSizeComparsionType.Equal:
                        isExcluded.Add((Width == itemWidth) && (Height == itemHeight));
                        break;
                    case ExludeSizeComparsionType.Less:
                        isExcluded.Add((itemWidth > Width) && (itemHeight > Height));
                        break;
                    case ExludeSizeComparsionType.Greater:
                        isExcluded.Add((itemWidth < Width) && (itemHeight < Height));
                        break;
                    case ExludeSizeComparsionType.LessOrEqual:
                        isExcluded.Add((itemWidth >= Width) && (itemHeight >= Height));
                        break;
                    case ExludeSizeComparsionType.GreaterOrEqual:
                        isExcluded.Add((itemWidth <= Width) && (itemHeight <= Height));
                        break;
                    default:
                        isExcluded.Add((Width == itemWidth) && (Height == itemHeight));
                        break;
                }
            }

            return isExcluded.Contains(true);
        }

        public static bool CheckIsExcludedByName(ImageMeta image, FilterExludes exludes)
        {
            return exludes.ExcludeNames.Contains(image.Name);
        }

        public static bool CheckIsExcludedByName(ImageMeta image, List<string> exludes)
        {
            return exludes.Contains(image.Name);
        }

        /// <summary>
        /// CUDA is added only when GPU use is enabled and a provider name contains "CUDA"; a
        /// failure to add it is logged and the session falls back. CPU is appended in every case,
        /// after CUDA, so it serves as the fallback provider. The returned flag tells the caller
        /// whether GPU memory should drive batch sizing.
        /// </summary>
        protected (SessionOptions session, bool gpuComputation) GetONNXSessionConfig()
        {

            var sessionConfig = new SessionOptions();
            bool gpuComputation = false;

            if (_filterSettings.UseGPUComputation)
            {
                var availableProviders = OrtEnv.Instance().GetAvailableProviders();
                if (availableProviders.Any(provider => provider.Contains("CUDA")))
                {
                    try
                    {
                        sessionConfig.AppendExecutionProvider_CUDA(0);
                        gpuComputation = true;
                    }
                    catch (Exception ex)
                    {
                        _appLoger.Error(ex, "Помилка під час спроби підключитися до CUDA. Можливо CUDA 11.2, cuDNN 8.9.7 не встановлені");
                    }
                }
            }
            sessionConfig.AppendExecutionProvider_CPU();
            return (sessionConfig, gpuComputation);
        }
    }
}
