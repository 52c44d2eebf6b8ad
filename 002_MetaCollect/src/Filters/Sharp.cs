/*
 * Sharpens an image with an unsharp mask whose strength comes from the settings, clamped to 0..1,
 * and writes it to the save path. The mask path is not used. Failures are logged and returned as
 * SharpCriticalError.
 */
using ImageMagick;

namespace MetaCollect
{
    public class Sharp : BaseFilter
    {
        private readonly FilterSettings _filterSettings;
        private readonly IAppLogger _appLoger;

        public Sharp(FileOperations fileOperations, FilterSettings filterSettings, ImageHelper imageHelper, IAppLogger appLogger) : base(FiltersTypes.sharp, fileOperations, filterSettings, imageHelper, appLogger)
        {
            _filterSettings = filterSettings;
            _appLoger = appLogger;
        }

        #region work

        public override Task<FilterResult> BaseProcess(ImageMeta image, string imageForProcessing, string imageForSaving, string maskTempPath)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var processingImage = new MagickImage(imageForProcessing))
                    {
                        // For example, a SharpLevel of 1.5 becomes 1 and -0.2 becomes 0.
                        double realSharpLevel = Math.Max(0, Math.Min(1, _filterSettings.Sharp.SharpLevel));

                        // Uses radius 3, sigma 2, the clamped level as amount and threshold 0, so
                        // edge contrast is boosted however small the difference.
                        processingImage.UnsharpMask(3, 2, realSharpLevel, 0);

                        processingImage.Write(imageForSaving);

                        return new FilterResult();
                    }
                }
                catch (Exception ex)
                {
                    _appLoger.Error(ex, image, ErrorReasons.SharpCriticalError);
                    return new FilterResult { ErrorReason = ErrorReasons.SharpCriticalError };
                }
            });
        }
        #endregion

    }
}
