/*
 * Converts between SkiaSharp bitmaps and the float arrays and tensors used by ONNX Runtime models.
 * The Normalize methods resize where asked and hand the bitmap to NormalizePixels. NormalizePixels
 * scales channels to 0..1, optionally divides by the brightest channel value, optionally applies
 * mean/std, and lays the data out as three planes. The two Create methods go the other way,
 * reading a model's dense float output of shape [1, C, h, w] back into a bitmap: either a
 * one-channel grey mask resized to the source size, or a three-channel colour image.
 */
using System;
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace MetaCollect;

public class ImageAITools
{
    /// <summary>
    /// Max normalisation runs before mean/std here, so mean and std apply to values already divided
    /// by the brightest channel; the resized copy is disposed on return.
    /// </summary>
    public float[] NormalizeForU2Net(SKBitmap bitmap, SKSizeI targetSize, float[] mean, float[] std)
    {
        using var resizedBitmap = bitmap.Resize(targetSize, SKFilterQuality.High);

        var data = NormalizePixels(resizedBitmap, PixelLayout.ChannelsHW, true, mean, std);
        return data.normalizeData;
    }

    public float[] NormalizeForU2Net(string imagePath, SKSizeI targetSize, float[] mean, float[] std)
    {
        using var bitmap = SKBitmap.Decode(imagePath);
        return NormalizeForU2Net(bitmap, targetSize, mean, std);
    }

    /// <summary>
    /// There is no resize and no extra scaling: the bitmap's own size sets the array length to 3 ×
    /// width × height values in 0..1.
    /// </summary>
    public float[] NormalizeForESRGAN(SKBitmap bitmap)
    {
        var data = NormalizePixels(bitmap, PixelLayout.ChannelsHW, false, null, null);
        return data.normalizeData;
    }

    /// <summary>
    /// Resizes to targetSize and scales to 0..1 in planar order, with no max or mean/std step.
    /// </summary>
    public float[] NormalizeForDeepLPF(SKBitmap bitmap, SKSizeI targetSize)
    {
        using var resizedBitmap = bitmap.Resize(targetSize, SKFilterQuality.High);
        var data = NormalizePixels(resizedBitmap, PixelLayout.ChannelsHW, normalizeByMax: false);
        return data.normalizeData;
    }

    /// <summary>
    /// Treats the bitmap's pixel memory as a run of 32-bit SKColor values indexed as row × width +
    /// column, so the bitmap must hold four bytes per pixel with no row padding. The returned
    /// maxBgra is the brightest channel in 0..1 when normalizeByMax is set, and 0 otherwise.
    /// </summary>
    public unsafe (float[] normalizeData, float maxBgra) NormalizePixels(
        SKBitmap bitmap, PixelLayout layout, bool normalizeByMax = false, float[] mean = null, float[] std = null)
    {
        float maxBgra = 0;
        int width = bitmap.Width;
        int height = bitmap.Height;
        int totalPixels = width * height;

        const float pixelMax = 1.0f / 255.0f;

        float[] normalizedData = new float[totalPixels * 3];

        IntPtr pixelsPointer = bitmap.GetPixels();
        SKColor* pixels = (SKColor*)pixelsPointer.ToPointer();

        fixed (float* p = normalizedData)
        {
            for (int i = 0; i < totalPixels; i++)
            {
                SKColor pixel = pixels[i];
                // Each channel is scaled into 0..1, so a pixel (255, 128, 0) becomes (1.0, about
                // 0.502, 0.0).
                float r = pixel.Red * pixelMax;
                float g = pixel.Green * pixelMax;
                float b = pixel.Blue * pixelMax;

                int index = i * 3;
                p[index] = r;
                p[index + 1] = g;
                p[index + 2] = b;

                if (normalizeByMax)
                {
                    if (r > maxBgra)
                        maxBgra = r;
                    if (g > maxBgra)
                        maxBgra = g;
                    if (b > maxBgra)
                        maxBgra = b;
                }
            }

            // нормуємо по максимуму? (зовсім чорне зображення ділити нема на що)
            if (normalizeByMax && maxBgra > 0)
            {
                // If the brightest channel is 0.5, every value doubles, so that channel becomes
                // 1.0.
                for (int i = 0; i < totalPixels * 3; i++)
                {
                    p[i] /= maxBgra;
                }
            }

            // переводимо у mean/std нормалізацію?
            if (mean != null && std != null)
            {
                // mean and std need at least three entries, one per channel. With mean 0.5 and std
                // 0.5, a value of 1.0 maps to 1.0 and 0.0 maps to -1.0.
                for (int i = 0; i < totalPixels; i++)
                {
                    int index = i * 3;
                    p[index] = (p[index] - mean[0]) / std[0];
                    p[index + 1] = (p[index + 1] - mean[1]) / std[1];
                    p[index + 2] = (p[index + 2] - mean[2]) / std[2];
                }
            }

            // Переставляємо або повертаємо просто нормалізований масив
            if (layout == PixelLayout.ChannelsHW)
            {
                // Turns interleaved RGB into planar order: for two pixels, [r0, g0, b0, r1, g1,
                // b1] becomes [r0, r1, g0, g1, b0, b1], the C×H×W layout the tensors use.
                // Replacing normalizedData inside the fixed block works because p keeps pointing
                // at the pinned original array.
                float[] floatArray = new float[normalizedData.Length];
                var plane = totalPixels;
                for (int i = 0; i < totalPixels; i++)
                {
                    int index = i * 3;
                    floatArray[i] = p[index];
                    floatArray[i + plane] = p[index + 1];
                    floatArray[i + 2 * plane] = p[index + 2];
                }
                normalizedData = floatArray;
            }
        }

        return (normalizedData, maxBgra);
    }

    /// <summary>
    /// Reads the first height × width floats of a [1, 1, h, w] tensor into an opaque grey bitmap
    /// and resizes it to originSize. The intermediate bitmap is disposed, and the returned one
    /// belongs to the caller.
    /// </summary>
    public unsafe SKBitmap CreateBinaryMaskFromTensor(DisposableNamedOnnxValue result, SKSizeI originSize, BackNormalizeType normalizeType)
    {
        var outputTensor = result.AsTensor<float>();

        // Перевіряємо, чи все відповідає вихідним даним
        if (outputTensor.Dimensions[1] != 1)
            throw new ArgumentException("Очікувався тензор з одним каналом");
        if (outputTensor.Dimensions.Length != 4)
            throw new ArgumentException("Некоректний розмір вихідного тензора. Очікуваний результат [1, 1, h, w]");

        if (result.Value is not DenseTensor<float> denseTensor)
            throw new ArgumentException("Очікувався тензор типу DenseTensor<float>");

        int height = outputTensor.Dimensions[2];
        int width = outputTensor.Dimensions[3];

        using SKBitmap image = new(new SKImageInfo(width, height, SKColorType.Rgba8888));

        var buffer = denseTensor.Buffer;
        var bufferSpan = buffer.Span;
        var pointer = image.GetPixels();
        int total = height * width;

        fixed (float* ptr = &bufferSpan[0])
        {
            var imagePtr = (SKColor*)pointer.ToPointer();
            for (int pixelIndex = 0; pixelIndex < total; pixelIndex++)
            {
                float val = ptr[pixelIndex];
                byte maskValue;
                // Clamp limits val × 255 to 0..255 before the byte cast, while Standart and any
                // other type cast directly, which suits values already in 0..1. For example 0.5
                // gives 127 because the cast truncates 127.5.
                switch (normalizeType)
                {
                    case BackNormalizeType.Standart:
                        maskValue = (byte)(val * 255);
                        break;
                    case BackNormalizeType.Clamp:
                        maskValue = (byte)Math.Max(0, Math.Min(255, val * 255));
                        break;
                    default:
                        maskValue = (byte)(val * 255);
                        break;
                }
                imagePtr[pixelIndex] = new SKColor(maskValue, maskValue, maskValue, 255); // якщо маса білий, то внітрення частина, вона лишається. 
            }
        }

        var backImage = image.Resize(originSize, SKFilterQuality.High);
        return backImage;
    }

    /// <summary>
    /// Reads the red, green and blue planes of a [1, 3, h, w] tensor, which start at offsets 0, h ×
    /// w and 2 × h × w, into an opaque bitmap owned by the caller.
    /// </summary>
    public unsafe SKBitmap CreateBitmapFromTensor(DisposableNamedOnnxValue result)
    {
        var outputTensor = result.AsTensor<float>();

        if (outputTensor.Dimensions.Length != 4)
            throw new ArgumentException("Некоректний розмір вихідного тензора. Очікуваний результат [1, 3, h, w]");
        if (outputTensor.Dimensions[1] != 3)
            throw new ArgumentException("Очікувався тензор з каналами зображення [R,G,B]");

        if (result.Value is not DenseTensor<float> denseTensor)
            throw new ArgumentException("Очікувався тензор типу DenseTensor<float>");

        int height = outputTensor.Dimensions[2];
        int width = outputTensor.Dimensions[3];

        SKBitmap image = new SKBitmap(width, height, false);

        var buffer = denseTensor.Buffer;
        var bufferSpan = buffer.Span;
        var pointer = image.GetPixels();
        int total = height * width;

        int redOffset = 0;
        int greenOffset = total;
        int blueOffset = 2 * total;

        fixed (float* ptr = &bufferSpan[0])
        {
            var imagePtr = (SKColor*)pointer.ToPointer();
            for (int pixelIndex = 0; pixelIndex < total; pixelIndex++)
            {
                float r = ptr[redOffset + pixelIndex] * 255;
                float g = ptr[greenOffset + pixelIndex] * 255;
                float b = ptr[blueOffset + pixelIndex] * 255;

                // Values are clamped, then truncated: 1.2 becomes 255, -0.1 becomes 0 and 0.5
                // becomes 127.
                byte rByte = (byte)(r < 0 ? 0 : r > 255 ? 255 : r);
                byte gByte = (byte)(g < 0 ? 0 : g > 255 ? 255 : g);
                byte bByte = (byte)(b < 0 ? 0 : b > 255 ? 255 : b);

                imagePtr[pixelIndex] = new SKColor(rByte, gByte, bByte);
            }
        }

        return image;
    }
}
