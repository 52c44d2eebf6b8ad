/*
 * Removes an image's background with an ONNX segmentation model and composites the cut-out onto a
 * solid-colour or shadow canvas, saving the result and a PNG mask beside it. BaseProcess runs the
 * job on a worker thread. It gets a session from GetInferenceSession and runs a normalised tensor
 * through EvaluateModel. It turns the first model output into a mask the size of the source image,
 * then composites either in place or after cropping to the mask's bounding box, padding and
 * recentring. Five private switches choose the model file, input name, tensor size, normalisation
 * arrays and mask back-normalisation from the configured model type. A session is cached in
 * _persistentInference only while the persistent-inference setting is on, and
 * ReleaseInferenceSession frees it.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MetaCollect
{
    public class BackgroundRemove : BaseFilter
    {
        private readonly FilterSettings _filterSettings;
        private readonly ImageHelper _imageHelper;
        private readonly IAppLogger _appLoger;
        private readonly FileOperations _fileOperations;
        /// <summary>
        /// Cached session shared by every BaseProcess call on this instance; it is set only by
        /// GetInferenceSession when UsePersistenInferenceBgRemove is true and cleared by
        /// ReleaseInferenceSession.
        /// </summary>
        private InferenceSession? _persistentInference;

        public BackgroundRemove(FileOperations fileOperations, FilterSettings filterSettings, ImageHelper imageHelper, IAppLogger appLoger)
             : base(FiltersTypes.aiBgRemove, fileOperations, filterSettings, imageHelper, appLoger)
        {
            _filterSettings = filterSettings;
            _imageHelper = imageHelper;
            _appLoger = appLoger;
            _fileOperations = fileOperations;
        }

        /// <summary>
        /// Builds the companion mask path next to a file, always with a .png extension, e.g.
        /// "out/photo.jpg" gives "out/photo_tempMask.png".
        /// </summary>
        public static string GetMaskTempName(string tempFile)
        {
            string directory = Path.GetDirectoryName(tempFile)!;
            string name = Path.GetFileNameWithoutExtension(tempFile);
            string ext = ".png";

            return Path.Combine(directory, name + "_tempMask" + ext);
        }
        /// <summary>
        /// Disposes the cached session and nulls the field, so the next GetInferenceSession call
        /// loads the model again from disk.
        /// </summary>
        public void ReleaseInferenceSession()
        {
            if (_persistentInference != null)
            {
                _persistentInference.Dispose();
                _persistentInference = null;
            }
        }

        /// <summary>
        /// Returns a FilterResult whose ErrorReason is set on a load failure or an exception; on
        /// success it writes the composited image to imageForSaving and the mask to
        /// GetMaskTempName(imageForSaving).
        /// </summary>
        public override Task<FilterResult> BaseProcess(ImageMeta image, string imageForProcessing, string imageForSaving, string maskTempPath)
        {
            // The whole pipeline runs on the thread pool, so the caller awaits it without blocking
            // on inference or bitmap work.
            return Task.Run(() =>
            {
                InferenceSession? inferenceSession = null;
                SKBitmap? substrate = null;
                try
                {
                    inferenceSession = GetInferenceSession();
                    using var output = EvaluateModel(imageForProcessing, inferenceSession);
                    // Only the first output tensor of the model is used as the mask source.
                    var firstOutput = output?.FirstOrDefault();

                    // This path logs BgNotFoundError but returns a result with no ErrorReason, so
                    // IsSuccess reads true.
                    if (firstOutput == null)
                    {
                        _appLoger.Error(image, ErrorReasons.BgNotFoundError);
                        return new FilterResult();
                    }

                    using SKBitmap? sourceImage = _imageHelper.ImageLoadersSavers.GetImage(imageForProcessing);
                    if (sourceImage == null)
                    {
                        return new FilterResult() { ErrorReason = ErrorReasons.TempLoadError };
                    }


                    using SKBitmap binaryMask = _imageHelper.ImageAiTools.CreateBinaryMaskFromTensor(firstOutput, new SKSizeI(sourceImage.Width, sourceImage.Height), GetBackNormalizeType());

                    // Frees the model output and, when sessions are not persistent, the session
                    // itself before compositing, so model memory is not held while bitmaps are
                    // built.
                    firstOutput.Dispose();
                    output?.Dispose();

                    if (!_filterSettings.UsePersistenInferenceBgRemove)
                    {
                        inferenceSession.Dispose();
                    }


                    bool isShadow = _filterSettings.BackgroundRemoval.IsShadowEnabled;
                    SKColor fillColor = new SKColor(_filterSettings.BackgroundRemoval.FillColor.Red,
                            _filterSettings.BackgroundRemoval.FillColor.Green,
                            _filterSettings.BackgroundRemoval.FillColor.Blue);

                    // Starts with a plain fill-colour canvas the size of the source; later
                    // branches may dispose it and replace it, and the finally block disposes
                    // whichever canvas is current.
                    substrate = _imageHelper.ImageMaskShadowTools.CreateColorCanvas(new SKSizeI(sourceImage.Width, sourceImage.Height), fillColor);
                    string imageForSavingTemp = GetMaskTempName(imageForSaving);

                    // AsIs keeps the original framing; any other Place value crops to the detected
                    // object and recentres it with padding.
                    if (_filterSettings.BackgroundRemoval.Place == CutoutPostProcess.AsIs)
                    {
                        SaveSkBitmapAsPNG(binaryMask, imageForSavingTemp);

                        // A shadow canvas replaces the flat one only when reframing is off; the
                        // old canvas is disposed first so just one substrate bitmap is alive.
                        if (isShadow && !_filterSettings.Reframe.Enabled)
                        {
                            substrate.Dispose();
                            substrate = _imageHelper.ImageMaskShadowTools.CreateConfiguredShadowCanvas(_filterSettings.BackgroundRemoval.ShadowType,
                                _filterSettings.BackgroundRemoval.DropShadowSettings,
                                _filterSettings.BackgroundRemoval.ShdadowColorSettings,
                                binaryMask,
                                sourceImage,
                                fillColor);
                        }
                        using var result = _imageHelper.ImageMaskShadowTools.CutAndMixByMask(sourceImage, binaryMask, substrate);
                        SaveSkBitmapAsPNG(result, imageForSaving);
                    }
                    else
                    {
                        // The mask's bounding box (the rect part of the returned tuple) marks
                        // where the object lies; the mask is passed as both arguments.
                        var padding = _imageHelper.ImageMaskShadowTools.GetAvColorAndMaskBoundingBox(binaryMask, binaryMask);
                        // Grows that box by the configured side padding to get the output size.
                        var newSize = _imageHelper.ImageCompositing.AddPadingsToImage(padding.rect, _filterSettings.BackgroundRemoval.SidePercentPadding);
                        using var centeredMask = _imageHelper.ImageCompositing.PlaceInNewCenter(binaryMask, padding.rect, newSize, new SKColor(0, 0, 0));
                        // Image and mask are moved with the same rect and size, so they stay
                        // pixel-aligned for the later cut.
                        using var centeredImage = _imageHelper.ImageCompositing.PlaceInNewCenter(sourceImage, padding.rect, newSize, new SKColor(0, 0, 0));

                        substrate.Dispose();
                        // The first canvas matched the source size, so a new one is made at the
                        // recentred size before compositing.
                        substrate = _imageHelper.ImageMaskShadowTools.CreateColorCanvas(new SKSizeI(centeredImage.Width, centeredImage.Height), fillColor);

                        // The saved mask is the recentred one, so it lines up with the saved
                        // result rather than with the source.
                        SaveSkBitmapAsPNG(centeredMask, imageForSavingTemp);

                        if (isShadow && !_filterSettings.Reframe.Enabled)
                        {
                            substrate.Dispose();
                            substrate = _imageHelper.ImageMaskShadowTools.CreateConfiguredShadowCanvas(_filterSettings.BackgroundRemoval.ShadowType,
                                _filterSettings.BackgroundRemoval.DropShadowSettings,
                                _filterSettings.BackgroundRemoval.ShdadowColorSettings,
                                centeredMask,
                                centeredImage,
                                fillColor);
                        }

                        using var result = _imageHelper.ImageMaskShadowTools.CutAndMixByMask(centeredImage, centeredMask, substrate);
                        SaveSkBitmapAsPNG(result, imageForSaving);
                    }

                    // Applies the global width and height limits to the mask file; if
                    // LimitImageSize returns false, the mask file is removed.
                    if (!_imageHelper.ImageSizeLimit.LimitImageSize(imageForSavingTemp,
                                                           _filterSettings.WidthLimit,
                                                           _filterSettings.HeightLimit,
                                                           _filterSettings.ResizeInterpolation,
                                                           _filterSettings.LimitResizeMode))
                    {
                        _fileOperations.DeleteFileIfExist(imageForSavingTemp);
                    }

                    return new FilterResult();
                }
                catch (Exception ex)
                {
                    // Any exception in model loading, inference, compositing or saving ends up
                    // here and is reported as BgCriticalError.
                    _appLoger.Error(ex, image, ErrorReasons.BgCriticalError);
                    return new FilterResult() { ErrorReason = ErrorReasons.BgCriticalError };
                }
                finally
                {
                    // Runs on every exit path, including the early returns, so the current canvas
                    // is always disposed; a persistent session is left alive for reuse.
                    substrate?.Dispose();
                    if (!_filterSettings.UsePersistenInferenceBgRemove)
                    {
                        inferenceSession?.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Returns the cached session whenever one exists, whatever the current setting; otherwise
        /// it builds one from the model file and caches it only when persistence is enabled.
        /// </summary>
        public InferenceSession GetInferenceSession()
        {
            if (_persistentInference != null)
            {
                return _persistentInference;
            }
            var sessionOptions = GetONNXSessionConfig();
            // The model file is resolved under the "model" folder of the application base
            // directory, and the ONNX options come from the base class.
            InferenceSession inferenceSession = new InferenceSession(Settings.GetInternalResource(GetModelName()), sessionOptions.session);

            if (_filterSettings.UsePersistenInferenceBgRemove)
            {
                _persistentInference = inferenceSession;
            }
            return inferenceSession;
        }

        /// <summary>
        /// Caller owns the returned collection and must dispose it; BaseProcess does this with a
        /// using declaration.
        /// </summary>
        public IDisposableReadOnlyCollection<DisposableNamedOnnxValue>? EvaluateModel(string imagePath, InferenceSession inferenceSession)
        {
            SKSizeI imageSize = GetTensorSize();
            // Input is a single NCHW float tensor shaped [1, 3, H, W], e.g. 1×3×320×320 = 307200
            // values for the human model.
            var inputs = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor(GetTensorInputName(), new DenseTensor<float>(_imageHelper.ImageAiTools.NormalizeForU2Net(imagePath, imageSize, GetMeanDeviation(), GetStandardDeviation()), new[] { 1, 3, imageSize.Height, imageSize.Width })) };
            return inferenceSession.Run(inputs);
        }

        /// <summary>
        /// Each of the five switches below keys on ModelType, and every default case returns the
        /// generic value, so a new model type missing from one switch silently takes generic
        /// settings there.
        /// </summary>
        private string GetModelName()
        {
            switch (_filterSettings.BackgroundRemoval.ModelType)
            {
                case BgRemoveModel.generic:
                    return "rembg.onnx";
                case BgRemoveModel.human:
                    return "u2net_human.onnx";
                case BgRemoveModel.quality:
                    return "birefnet.onnx";
                default:
                    return "rembg.onnx"; // генерал
            }
        }
        private string GetTensorInputName()
        {
            switch (_filterSettings.BackgroundRemoval.ModelType)
            {
                case BgRemoveModel.generic:
                    return "input";
                case BgRemoveModel.human:
                    return "input.1";
                case BgRemoveModel.quality:
                    return "input_image";
                default:
                    return "input"; // генерал
            }
        }

        /// <summary>
        /// Returns the square input size that the chosen model is fed; the generated mask is later
        /// scaled back to the source size.
        /// </summary>
        private SKSizeI GetTensorSize()
        {
            switch (_filterSettings.BackgroundRemoval.ModelType)
            {
                case BgRemoveModel.generic:
                    return new SKSizeI(1024, 1024);
                case BgRemoveModel.human:
                    return new SKSizeI(320, 320);
                case BgRemoveModel.quality:
                    return new SKSizeI(1024, 1024);
                default:
                    return new SKSizeI(1024, 1024); // генерал
            }
        }
        /// <summary>
        /// Three per-channel mean values, one for each tensor channel, passed to the normalisation
        /// with the matching standard deviations.
        /// </summary>
        private float[] GetMeanDeviation()
        {
            switch (_filterSettings.BackgroundRemoval.ModelType)
            {
                case BgRemoveModel.generic: return new float[] { 0.5f, 0.5f, 0.5f };
                case BgRemoveModel.human: return new float[] { 0.485f, 0.456f, 0.406f };
                case BgRemoveModel.quality: return new float[] { 0.485f, 0.456f, 0.406f };
                default: return new float[] { 0.5f, 0.5f, 0.5f };// генерал
            }
        }
        /// <summary>
        /// Generic uses 1 for each channel, while the human and quality models share the same
        /// three-value set.
        /// </summary>
        private float[] GetStandardDeviation()
        {
            switch (_filterSettings.BackgroundRemoval.ModelType)
            {
                case BgRemoveModel.generic: return new float[] { 1, 1, 1 };
                case BgRemoveModel.human: return new float[] { 0.229f, 0.224f, 0.225f };
                case BgRemoveModel.quality: return new float[] { 0.229f, 0.224f, 0.225f };
                default: return new float[] { 1, 1, 1 };// генерал
            }
        }

        /// <summary>
        /// Only the quality model uses Clamp when converting its output tensor back into mask
        /// pixels.
        /// </summary>
        private BackNormalizeType GetBackNormalizeType()
        {
            switch (_filterSettings.BackgroundRemoval.ModelType)
            {
                case BgRemoveModel.generic:
                    return BackNormalizeType.Standart;
                case BgRemoveModel.human:
                    return BackNormalizeType.Standart;
                case BgRemoveModel.quality:
                    return BackNormalizeType.Clamp;
                default:
                    return BackNormalizeType.Standart; // генерал
            }
        }


    }

}
