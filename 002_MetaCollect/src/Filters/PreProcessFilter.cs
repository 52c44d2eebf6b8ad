/*
 * Optionally recolours the working image in place. An ONNX model loaded from the internal resource
 * deeplpf.onnx produces a colour-corrected version, and the original's per-channel colour
 * statistics are then shifted toward that version instead of taking its pixels directly.
 * BaseProcess runs the work on the thread pool and turns any exception into a ConvertError result.
 * GetInferenceSession either creates a fresh session for each image or, when
 * UsePersistenInferenceAutoColorCorrection is set, keeps one in _persistentInference until
 * ReleaseInferenceSession disposes it. EvaluateModel disposes non-cached sessions itself after
 * running them.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Emgu.CV.CvEnum;

namespace MetaCollect
{
    public class PreProcessFilter : BaseFilter
    {
        /// <summary>
        /// Set only while the persistent-session setting is on; while it stays null, every call
        /// builds a new session from the model resource.
        /// </summary>
        private InferenceSession? _persistentInference = null;
        private readonly FilterSettings _filterSettings;
        private readonly ImageHelper _imageHelper;
        private readonly IAppLogger _appLoger;

        public PreProcessFilter(FileOperations fileOperations, FilterSettings filterSettings, ImageHelper imageHelper, IAppLogger appLoger)
            : base(FiltersTypes.baseFilter,fileOperations, filterSettings, imageHelper, appLoger)
        {
            _filterSettings = filterSettings;
            _imageHelper = imageHelper;
            _appLoger = appLoger;
        }

        public override Task<FilterResult> BaseProcess(ImageMeta image, string imageForProcessing, string imageForSaving, string maskTempPath)
        {
            return Task.Run(() =>
            {
                try
                {
                    // With the setting off, the file is left untouched and an empty FilterResult,
                    // meaning success, is returned.
                    if (_filterSettings.AIColorCorrection)
                    {
                        AutoColorCorrectWithAI(imageForProcessing);
                    }

                    return new FilterResult();
                }
                catch (Exception ex)
                {
                    return new FilterResult() { ErrorReason = ErrorReasons.ConvertError };
                }
            });
        }

        /// <summary>
        /// Overwrites the file at imageForProcessing. The model output only supplies each channel's
        /// mean and spread, so the original's detail and resolution are kept.
        /// </summary>
        private void AutoColorCorrectWithAI(string imageForProcessing)
        {
            var imageBitmap = _imageHelper.ImageLoadersSavers.GetImage(imageForProcessing);

            if (imageBitmap == null)
            {
                throw new Exception("Не вдалося завантажити зображення для обробки");
            }

            var session = GetInferenceSession();
            var bitmapCorrected = EvaluateModel(session, imageBitmap);

            if (bitmapCorrected == null)
            {
                throw new Exception("Не вдалося отримати зображення після обробки");
            }

            // The model works at 320x320, so its output is scaled back to the source dimensions
            // before the two images are compared.
            var bitmapCorrectedResized = bitmapCorrected.Resize(new SKSizeI(imageBitmap.Width, imageBitmap.Height), SKFilterQuality.High);

            using var image = _imageHelper.EmguMat.SkBitmapToMat(imageBitmap);
            using var corrected = _imageHelper.EmguMat.SkBitmapToMat(bitmapCorrectedResized);

            imageBitmap.Dispose();
            bitmapCorrectedResized.Dispose();
            bitmapCorrected.Dispose();

            if (image.IsEmpty || corrected.IsEmpty)
            {
                throw new Exception("Під час автоматичної корекції не вдалося конвертувати одне із зображень");
            }

            if (image.Size != corrected.Size)
            {
                CvInvoke.Resize(corrected, corrected, image.Size);
            }

            // In Lab, lightness and the two colour axes are separate channels, so matching each
            // channel on its own shifts brightness and colour cast independently.
            CvInvoke.CvtColor(image, image, ColorConversion.Bgr2Lab);
            CvInvoke.CvtColor(corrected, corrected, ColorConversion.Bgr2Lab);

            var imageChannels = image.Split();
            var correctedChannels = corrected.Split();

            // Lab has exactly three channels. Each source channel is rescaled to the mean and
            // standard deviation of the matching corrected channel.
            for (int i = 0; i < 3; i++)
            {

                MCvScalar meanImageScalar = new(), stdImageScalar = new(), meanCorrectedScalar = new(), stdCorrectedScalar = new();

                CvInvoke.MeanStdDev(imageChannels[i], ref meanImageScalar, ref stdImageScalar);
                CvInvoke.MeanStdDev(correctedChannels[i], ref meanCorrectedScalar, ref stdCorrectedScalar);

                // The old channel Mat is disposed at the end of this iteration. By then
                // NormalizeChannel has built a new Mat from it and replaced it in the array.
                using var channel = imageChannels[i];
                imageChannels[i] = NormalizeChannel(imageChannels[i], meanImageScalar, stdImageScalar, meanCorrectedScalar, stdCorrectedScalar);
                correctedChannels[i].Dispose();
            }


            using var mergedImage = new VectorOfMat(imageChannels);
            CvInvoke.Merge(mergedImage, image);
            CvInvoke.CvtColor(image, image, ColorConversion.Lab2Rgb);

            // Saving over the input file lets later filters read the corrected image from the same
            // path.
            image.Save(imageForProcessing);

            for (int i = 0; i < 3; i++)
            {
                imageChannels[i].Dispose();
            }
        }

        /// <summary>
        /// Example: a pixel of 100 with target mean 80 and std 10, and reference mean 120 and std
        /// 20, becomes (100-80)/10*20+120 = 160. The maths runs in 32-bit float so intermediate
        /// negatives or values above 255 survive, and the final 8-bit conversion rounds and clamps
        /// them to 0..255.
        /// </summary>
        private Mat NormalizeChannel(Mat targetChannel, MCvScalar targetMean, MCvScalar targetStd,
                                    MCvScalar refMean, MCvScalar refStd)
        {
            var normalized = new Mat();
            // Перетворюємо до типу float для обчислень
            targetChannel.ConvertTo(normalized, DepthType.Cv32F);

            // (pixel - mean_t) / std_t * std_r + mean_r
            CvInvoke.Subtract(normalized, new ScalarArray(targetMean.V0), normalized);
            // A flat channel (the colour channels of a grey photo) has no spread to divide by.
            CvInvoke.Divide(normalized, new ScalarArray(Math.Max(targetStd.V0, 1e-6)), normalized);
            CvInvoke.Multiply(normalized, new ScalarArray(refStd.V0), normalized);
            CvInvoke.Add(normalized, new ScalarArray(refMean.V0), normalized);

            // Повертаємо до 8-бітного типу
            normalized.ConvertTo(normalized, DepthType.Cv8U);
            return normalized;
        }

        /// <summary>
        /// Builds a 1x3x320x320 float tensor (batch, channels, height, width) from the bitmap under
        /// the model input name input.1, runs it, and turns the first output back into a bitmap.
        /// Throws when the model returns no outputs.
        /// </summary>
        public SKBitmap? EvaluateModel(InferenceSession session, SKBitmap imageData)
        {
            var imageSize = new SKSizeI(320, 320);
            var input = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("input.1",
                    new DenseTensor<float>(_imageHelper.ImageAiTools.NormalizeForDeepLPF(imageData, imageSize), new[] { 1, 3, imageSize.Height, imageSize.Width }))
            };
            using var results = session.Run(input);

            // A non-cached session is single-use and is released here; a cached one stays open for
            // the next image.
            if (!_filterSettings.UsePersistenInferenceAutoColorCorrection)
            {
                session.Dispose();
            }

            var firstResult = results.FirstOrDefault();

            if (firstResult == null)
            {
                throw new Exception("Зображення не вдалось обробити штучним інтелектом корекції кольору");
            }

            return _imageHelper.ImageAiTools.CreateBitmapFromTensor(firstResult);
        }

        /// <summary>
        /// A cached session is returned whenever one exists, whatever the current setting.
        /// </summary>
        public InferenceSession GetInferenceSession()
        {
            if (_persistentInference != null)
            {
                return _persistentInference;
            }

            var sessionOptions = GetONNXSessionConfig();
            var session = new InferenceSession(Settings.GetInternalResource("deeplpf.onnx"), sessionOptions.session);

            if (_filterSettings.UsePersistenInferenceAutoColorCorrection)
            {
                _persistentInference = session;
            }

            return session;
        }

        /// <summary>
        /// After this call, the next GetInferenceSession loads the model again.
        /// </summary>
        public void ReleaseInferenceSession()
        {
            if (_persistentInference != null)
            {
                _persistentInference.Dispose();
                _persistentInference = null;
            }
        }
    }
}
