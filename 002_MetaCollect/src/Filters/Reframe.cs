/*
 * Reframes the working image around its content. It picks a rectangle to keep, grows it by a side
 * padding percentage, adjusts it with the configured aspect ratio, and centres the image on a
 * canvas of that size filled with the background-removal fill colour. The rectangle is the whole
 * image when background removal is enabled or object finding is off; otherwise it comes from a
 * bounding-box search over strong Sobel edges. A mask file stored beside the working image, if
 * any, is reframed the same way with black fill and written beside the output. When background
 * removal and shadows are both enabled and a mask exists, the saved image mixes a shadow canvas
 * with the image through the mask. Any exception is logged and reported as ReframeCriticalError.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using SkiaSharp;
using Emgu.CV.CvEnum;
using Emgu.CV;
using Emgu.CV.Structure;

namespace MetaCollect
{
    public class Reframe : BaseFilter
    {
        private readonly FilterSettings _filterSettings;
        private readonly ImageHelper _imageHelper;
        private readonly IAppLogger _appLoger;
        private readonly FileOperations _fileOperations;

        public Reframe(FileOperations fileOperations, FilterSettings filterSettings, ImageHelper imageHelper, IAppLogger appLoger)
            : base(FiltersTypes.reframe, fileOperations, filterSettings, imageHelper, appLoger)
        {
            _filterSettings = filterSettings;
            _imageHelper = imageHelper;
            _appLoger = appLoger;
            _fileOperations = fileOperations;
        }

        public override Task<FilterResult> BaseProcess(ImageMeta image, string imageForProcessing, string imageForSaving, string maskTempPath)
        {
            return Task.Run(() =>
            {
                try
                {
                    // A load failure returns TempLoadError before any output or mask file is
                    // written.
                    using var imageSkiaBitmap = _imageHelper.ImageLoadersSavers.GetImage(imageForProcessing);

                    if (imageSkiaBitmap == null)
                    {
                        return new FilterResult() { ErrorReason = ErrorReasons.TempLoadError };
                    }

                    var imageParametersForCut = GetImageCutPosition(imageSkiaBitmap, _filterSettings.BackgroundRemoval.Enabled);
                    var size = new Size(imageParametersForCut.Width, imageParametersForCut.Height);

                    // Padding is applied to the rectangle's size first, and the padded size is
                    // then adjusted with AspectRatioSize, so the ratio step sees the padded
                    // dimensions.
                    size = _imageHelper.ImageCompositing.AddPadingsToImage(imageParametersForCut, _filterSettings.Reframe.SidePercentPadding);
                    size = _imageHelper.ImageCompositing.GetAdjustedSize(size, _filterSettings.Reframe.AspectRatioSize);

                    var fillColor = _filterSettings.BackgroundRemoval.FillColor;
                    var fillSkColor = new SKColor(fillColor.Red, fillColor.Green, fillColor.Blue);

                    // Both mask paths come from the naming rule BackgroundRemove provides. A mask
                    // stored for the working file is found here, and the reframed mask is written
                    // beside the output under the matching name.
                    var maskTempPathFinal = BackgroundRemove.GetMaskTempName(imageForProcessing);

                    var saveMaskTempPathFinal = BackgroundRemove.GetMaskTempName(imageForSaving);

                    // Null when no mask file could be loaded; every mask-dependent step below
                    // checks for that.
                    var mask = _imageHelper.ImageLoadersSavers.GetImage(maskTempPathFinal);

                    try
                    {
                        // When padding and ratio left the size unchanged, no recentring is needed,
                        // and the image and mask are written as they are.
                        if (size.Width == imageSkiaBitmap.Width && size.Height == imageSkiaBitmap.Height)
                        {
                            if (mask != null)
                            {
                                SaveSkBitmapAsPNG(mask, saveMaskTempPathFinal);
                            }

                            // Зберігаєм маску перед цим бо маска буде Очищена після збереження базового зображения
                            if (_filterSettings.BackgroundRemoval.IsShadowEnabled && _filterSettings.BackgroundRemoval.Enabled && mask != null)
                            {
                                using var bitmapWithShadow = _imageHelper.ImageMaskShadowTools.CreateConfiguredShadowCanvas(_filterSettings.BackgroundRemoval.ShadowType, _filterSettings.BackgroundRemoval.DropShadowSettings, _filterSettings.BackgroundRemoval.ShdadowColorSettings, mask, imageSkiaBitmap, fillSkColor);

                                using var imageWithCutMask = _imageHelper.ImageMaskShadowTools.CutAndMixByMask(imageSkiaBitmap, mask, bitmapWithShadow);

                                SaveSkBitmapAsPNG(imageWithCutMask, imageForSaving);

                            } else
                            {
                                SaveSkBitmapAsPNG(imageSkiaBitmap, imageForSaving);
                            }

                            // Якщо маска була створена то її мо зачищаємо після того як і оригінальне зображення
                            mask?.Dispose();

                            return new FilterResult();
                        }

                        // The cut rectangle is placed at the centre of a canvas of the computed
                        // size filled with fillSkColor. The mask gets the identical placement with
                        // black fill, so both stay pixel-aligned.
                        using var newImageBitmap = _imageHelper.ImageCompositing.PlaceInNewCenter(imageSkiaBitmap, imageParametersForCut, size, fillSkColor);

                        SKBitmap newMaskBitmap = null;

                        if (mask != null)
                        {
                            newMaskBitmap = _imageHelper.ImageCompositing.PlaceInNewCenter(mask, imageParametersForCut, size, new SKColor(0, 0, 0));
                            SaveSkBitmapAsPNG(newMaskBitmap, saveMaskTempPathFinal);
                            mask.Dispose();
                        }

                        // Shadow compositing uses the reframed mask and image, so the shadow
                        // follows the new layout.
                        if (_filterSettings.BackgroundRemoval.IsShadowEnabled && _filterSettings.BackgroundRemoval.Enabled && newMaskBitmap != null)
                        {
                            using var bitmapWithShadow = _imageHelper.ImageMaskShadowTools.CreateConfiguredShadowCanvas(_filterSettings.BackgroundRemoval.ShadowType, _filterSettings.BackgroundRemoval.DropShadowSettings, _filterSettings.BackgroundRemoval.ShdadowColorSettings, newMaskBitmap, newImageBitmap, fillSkColor);

                            using var imageWithCutMask = _imageHelper.ImageMaskShadowTools.CutAndMixByMask(newImageBitmap, newMaskBitmap, bitmapWithShadow);

                            SaveSkBitmapAsPNG(imageWithCutMask, imageForSaving);
                            newMaskBitmap.Dispose();

                            return new FilterResult();
                        }  else
                        {
                            newMaskBitmap?.Dispose();
                            SaveSkBitmapAsPNG(newImageBitmap, imageForSaving);
                        }

                        // The saved mask is checked against WidthLimit and HeightLimit, and it is
                        // deleted when LimitImageSize returns false.
                        if (!_imageHelper.ImageSizeLimit.LimitImageSize(saveMaskTempPathFinal, _filterSettings.WidthLimit, _filterSettings.HeightLimit, _filterSettings.ResizeInterpolation, _filterSettings.LimitResizeMode))
                        {
                            _fileOperations.DeleteFileIfExist(saveMaskTempPathFinal);
                        }

                        return new FilterResult();
                    } finally
                    {
                        // Releases the loaded mask on every exit from the block, including a
                        // thrown exception.
                        mask?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    _appLoger.Error(ex, image, ErrorReasons.ReframeCriticalError);
                    return new FilterResult() { ErrorReason = ErrorReasons.ReframeCriticalError };
                }
            });
        }

        /// <summary>
        /// Background removal takes priority: with it enabled, object finding is skipped even if
        /// FindObject is on.
        /// </summary>
        private Rectangle GetImageCutPosition(SKBitmap image, bool skipFindObject)
        {
            if (skipFindObject || !_filterSettings.Reframe.FindObject)
            {
                return new Rectangle(0, 0, image.Width, image.Height);
            }

            return TryFindBoundingBox(image);
        }

        /// <summary>
        /// Finds the subject by edge strength. The Sobel gradients of the grey image combine to
        /// sqrt(gx²+gy²), and pixels above 128 become 255. For example, gx=100 and gy=100 give
        /// about 141, which counts as an edge, while gx=90 and gy=0 give 90, which does not. The
        /// resulting binary map goes to FindBoundingBox.
        /// </summary>
        private Rectangle TryFindBoundingBox(SKBitmap image)
        {
            using var matImage = _imageHelper.EmguMat.SkBitmapToMat(image);

            using var grayscaleImage = new Mat();

            CvInvoke.CvtColor(matImage, grayscaleImage, ColorConversion.Bgr2Gray);

            using var gradX = new Mat();
            using var gradY = new Mat();


            // Вичилення граней - Кромок.
            CvInvoke.Sobel(grayscaleImage, gradX, DepthType.Cv32F, 1, 0, 3, 1.0, 0.0, BorderType.Reflect101);
            CvInvoke.Sobel(grayscaleImage, gradY, DepthType.Cv32F, 0, 1, 3, 1.0, 0.0, BorderType.Reflect101);

            using var gradXSquared = new Mat();
            using var gradYSquared = new Mat();

            CvInvoke.Pow(gradX, 2, gradXSquared);
            CvInvoke.Pow(gradY, 2, gradYSquared);

            using var edges = new Mat();

            // Сума квадратів градієнтів.
            CvInvoke.Add(gradXSquared, gradYSquared, edges);

            using var gradient = new Mat();

            // Квадратний корінь - yсiм градiєнтiв.
            CvInvoke.Sqrt(edges, gradient);

            using var thresholded = new Mat();
            // Порогове обмеження для видiлення граней об'єкта
            CvInvoke.Threshold(gradient, thresholded, 128, 255, ThresholdType.Binary);

            // Threshold keeps the 32-bit float type, so the map is converted to 8-bit before the
            // bounding-box search.
            thresholded.ConvertTo(thresholded, DepthType.Cv8U, 1, 0);

            return _imageHelper.EmguMat.FindBoundingBox(thresholded);
        }
    }
}
