/*
 * Stamps a watermark image onto the working image with ImageMagick and writes the result to the
 * output path. The watermark is loaded from the configured path and resized to a clamped
 * percentage of the main image's width and height. Its alpha is then divided to make it more
 * transparent, and it is placed at one of five configured positions with Over compositing. A
 * missing or empty watermark path yields WhatermarkNotFounded, and any exception is logged and
 * reported as WhatermarkCriticalError.
 */
using ImageMagick;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MetaCollect
{
    public class WaterMark : BaseFilter
    {
        private readonly FilterSettings _filterSettings;
        private readonly IAppLogger _appLoger;

        /// <summary>
        /// Distance kept from the right or bottom edge for positions on those edges; left and top
        /// offsets are set to 10 directly in GetPlacePosition.
        /// </summary>
        private readonly int PlaceMargin = 20;

        public WaterMark(FileOperations fileOperations, FilterSettings filterSettings, ImageHelper imageHelper, IAppLogger logger)
            : base(FiltersTypes.watermark, fileOperations, filterSettings, imageHelper, logger)
        {
            _filterSettings = filterSettings;
            _appLoger = logger;
        }

        public override Task<FilterResult> BaseProcess(ImageMeta image, string imageForProcessing, string imageForSaving, string maskTempPath)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var magickImage = new MagickImage(imageForProcessing))
                    {
                        if (magickImage == null)
                        {
                            return new FilterResult() { ErrorReason = ErrorReasons.TempLoadError };
                        }

                        using (var watermark = LoadWatermark())
                        {
                            if (watermark == null)
                            {
                                return new FilterResult() { ErrorReason = ErrorReasons.WhatermarkNotFounded };
                            }

                            // Both target sizes scale the main image's dimensions, so the target
                            // box has the main image's proportions rather than the watermark's.
                            var (watermarkWidth, watermarkHeight) = GetWatermarkSize(magickImage);

                            watermark.Resize((uint)watermarkWidth, (uint)watermarkHeight);
                            AdjustOpacity(watermark);

                            var (xPos, yPos) = GetPlacePosition(magickImage, watermark);

                            magickImage.Composite(watermark, xPos, yPos, CompositeOperator.Over);
                            // The composite goes to imageForSaving, and the file at
                            // imageForProcessing is not rewritten.
                            magickImage.Write(imageForSaving);

                            return new FilterResult();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _appLoger.Error(ex, image, ErrorReasons.WhatermarkCriticalError);
                    return new FilterResult() { ErrorReason = ErrorReasons.WhatermarkCriticalError };
                }
            });

        }

        private MagickImage? LoadWatermark()
        {
            if (string.IsNullOrEmpty(_filterSettings.Watermark.Path) || !File.Exists(_filterSettings.Watermark.Path))
            {
                return null;
            }

            return new MagickImage(_filterSettings.Watermark.Path);
        }

        /// <summary>
        /// SizePercent is clamped to 5..100, and the products are truncated to whole pixels.
        /// Example: a 2000x1000 image at 10% gives a 200x100 target, and a setting of 2 acts as 5.
        /// </summary>
        private (int, int) GetWatermarkSize(MagickImage originalImage)
        {
            var sizePrecent = Math.Max(5, Math.Min(100, _filterSettings.Watermark.SizePercent));

            int watermarkWidth = (int)(originalImage.Width * (sizePrecent / 100.0));
            int watermarkHeight = (int)(originalImage.Height * (sizePrecent / 100.0));

            return (watermarkWidth, watermarkHeight);
        }

        /// <summary>
        /// Example with a 2000x1000 image and a 200x100 watermark: BottomRight gives (2000-200-20,
        /// 1000-100-20) = (1780, 880), and Center gives (900, 450). A position value the switch
        /// does not match leaves (0, 0).
        /// </summary>
        private (int xPos, int yPos) GetPlacePosition(MagickImage originalImage, MagickImage watermark)
        {
            var position = _filterSettings.Watermark.Position;

            int xPos = 0;
            int yPos = 0;

            switch (position)
            {
                case WatermarkPosition.TopLeft:
                    xPos = 10;
                    yPos = 10;
                    break;
                case WatermarkPosition.TopRight:
                    xPos = (int)originalImage.Width - (int)watermark.Width - PlaceMargin;
                    yPos = 10;
                    break;
                case WatermarkPosition.BottomLeft:
                    xPos = 10;
                    yPos = (int)originalImage.Height - (int)watermark.Height - PlaceMargin;
                    break;
                case WatermarkPosition.BottomRight:
                    xPos = (int)originalImage.Width - (int)watermark.Width - PlaceMargin;
                    yPos = (int)originalImage.Height - (int)watermark.Height - PlaceMargin;
                    break;
                case WatermarkPosition.Center:
                    xPos = ((int)originalImage.Width - (int)watermark.Width) / 2;
                    yPos = ((int)originalImage.Height - (int)watermark.Height) / 2;
                    break;
            }

            return (xPos, yPos);
        }

        /// <summary>
        /// Opacity is clamped to 0.01..1, and every alpha value is divided by 1/opacity. At 0.25 a
        /// fully opaque pixel ends at a quarter of full alpha; at 1 the divisor is 1 and nothing
        /// changes. An image without alpha first gets an opaque alpha channel, so there is
        /// something to scale.
        /// </summary>
        private void AdjustOpacity(MagickImage watermark)
        {
            double opacity = Math.Max(0.01, Math.Min(1, _filterSettings.Watermark.Opacity));

            // Adjust the alpha of the watermark to make it semi-transparent
            var negative = opacity == 0 ? Quantum.Max : 1.0 / opacity;

            if (!watermark.HasAlpha)
                watermark.Alpha(AlphaOption.Set);

            watermark.Evaluate(Channels.Alpha, EvaluateOperator.Divide, negative);
        }
    }
}
