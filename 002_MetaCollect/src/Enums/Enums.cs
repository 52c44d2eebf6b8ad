/*
 * Enumerations shared by the image pipeline: error reasons set on images and returned by
 * conversions, image formats, filter types, and the per-filter choices for resizing, background
 * removal, shadows, color correction and watermark placement.
 */
namespace MetaCollect
{
    /// <summary>
    /// ImagesLoader sets WrongFormat, MetaLoadError when the dimensions can't be read, and
    /// HashLoadError when the hash is null; ImageLoadersSavers logs and returns ConvertError when a
    /// conversion fails.
    /// </summary>
    public enum ErrorReasons
    {
        UnknownError,
        WrongFormat,
        ImageCorrupted,
        MetaLoadError,
        HashLoadError,
        ConvertError,
        ResizeLimitError,
        TempLoadError,
        BackupFileNotFounded,
        BgNotFoundError,
        BgCriticalError,
        EnchanceCriticalError,
        EnchanceSplitError,
        EnchanceUpscaleError,
        EnchanceMemoryError,
        WhatermarkCriticalError,
        WhatermarkNotFounded,
        AutoColorCriticalError,
        SharpCriticalError,
        QuantizationCriticalError,
        ReframeCriticalError,
    }

    public enum Formats
    {
        Jpg,
        Jpeg,
        Png,
    }

    public enum FiltersTypes
    {
        baseFilter,
        aiUpscale,
        aiBgRemove,
        reframe,
        colorProcessing,
        sharp,
        watermark,
        qunatization,
    }

    public enum ExecutionMode
    {
        single,
        chain,
    }

    public enum PixelLayout
    {
        ChannelsHW,
    }

    public enum BackNormalizeType
    {
        Standart,
        Clamp,
    }

    public enum BgRemoveModel
    {
        generic,
        human,
        quality,
    }

    public enum CutoutPostProcess
    {
        AsIs,
        Center,
    }

    /// <summary>
    /// CreateConfiguredShadowCanvas draws a blurred ellipse under the object's base for Contact;
    /// for Generic it draws the mask's silhouette, moved and blurred.
    /// </summary>
    public enum ShadowType
    {
        Generic,
        Contact,
    }

    public enum HueSaturationColorRanges
    {
        red,
        orange,
        orangeRed,
        yellow,
        orangeYellow,
        green,
        yellowGreen,
        teal,
        greenTeal,
        lightBlue,
        tealLightBlue,
        blue,
        lightBlueBlue,
        violet,
        blueViolet,
        pink,
        violetPink,
        pinkRed,
    }

    public enum CorrectionChannel
    {
        all,
        red,
        green,
        blue,
    }

    public enum CorrectionType
    {
        All,
        brightnessContrast,
        hueSaturation,
    }

    public enum EnchanceModelTypes
    {
        superFast,
        fast,
        quality,
    }

    /// <summary>
    /// ImageSizeLimitTools maps these to ImageMagick filters: Bilinear to Triangle, Bicubic to
    /// Cubic, BicubicSharper to Catrom, Lanczos3Sharper to LanczosSharp, and Lanczos3 falls to the
    /// default, Lanczos.
    /// </summary>
    public enum ResizeInterpolation
    {
        Bilinear,
        Bicubic,
        BicubicSharper,
        Lanczos3,
        Lanczos3Sharper,
    }

    public enum LimitResizeMode
    {
        AutoMax,
        AutoMin,
        Width,
        Height,
    }

    public enum ExludeSizeComparsionType
    {
        Equal,
        Less,
        Greater,
        LessOrEqual,
        GreaterOrEqual,
    }

    public enum WatermarkPosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Center,
    }
}
