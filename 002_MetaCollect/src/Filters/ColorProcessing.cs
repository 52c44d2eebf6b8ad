/*
 * Applies configured colour correction to one image with Magick.NET and writes the result to a
 * second path. BaseProcess loads the image, flattens any transparency onto white, loads an
 * optional object mask and clamps the red, green, blue and main channel settings. It then runs
 * hue/saturation corrections limited to each colour channel's hue range, then per-channel
 * brightness/contrast, and last the main correction over the whole image. Every step goes through
 * ApplyCorrectionWithMask, which confines the change to a write mask when one is given. Failures
 * are logged and reported through the returned FilterResult rather than thrown.
 */
using ImageMagick;
using System.Globalization;

namespace MetaCollect
{
    public class ColorProcessing : BaseFilter
    {
        private readonly FilterSettings _filterSettings;
        private readonly IAppLogger _appLoger;

        public ColorProcessing(FileOperations fileOperations, FilterSettings filterSettings, ImageHelper imageHelper, IAppLogger appLoger) : base(FiltersTypes.colorProcessing, fileOperations, filterSettings, imageHelper, appLoger)
        {
            _filterSettings = filterSettings;
            _appLoger = appLoger;
        }
        #region work
        /// <summary>
        /// Runs on a thread-pool task and returns a FilterResult with no ErrorReason on success.
        /// The working image and the object mask are disposed in the finally block on every path.
        /// </summary>
        public override Task<FilterResult> BaseProcess(ImageMeta image, string imageForProcessing, string imageForSaving, string maskTempPath)
        {
            return Task.Run(() =>
            {
                IMagickImage<byte>? processingImage = null;
                MagickImage? imageObjectMask = null;
                try
                {
                    processingImage = new MagickImage(imageForProcessing);

                    if (processingImage == null)
                        return new FilterResult { ErrorReason = ErrorReasons.TempLoadError };

                    // Flattening onto white means transparent areas are saved as white, and the
                    // image carries no alpha into the corrections.
                    if (processingImage.HasAlpha)
                    {
                        processingImage.BackgroundColor = new MagickColor("white");
                        processingImage.Alpha(AlphaOption.Remove);
                    }
                    // Null when no mask path is given, and then every correction applies to the
                    // whole image. A mask that fails to load throws and ends as
                    // AutoColorCriticalError.
                    imageObjectMask = TryGetImageObjectMask(maskTempPath);

                    ColorCorrectionSettings colorCorrection = _filterSettings.ColorCorrection;

                    // Clamped copies are used so out-of-range values never reach Magick and the
                    // shared settings object is left unchanged.
                    BaseColorCorretionChannel redCor = CreateClampedCorrection(colorCorrection.ColorCorrectionRedChannel);
                    BaseColorCorretionChannel greenCor = CreateClampedCorrection(colorCorrection.ColorCorrectionGreenChannel);
                    BaseColorCorretionChannel blueCor = CreateClampedCorrection(colorCorrection.ColorCorrectionBlueChannel);

                    // Hue/saturation runs before brightness/contrast, so the per-channel split
                    // works on the already hue-corrected pixels.
                    if (redCor.IsChanged || greenCor.IsChanged || blueCor.IsChanged)
                    {
                        HueSaturateByHueRanges(redCor, greenCor, blueCor, processingImage, imageObjectMask);
                        // Returns a new recombined image, or null when no channel has a
                        // brightness/contrast change. The old image is disposed before it is
                        // replaced, so the finally block disposes only the current one.
                        var newImg = BrightnessContrastByChannel(redCor, greenCor, blueCor, processingImage, imageObjectMask);

                        if (newImg != null)
                        {
                            processingImage.Dispose();
                            processingImage = newImg;
                        }
                    }

                    // The main correction comes last and applies brightness/contrast and then
                    // hue/saturation to every pixel the object mask allows, whatever its hue.
                    BaseColorCorretionChannel mainCor = CreateClampedCorrection(colorCorrection.ColorCorrectionMainChannel);

                    if (mainCor.IsChanged)
                        ApplyCorrectionWithMask(processingImage, mainCor, CorrectionType.All, imageObjectMask);

                    // Reached even when no setting changed, so on success the output file is
                    // written in every case.
                    processingImage.Write(imageForSaving);

                    return new FilterResult();
                }
                catch (Exception ex)
                {
                    _appLoger.Error(ex, image, ErrorReasons.AutoColorCriticalError);

                    return new FilterResult { ErrorReason = ErrorReasons.AutoColorCriticalError };
                }
                finally
                {
                    processingImage?.Dispose();
                    imageObjectMask?.Dispose();
                }
            });
        }
        #endregion
        #region color correction
        /// <summary>
        /// For each of the red, green and blue settings with a hue/saturation change, builds a mask
        /// of pixels whose hue lies in that setting's predefined range and modulates only those
        /// pixels in processingImage. The HSB copy is made once, before any correction. A later
        /// channel's range is therefore matched against the original hues, not against hues already
        /// shifted by an earlier channel.
        /// </summary>
        private void HueSaturateByHueRanges(BaseColorCorretionChannel redChannelCorrection, BaseColorCorretionChannel greenChannelCorrection, BaseColorCorretionChannel blueChannelCorrection, IMagickImage<byte> processingImage, IMagickImage<byte> imageObjectMask)
        {
            bool hasHueSaturationChanges = redChannelCorrection.IsHueSaturationChanged
                || greenChannelCorrection.IsHueSaturationChanged
                || blueChannelCorrection.IsHueSaturationChanged;

            IMagickImage<byte>? processedImageForAnalysis = null;

            if (hasHueSaturationChanges)
            {
                processedImageForAnalysis = processingImage.Clone();
                // In HSB the first (red) channel holds hue, which is the plane CreateHueRangeMask
                // reads.
                processedImageForAnalysis.ColorSpace = ColorSpace.HSB;
            }
            if (redChannelCorrection.IsHueSaturationChanged && processedImageForAnalysis != null)
            {
                (int startColorHue, int endColorHue) = redChannelCorrection.GetPredefinedHueRange();

                ApplyHueSpecificCorrection(processedImageForAnalysis, processingImage, redChannelCorrection, startColorHue, endColorHue, imageObjectMask);
            }

            if (greenChannelCorrection.IsHueSaturationChanged && processedImageForAnalysis != null)
            {
                (int startColorHue, int endColorHue) = greenChannelCorrection.GetPredefinedHueRange();
                ApplyHueSpecificCorrection(processedImageForAnalysis, processingImage, greenChannelCorrection, startColorHue, endColorHue, imageObjectMask);
            }

            if (blueChannelCorrection.IsHueSaturationChanged && processedImageForAnalysis != null)
            {
                (int startColorHue, int endColorHue) = blueChannelCorrection.GetPredefinedHueRange();
                ApplyHueSpecificCorrection(processedImageForAnalysis, processingImage, blueChannelCorrection, startColorHue, endColorHue, imageObjectMask);
            }
            if (processedImageForAnalysis != null)
                processedImageForAnalysis.Dispose();
        }

        /// <summary>
        /// Splits the image into one grayscale plane per channel and adjusts brightness/contrast on
        /// the red (0), green (1) and blue (2) planes whose settings changed. It then combines the
        /// planes into a new image that the caller owns. Returns null when no channel needs this,
        /// so the caller keeps its image.
        /// </summary>
        private IMagickImage<byte>? BrightnessContrastByChannel(BaseColorCorretionChannel redChannelCorrection, BaseColorCorretionChannel greenChannelCorrection, BaseColorCorretionChannel blueChannelCorrection, IMagickImage<byte> processingImage, IMagickImage<byte> imageObjectMask)
        {
            if (!(redChannelCorrection.IsBrightnessContrastChanged
                || greenChannelCorrection.IsBrightnessContrastChanged
                || blueChannelCorrection.IsBrightnessContrastChanged))
                return null;

            IMagickImage<byte>[] channels = processingImage.Separate().ToArray();

            if (redChannelCorrection.IsBrightnessContrastChanged)
                ApplyCorrectionWithMask(channels[0], redChannelCorrection, CorrectionType.brightnessContrast, imageObjectMask);

            if (greenChannelCorrection.IsBrightnessContrastChanged)
                ApplyCorrectionWithMask(channels[1], greenChannelCorrection, CorrectionType.brightnessContrast, imageObjectMask);

            if (blueChannelCorrection.IsBrightnessContrastChanged)
                ApplyCorrectionWithMask(channels[2], blueChannelCorrection, CorrectionType.brightnessContrast, imageObjectMask);

            // Combine builds a separate image from the planes, which is why they can be disposed
            // right after.
            var newImage = new MagickImageCollection(channels).Combine();

            foreach (var channelImage in channels)
                channelImage.Dispose();

            return newImage;
        }
        /// <summary>
        /// Builds the hue-range mask from the unmodified HSB copy and applies only the
        /// hue/saturation part of the setting to processingImage through it.
        /// </summary>
        private void ApplyHueSpecificCorrection(IMagickImage<byte> unmodifiedImage, IMagickImage<byte> processingImage, BaseColorCorretionChannel correction, int startColorHue, int endColorHue, IMagickImage<byte> imageObjectMask)
        {
            IMagickImage<byte>? replaceMask = CreateHueRangeMask(unmodifiedImage, startColorHue, endColorHue, imageObjectMask);

            ApplyCorrectionWithMask(processingImage, correction, CorrectionType.hueSaturation, replaceMask);

            // The hue mask belongs to this call and is released here, while the object mask stays
            // owned by BaseProcess.
            replaceMask.Dispose();
        }

        /// <summary>
        /// Sets the mask as a write mask for the duration of the correction and removes it
        /// afterwards, so later corrections and the written file are not restricted by it. With a
        /// null mask the whole image is changed. CorrectionType.All applies brightness/contrast
        /// before hue/saturation.
        /// </summary>
        private void ApplyCorrectionWithMask(IMagickImage image, BaseColorCorretionChannel colorCorrection, CorrectionType correctionTpye, IMagickImage? objectMask)
        {
            if (objectMask != null)
                image.SetWriteMask(objectMask);

            switch (correctionTpye)
            {
                case CorrectionType.brightnessContrast:
                    {
                        image.BrightnessContrast(new Percentage(colorCorrection.BrightnessPrecentage), new Percentage(colorCorrection.ContrastPrecentage));

                        break;
                    }

                case CorrectionType.hueSaturation:
                    {
                        // Brightness stays at 100, meaning unchanged. In Modulate a saturation or
                        // hue of 100 leaves colours as they are, and hue 0 or 200 rotates by 180
                        // degrees, matching the 0..300 and 0..200 clamps in
                        // CreateClampedCorrection.
                        image.Modulate(
                            new Percentage(100),
                            new Percentage(colorCorrection.SaturationValue),
                            new Percentage(colorCorrection.HueValue));
                        break;
                    }

                case CorrectionType.All:
                    {
                        image.BrightnessContrast(new Percentage(colorCorrection.BrightnessPrecentage), new Percentage(colorCorrection.ContrastPrecentage));
                        image.Modulate(
                            new Percentage(100),
                            new Percentage(colorCorrection.SaturationValue),
                            new Percentage(colorCorrection.HueValue));
                        break;
                    }
            }

            if (objectMask != null)
                image.RemoveWriteMask();
        }
        /// <summary>
        /// Returns a grayscale mask that is black where a pixel's hue falls in the range widened by
        /// 6 degrees on each side, and white elsewhere. Like the negated object mask, black marks
        /// the pixels a correction may change. Example: a range of 0..30 becomes 354..36, so
        /// hueStart is 0.983 and hueEnd is 0.1; since hueStart &gt; hueEnd, the wrap-around branch
        /// with || is used.
        /// </summary>
        private IMagickImage<byte> CreateHueRangeMask(IMagickImage<byte> hsbImageForAnalysis, int startDegree, int endDegree, IMagickImage<byte> objectMask)
        {
            //расширяем рейндж
            int Expanddegree = 6;
            // Adding 360 keeps the start non-negative before the modulo, so a start of 2 becomes
            // 356 rather than -4.
            startDegree = (startDegree - Expanddegree + 360) % 360;
            endDegree = (endDegree + Expanddegree) % 360;

            // Fx sees channel values in 0..1, so degrees are scaled into that range.
            double hueStart = startDegree / 360.0;
            double hueEnd = endDegree / 360.0;

            string operation;

            // InvariantCulture keeps a dot as the decimal separator, as the Fx expression needs,
            // whatever the machine's locale.
            if (hueStart <= hueEnd)
                operation = $"(u >= {hueStart.ToString(CultureInfo.InvariantCulture)} && u <= {hueEnd.ToString(CultureInfo.InvariantCulture)}) ? 0 : QuantumRange";
            else
                operation = $"(u >= {hueStart.ToString(CultureInfo.InvariantCulture)} || u <= {hueEnd.ToString(CultureInfo.InvariantCulture)}) ? 0 : QuantumRange";

            // Keeps only the hue plane; in the expression, u is that plane's value for the current
            // pixel.
            IMagickImage<byte>? mask = hsbImageForAnalysis.Separate(Channels.Red).First();
            mask.Fx(operation, Channels.Red);

            // Intersects with the object mask. On a white canvas only pixels the object mask lets
            // through receive the hue mask, so outside the object the result stays white and is
            // not corrected.
            if (objectMask != null)
            {
                MagickImage res = new MagickImage(MagickColors.White, mask.Width, mask.Height);

                res.SetWriteMask(objectMask);
                res.Composite(mask, CompositeOperator.Copy);

                res.RemoveWriteMask();

                mask.Dispose();

                mask = res;
            }
            return mask;
        }
        private unsafe IMagickImage<byte> CreateHueRangeMaskUnsafe(IMagickImage<byte> hsbImageForAnalysis, int startDegree, int endDegree, IMagickImage<byte> objectMask)
        {
            int width = (int)hsbImageForAnalysis.Width;
            int height = (int)hsbImageForAnalysis.Height;
            int channels = 3;

            //расширяем рейндж
            int Expanddegree = 6;

            startDegree = (startDegree - Expanddegree + 360) % 360;
            endDegree = (endDegree + Expanddegree) % 360;

            ushort maxValue = Quantum.Max;

            ushort hueStart = (ushort)((startDegree / 360.0) * maxValue);
            ushort hueEnd = (ushort)((endDegree / 360.0) * maxValue);

            MagickImage result = new MagickImage(MagickColors.White, (uint)width, (uint)height);

            using (var hsbPixels = hsbImageForAnalysis.GetPixelsUnsafe())
            {
                using (var maskPixels = result.GetPixelsUnsafe())
                {
                    Parallel.For(0, height, y =>
                    {
                        ushort* hsbRow = (ushort*)hsbPixels.GetAreaPointer(0, y, (uint)width, 1);
                        ushort* maskRow = (ushort*)maskPixels.GetAreaPointer(0, y, (uint)width, 1);

                        for (int x = 0; x < width; x++)
                        {
                            int index = x * channels;

                            ushort hue = hsbRow[index];

                            if (IsWithinHueRange(hue, hueStart, hueEnd))
                            {
                                maskRow[index] = 0;
                                maskRow[index + 1] = 0;
                                maskRow[index + 2] = 0;
                            }
                            else
                            {
                                maskRow[index] = Quantum.Max;
                                maskRow[index + 1] = Quantum.Max;
                                maskRow[index + 2] = Quantum.Max;
                            }
                        }
                    });
                }
            }

            if (objectMask != null)
            {
                MagickImage resultClear = new MagickImage(MagickColors.White, hsbImageForAnalysis.Width, hsbImageForAnalysis.Height);

                resultClear.SetWriteMask(objectMask);
                resultClear.Composite(result, CompositeOperator.Copy);

                resultClear.RemoveWriteMask();

                result.Dispose();

                result = resultClear;
            }

            return result;
        }
        private bool IsWithinHueRange(ushort hue, ushort hueStart, ushort hueEnd)
        {
            if (hueStart <= hueEnd)
                return hue >= hueStart && hue <= hueEnd;
            else
                return hue >= hueStart || hue <= hueEnd;
        }
        /// <summary>
        /// Copies the setting with the same SelectedSaturationRange and clamps brightness and
        /// contrast to -100..100, hue to 0..200 and saturation to 0..300. For example, a saturation
        /// of 450 becomes 300.
        /// </summary>
        private BaseColorCorretionChannel CreateClampedCorrection(BaseColorCorretionChannel correction)
        {
            return new BaseColorCorretionChannel(correction.SelectedSaturationRange)
            {
                BrightnessPrecentage = Math.Clamp(correction.BrightnessPrecentage, -100, 100),
                ContrastPrecentage = Math.Clamp(correction.ContrastPrecentage, -100, 100),
                HueValue = Math.Clamp(correction.HueValue, 0, 200),
                SaturationValue = Math.Clamp(correction.SaturationValue, 0, 300)
            };
        }

        /// <summary>
        /// Loads the object mask, forces it to grayscale and inverts it, so areas that are white in
        /// the file become black in the write mask. Returns null for a null or empty path.
        /// </summary>
        private MagickImage TryGetImageObjectMask(string maskTempPath)
        {
            if (string.IsNullOrEmpty(maskTempPath))
                return null;

            MagickImage mask = null;

            try
            {
                mask = new MagickImage(maskTempPath);

                if (mask.ColorType != ColorType.Grayscale)
                    mask.ColorType = ColorType.Grayscale;
                mask.Negate();
            }
            catch (Exception ex)
            {
                _appLoger.Error(ex, ErrorReasons.TempLoadError);
                // without its mask the correction would change the background too
                mask?.Dispose();
                throw;
            }

            return mask;
        }
        #endregion
    }
}
