using ImageMagick;
using SkiaSharp;
using System.Security.Cryptography;

namespace MetaCollect;

/// <summary>
/// Loads images and hashes, and writes the first (PNG24) and the final (JPEG/PNG) images of the filter chain.
/// </summary>
public class ImageLoadersSavers
{
    private readonly IAppLogger _appLogger;

    public ImageLoadersSavers(IAppLogger appLogger)
    {
        _appLogger = appLogger;
    }

    /// <summary>
    /// Returns null for an empty path, a missing file or a logged decode exception. Decode itself
    /// also returns null for data it cannot read.
    /// </summary>
    public SKBitmap? GetImage(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;
        try
        {
            return SKBitmap.Decode(path);
        }
        catch (Exception ex)
        {
            _appLogger.Error(ex, "Не вдалося завантажити зображення " + path);
            return null;
        }
    }

    /// <summary>
    /// Hash of the file content.
    /// </summary>
    /// <returns>Hex string, or null when the file can't be read.</returns>
    public async Task<string?> GetImageHashAsync(string path)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            // The hex string is uppercase.
            return Convert.ToHexString(await SHA256.HashDataAsync(stream));
        }
        catch (Exception ex)
        {
            _appLogger.Error(ex, "Не вдалося обчислити хеш файлу " + path);
            return null;
        }
    }

    /// <summary>
    /// Converts the original image into the 24-bit PNG the filter chain starts from, transparency flattened onto the fill color.
    /// </summary>
    public Task<ErrorReasons?> ConvertImageToPNG24(string originalPath, string pngPath, RGBColor fillColor)
    {
        // Runs on the thread pool. Null means success.
        return Task.Run<ErrorReasons?>(() =>
        {
            try
            {
                using var image = new MagickImage(originalPath);
                // The background must be set before the alpha removal, because removal flattens
                // onto it.
                image.BackgroundColor = new MagickColor(fillColor.Red, fillColor.Green, fillColor.Blue);
                image.Alpha(AlphaOption.Remove);
                image.Write(pngPath, MagickFormat.Png24);
                return null;
            }
            catch (Exception ex)
            {
                _appLogger.Error(ex, ErrorReasons.ConvertError);
                return ErrorReasons.ConvertError;
            }
        });
    }

    /// <summary>
    /// Writes the chain result to the photo's path in the original's format: JPEG compressed to the set quality when it
    /// would exceed the threshold (progressive when set), PNG palette-quantized when set.
    /// </summary>
    public Task<ErrorReasons?> ConvertImageToFinalOutputImage(string originalPath, string chainResultPath, string finalPath,
        int jpegQuality, int compressionThresholdKb, bool progressiveJpeg, bool pngQuant)
    {
        return Task.Run<ErrorReasons?>(() =>
        {
            try
            {
                // The original's format only picks the encoder. Anything that is not PNG is
                // written as JPEG.
                MagickFormat originalFormat = new MagickImageInfo(originalPath).Format;
                using var image = new MagickImage(chainResultPath);

                if (originalFormat == MagickFormat.Png)
                {
                    if (pngQuant)
                    {
                        // Reduces to 256 colors without dithering so the image fits an 8-bit
                        // palette PNG.
                        image.Quantize(new ImageMagick.QuantizeSettings { Colors = 256, DitherMethod = DitherMethod.No });
                        image.Write(finalPath, MagickFormat.Png8);
                    }
                    else
                    {
                        image.Write(finalPath, MagickFormat.Png);
                    }
                    return null;
                }

                image.Format = MagickFormat.Jpeg;
                // Encodes at 100 first and re-encodes at jpegQuality only when the result is over
                // the threshold. Example: a threshold of 500 means 512000 bytes, and the long
                // literal keeps large thresholds from overflowing int.
                image.Quality = 100;
                if (progressiveJpeg)
                    image.Settings.Interlace = Interlace.Jpeg;
                byte[] data = image.ToByteArray();
                if (data.Length > compressionThresholdKb * 1024L)
                {
                    image.Quality = (uint)Math.Clamp(jpegQuality, 1, 100);
                    data = image.ToByteArray();
                }
                File.WriteAllBytes(finalPath, data);
                return null;
            }
            catch (Exception ex)
            {
                _appLogger.Error(ex, ErrorReasons.ConvertError);
                return ErrorReasons.ConvertError;
            }
        });
    }
}
