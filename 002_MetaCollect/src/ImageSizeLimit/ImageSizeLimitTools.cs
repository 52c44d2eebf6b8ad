using ImageMagick;
using SkiaSharp;

namespace MetaCollect;

/// <summary>
/// Shrinks image files in place to the size limit.
/// </summary>
public class ImageSizeLimitTools
{
    private readonly IAppLogger _appLogger;
    private readonly ImageHelper _imageHelper;

    public ImageSizeLimitTools(IAppLogger appLogger, ImageHelper imageHelper)
    {
        _appLogger = appLogger;
        _imageHelper = imageHelper;
    }

    /// <summary>
    /// Shrinks the image file when it exceeds the limit for the resize mode.
    /// </summary>
    /// <returns>True when the file fits the limit or was shrunk, false when it can't be read or written.</returns>
    public bool LimitImageSize(string path, int widthLimit, int heightLimit, ResizeInterpolation interpolation, LimitResizeMode resizeMode)
    {
        // A missing file returns false without writing to the log.
        if (!File.Exists(path))
            return false;
        try
        {
            using var image = new MagickImage(path);
            var sourceSize = new SKSizeI((int)image.Width, (int)image.Height);
            SKSizeI newSize = _imageHelper.ImageCompositing.GetDesiredSize(sourceSize, new SKSizeI(widthLimit, heightLimit), resizeMode);
            // The file is rewritten only when the target is smaller in at least one dimension;
            // otherwise it is left untouched and counts as fitting.
            if (newSize.Width >= sourceSize.Width && newSize.Height >= sourceSize.Height)
                return true;

            image.FilterType = GetFilterType(interpolation);
            // GetDesiredSize has already chosen both sides, so aspect fitting is turned off and
            // the exact size is applied.
            image.Resize(new MagickGeometry((uint)newSize.Width, (uint)newSize.Height) { IgnoreAspectRatio = true });
            // A PNG stays 8 bits a channel (the chain's pixel reads expect no grey PNG), a JPEG stays a JPEG.
            image.Write(path, image.Format != MagickFormat.Png ? image.Format : image.HasAlpha ? MagickFormat.Png32 : MagickFormat.Png24);
            return true;
        }
        catch (Exception ex)
        {
            _appLogger.Error(ex, "Не вдалося обмежити розмір зображення " + path);
            return false;
        }
    }

    /// <summary>
    /// Any value not listed falls back to plain Lanczos.
    /// </summary>
    private static FilterType GetFilterType(ResizeInterpolation interpolation)
    {
        return interpolation switch
        {
            ResizeInterpolation.Bilinear => FilterType.Triangle,
            ResizeInterpolation.Bicubic => FilterType.Cubic,
            ResizeInterpolation.BicubicSharper => FilterType.Catrom,
            ResizeInterpolation.Lanczos3Sharper => FilterType.LanczosSharp,
            _ => FilterType.Lanczos,
        };
    }
}
