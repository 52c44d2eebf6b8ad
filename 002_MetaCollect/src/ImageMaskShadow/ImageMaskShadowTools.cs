using SkiaSharp;
using System.Drawing;

namespace MetaCollect;

/// <summary>
/// Canvases, mask cut-outs and shadows for the background removal.
/// Masks are grayscale images: white is the object, black is the background.
/// </summary>
public class ImageMaskShadowTools
{
    /// <summary>
    /// Only the red channel is compared, so masks are read as grayscale. A value of 128 or more
    /// counts as object.
    /// </summary>
    private const byte _maskThreshold = 128;

    public SKBitmap CreateColorCanvas(SKSizeI size, SKColor color)
    {
        var canvasBitmap = new SKBitmap(size.Width, size.Height);
        using var canvas = new SKCanvas(canvasBitmap);
        canvas.Clear(color);
        return canvasBitmap;
    }

    /// <summary>
    /// Keeps the image where the mask is white and the substrate elsewhere, mixed by the mask's gray level.
    /// </summary>
    public SKBitmap CutAndMixByMask(SKBitmap image, SKBitmap mask, SKBitmap substrate)
    {
        // Copies substrate so the input is left unchanged. The mask is stretched to the image's
        // rectangle.
        var result = substrate.Copy();
        var imageRect = new SKRect(0, 0, image.Width, image.Height);
        using var canvas = new SKCanvas(result);
        // The layer keeps DstIn acting on the drawn image only. Restore then blends the masked
        // image over the substrate.
        canvas.SaveLayer(imageRect, null);
        canvas.DrawBitmap(image, imageRect);
        // Luma turns mask brightness into alpha, so gray edges blend partially.
        using var maskPaint = new SKPaint { ColorFilter = SKColorFilter.CreateLumaColor(), BlendMode = SKBlendMode.DstIn };
        canvas.DrawBitmap(mask, imageRect, maskPaint);
        canvas.Restore();
        return result;
    }

    /// <summary>
    /// Finds the bounding box of the mask's object and the average color of the image under it.
    /// </summary>
    /// <returns>The object's box (the whole image when the mask is empty) and its average color.</returns>
    public (Rectangle rect, SKColor color) GetAvColorAndMaskBoundingBox(SKBitmap mask, SKBitmap image)
    {
        // These sentinels are only overwritten by object pixels. count tells whether any were
        // found.
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        long red = 0, green = 0, blue = 0, count = 0;
        for (int y = 0; y < mask.Height; y++)
        {
            for (int x = 0; x < mask.Width; x++)
            {
                if (mask.GetPixel(x, y).Red < _maskThreshold)
                    continue;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
                // Coordinates are clamped for the case where image is smaller than mask.
                SKColor pixel = image.GetPixel(Math.Min(x, image.Width - 1), Math.Min(y, image.Height - 1));
                red += pixel.Red;
                green += pixel.Green;
                blue += pixel.Blue;
                count++;
            }
        }
        if (count == 0)
            return (new Rectangle(0, 0, mask.Width, mask.Height), SKColors.Black);
        var rect = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
        // Each channel's average is truncated.
        return (rect, new SKColor((byte)(red / count), (byte)(green / count), (byte)(blue / count)));
    }

    /// <summary>
    /// Creates a fill color canvas with the object's shadow drawn on it.
    /// </summary>
    public SKBitmap CreateConfiguredShadowCanvas(ShadowType shadowType, DropShadowSettings shadowSettings, ShdaowColorSettings colorSettings,
        SKBitmap mask, SKBitmap image, SKColor fillColor)
    {
        var (objectRect, objectColor) = GetAvColorAndMaskBoundingBox(mask, image);
        SKColor shadowColor = colorSettings.UseObjectShadow
            ? objectColor
            : new SKColor(colorSettings.ShadowColor.Red, colorSettings.ShadowColor.Green, colorSettings.ShadowColor.Blue);
        // Opacity is a clamped percent: 50 gives alpha 127.
        byte alpha = (byte)(Math.Clamp(shadowSettings.Opacity, 0, 100) * 255 / 100);
        // Blur is relative to the larger side: 2% of 1000 px is 20.
        float blur = Math.Max(image.Width, image.Height) * Math.Max(0, shadowSettings.BlurRadiusPercent) / 100f;

        SKBitmap shadowCanvas = CreateColorCanvas(new SKSizeI(image.Width, image.Height), fillColor);
        using var canvas = new SKCanvas(shadowCanvas);
        using var paint = new SKPaint { IsAntialias = true };

        if (shadowType == ShadowType.Contact)
        {
            paint.Color = shadowColor.WithAlpha(alpha);
            // soft ellipse under the object's base
            float height = Math.Max(2, objectRect.Height / 10f);
            // The ellipse is 10% of the object height, at least 2 px, centred on the bottom edge.
            // Without a configured blur, its sigma is half that height, at least 1.
            paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(1, blur > 0 ? blur : height / 2));
            canvas.DrawOval(new SKRect(objectRect.Left, objectRect.Bottom - height / 2, objectRect.Right, objectRect.Bottom + height / 2), paint);
            return shadowCanvas;
        }

        // drop shadow: the object's silhouette in the shadow color, moved and blurred
        paint.ColorFilter = SKColorFilter.CreateCompose(
            SKColorFilter.CreateBlendMode(shadowColor.WithAlpha(alpha), SKBlendMode.SrcIn),
            SKColorFilter.CreateLumaColor());
        if (blur > 0)
            paint.ImageFilter = SKImageFilter.CreateBlur(blur / 2, blur / 2);
        float translateX = image.Width * shadowSettings.TranslateXPercent / 100f;
        float translateY = image.Height * shadowSettings.TranslateYPercent / 100f;
        // The mask is stretched to the image size and offset by the percentages. Whatever lands
        // outside the canvas is clipped.
        canvas.DrawBitmap(mask, new SKRect(translateX, translateY, translateX + image.Width, translateY + image.Height), paint);
        return shadowCanvas;
    }
}
