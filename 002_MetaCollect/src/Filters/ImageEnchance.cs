/*
 * Upscales an image with an ONNX super-resolution model by splitting it into tiles, running each
 * tile through an inference session and recombining the upscaled tiles. BaseProcess loads the
 * working PNG, sizes tiles from available memory, may shrink the input when it would need too many
 * tiles, and saves the combined result to the saving path. The inference session is either created
 * per call or kept in _persistentInference for reuse, depending on a setting, and
 * ReleaseInferenceSession drops the kept one. ModelType chooses both the model file and the scale
 * factor used when the tiles are recombined.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace MetaCollect;

public class ImageEnchance : BaseFilter
{
    private readonly string _inputName;
    private readonly FilterSettings _filterSettings;
    private readonly ImageHelper _imageHelper;
    private readonly IAppLogger _appLoger;
    private readonly FileOperations _fileOperations;
    private InferenceSession? _persistentInference;
    /// <summary>
    /// Must match the model's scale, since CombineImageBatches uses it to size the output;
    /// superFast gives 2, fast and quality give 4, anything else 1.
    /// </summary>
    private int _upscaleFactor
    {
        get
        {
            return ModelType switch
            {
                EnchanceModelTypes.superFast => 2,
                EnchanceModelTypes.fast or EnchanceModelTypes.quality => 4,
                _ => 1,
            };
        }
    }
    private readonly int _maxBatches = 4;
    /// <summary>
    /// Candidate tile sizes, from largest to smallest, passed to SplitImageToBatches together with
    /// _minimumBatch.
    /// </summary>
    private readonly int[] _batches = [1024, 768, 512, 384, 256, 192, 128];
    private readonly int _minimumBatch = 128;

    private readonly long _modelSize = 65560000;

    public ImageEnchance(FileOperations fileOperations, FilterSettings filterSettings, ImageHelper imageHelper, IAppLogger appLoger)
        : base(FiltersTypes.aiUpscale, fileOperations, filterSettings, imageHelper, appLoger)
    {
        _inputName = "input";
        _filterSettings = filterSettings;
        _imageHelper = imageHelper;
        _appLoger = appLoger;
        _fileOperations = fileOperations;
    }
    public EnchanceModelTypes ModelType { get; set; }

    public void ReleaseInferenceSession()
    {
        _persistentInference?.Dispose();
        _persistentInference = null;
    }

    /// <summary>
    /// Runs on a thread-pool thread. Every early return disposes the session itself when it is not
    /// persistent, and the outer finally disposes it again on exception paths so a failed call
    /// never leaks one.
    /// </summary>
    public override Task<FilterResult> BaseProcess(ImageMeta image, string? imageForProcessing, string imageForSaving, string? maskTempPath)
    {
        return Task.Run(() =>
        {
            SKBitmap? inputData = null;
            InferenceSession? session = null;
            try
            {
                string modelName = GetModelInfo();

                inputData = _imageHelper.ImageLoadersSavers.GetImage(imageForProcessing);
                if (inputData == null) return new FilterResult() { ErrorReason = ErrorReasons.TempLoadError };

                var (sessionConfig, gpuComputation) = GetONNXSessionConfig();

                session = GetInferenceSession(modelName, sessionConfig);

                // A result of 0 means the estimate left no usable tile size, and it is reported as
                // a memory error.
                int currentBatchSize = EstimateBatchSize(_modelSize, inputData, gpuComputation);
                if (currentBatchSize == 0) { return new FilterResult() { ErrorReason = ErrorReasons.EnchanceMemoryError }; }

                if (_filterSettings.Enchance.OptimizeBatching)
                {
                    // Example: 3000x2000 with tile 1024 gives 3 horizontal and 2 vertical
                    // segments; 5 > 4, so the temp input is shrunk to fit 1024x1024 and reloaded
                    // from disk.
                    int horizontalSegments = (int)Math.Ceiling((double)inputData.Width / currentBatchSize);
                    int verticalSegments = (int)Math.Ceiling((double)inputData.Height / currentBatchSize);

                    if (horizontalSegments + verticalSegments > _maxBatches)
                    {
                        _imageHelper.ImageSizeLimit.LimitImageSize(imageForProcessing, currentBatchSize, currentBatchSize, _filterSettings.ResizeInterpolation, _filterSettings.LimitResizeMode);
                        inputData.Dispose();
                        inputData = _imageHelper.ImageLoadersSavers.GetImage(imageForProcessing);

                        if (inputData == null)
                        {
                            if (!_filterSettings.UsePersistenInferenceEnchance) { session.Dispose(); }
                            return new FilterResult() { ErrorReason = ErrorReasons.TempLoadError };
                        }
                    }
                }

                BatchedImage batchedImage = _imageHelper.ImageCompositing.SplitImageToBatches(inputData, currentBatchSize, _batches, _minimumBatch, new SKSizeI(512, 512));

                if (batchedImage.Image == null)
                {
                    if (!_filterSettings.UsePersistenInferenceEnchance) { session.Dispose(); }
                    return new FilterResult() { ErrorReason = ErrorReasons.EnchanceSplitError };
                }

                // The tiles now live in batchedImage, so the source bitmap can be released before
                // inference to lower peak memory.
                inputData.Dispose();

                List<string> batchNames = _imageHelper.ImageCompositing.ProcessBatchedImage(session, batchedImage, imageForProcessing, EvaluateModel, SaveSkBitmapAsPNG);

                if (!_filterSettings.UsePersistenInferenceEnchance)
                {
                    session.Dispose();
                }

                SKBitmap? outImageData = _imageHelper.ImageCompositing.CombineImageBatches(batchNames, batchedImage, _upscaleFactor);
                try
                {

                    // Tile files are deleted before the null check, so they are removed even when
                    // combining fails.
                    batchedImage.Image?.Dispose();
                    batchedImage.Image = null;

                    foreach (var batchName in batchNames)
                    {
                        _fileOperations.DeleteFileIfExist(batchName);
                    }

                    if (outImageData == null) { return new FilterResult() { ErrorReason = ErrorReasons.EnchanceUpscaleError }; }

                    SaveSkBitmapAsPNG(outImageData, imageForSaving);

                    return new FilterResult();
                }
                finally
                {
                    outImageData?.Dispose();
                }
            }
            catch (Exception ex)
            {
                string modelName = GetModelInfo();
                _appLoger.Error(modelName);
                _appLoger.Error(ex, image, ErrorReasons.EnchanceCriticalError);
                return new FilterResult() { ErrorReason = ErrorReasons.EnchanceCriticalError };
            }
            finally
            {
                inputData?.Dispose();
                if (!_filterSettings.UsePersistenInferenceEnchance)
                {
                    session?.Dispose();
                }
            }
        });
    }

    /// <summary>
    /// A cached session is returned as is, ignoring the options just built; a newly loaded one is
    /// cached only when persistence is enabled, otherwise the caller owns it.
    /// </summary>
    public InferenceSession GetInferenceSession(string modelName, SessionOptions sessionConfig)
    {
        if (_persistentInference != null)
        {
            return _persistentInference;
        }

        byte[] modelBytes = File.ReadAllBytes(Settings.GetInternalResource(modelName));
        InferenceSession session = new InferenceSession(modelBytes, sessionConfig);

        if (_filterSettings.UsePersistenInferenceEnchance)
        {
            _persistentInference = session;
        }

        return session;
    }

    /// <summary>
    /// The tile is normalised into a tensor of shape [1, 3, Width, Height] under the input name; an
    /// empty result set throws instead of returning a blank tile.
    /// </summary>
    public SKBitmap EvaluateModel(InferenceSession session, SKBitmap imageTile)
    {
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(_inputName, new DenseTensor<float>(_imageHelper.ImageAiTools.NormalizeForESRGAN(imageTile), [1, 3, imageTile.Width, imageTile.Height]))
        };

        using var results = session.Run(inputs);

        var output = results.FirstOrDefault();
        if (output == null) { throw new Exception("Зображення не розширене"); }

        return _imageHelper.ImageAiTools.CreateBitmapFromTensor(output);
    }

    /// <summary>
    /// Unknown model types fall back to the same file as fast.
    /// </summary>
    public string GetModelInfo()
    {
        return ModelType switch
        {
            EnchanceModelTypes.fast => "LSDIR.onnx",
            EnchanceModelTypes.superFast => "fast-upscale.onnx",
            EnchanceModelTypes.quality => "LSDIR_detail.onnx",
            _ => "LSDIR.onnx"
        };
    }
    /// <summary>
    /// Starts from 60% of the memory the GC reports, or the free GPU memory when CUDA was added and
    /// the query succeeds. The budget is scaled by pixels over (modelSize / 53248) × ByteCount,
    /// then the square root is rounded down to a power of two. Example: a 1000x1000 bitmap at 4
    /// bytes per pixel with 6,000,000,000 bytes gives 1231 × 4,000,000 = 4,924,000,000, then about
    /// 1,218,521, whose root 1103 rounds down to 1024.
    /// </summary>
    private int EstimateBatchSize(long modelSize, SKBitmap image, bool cudaAppended)
    {
        var memory = GC.GetGCMemoryInfo();
        long availableMemory = (long)(memory.TotalAvailableMemoryBytes * 0.6d);


        if (_filterSettings.UseGPUComputation & cudaAppended)
        {
            (bool isSuccess, long freeMemory) = _fileOperations.GetAvailableGPUMemory();
            if (isSuccess) { availableMemory = freeMemory; }
        }

        int height = image.Height;
        int width = image.Width;

        long dataSizeInternal = image.ByteCount;

        long maxImageSize = (modelSize / 53248) * dataSizeInternal;
        long optimizedAvailableMemory = (width * height * availableMemory) / maxImageSize;

        return (int)Math.Pow(2, (int)Math.Log((int)Math.Sqrt(optimizedAvailableMemory), 2));
    }
}
