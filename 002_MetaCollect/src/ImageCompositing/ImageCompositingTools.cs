/*
 * Lays images out on new canvases and runs large images through a model tile by tile.
 * SplitImageToBatches, ProcessBatchedImage and CombineImageBatches form one pipeline that shares a
 * BatchedImage. The first pads the image to whole tiles and records each tile's real area. The
 * second runs every tile through the supplied processor and saves it to a file named by row and
 * column. The third reloads those files in the same row-major order, places them at scaled offsets
 * and trims the padding. The size helpers compute fit, cover and aspect-ratio sizes and percentage
 * paddings used around PlaceInNewCenter.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace MetaCollect;

public class ImageCompositingTools
{
    private readonly ImageLoadersSavers _imageLoadersSavers;

    public ImageCompositingTools(ImageLoadersSavers imageLoadersSavers)
    {
        _imageLoadersSavers = imageLoadersSavers;
    }

    /// <summary>
    /// Draws the boundingBox area of image centred on a newSize canvas filled with fillColor, so a
    /// 100×50 box on a 200×100 canvas starts at (50, 25). A box larger than the canvas gets
    /// negative start offsets and is clipped. The caller owns the returned bitmap.
    /// </summary>
    public SKBitmap PlaceInNewCenter(SKBitmap image, Rectangle boundingBox, Size newSize, SKColor fillColor)
    {
        var output = new SKBitmap(newSize.Width, newSize.Height);

        int startX = (newSize.Width - boundingBox.Width) / 2;
        int startY = (newSize.Height - boundingBox.Height) / 2;

        using var canvas = new SKCanvas(output);
        canvas.Clear(fillColor);

        SKRect sourceRect = new SKRect(boundingBox.Left, boundingBox.Top, boundingBox.Right, boundingBox.Bottom);
        SKRect destRect = new SKRect(startX, startY, startX + boundingBox.Width, startY + boundingBox.Height);

        canvas.DrawBitmap(image, sourceRect, destRect);
        return output;
    }

    /// <summary>
    /// Width and Height scale by that side alone. AutoMin takes the larger scale so the result
    /// covers desiredSize, while any other mode takes the smaller so it fits inside. For 400×200
    /// into 100×100, fitting gives 0.25 and 100×50, and covering gives 0.5 and 200×100; fractions
    /// are truncated.
    /// </summary>
    public SKSizeI GetDesiredSize(SKSizeI sourceSize, SKSizeI desiredSize, LimitResizeMode resizeMode)
    {
        float scale;
        switch(resizeMode)
        {
            case LimitResizeMode.Width:
                scale = (float)desiredSize.Width / sourceSize.Width;
                break;
            case LimitResizeMode.Height:
                scale = (float)desiredSize.Height / sourceSize.Height;
                break;
            case LimitResizeMode.AutoMin:
                var widthScale = (float)desiredSize.Width / sourceSize.Width;
                var heightScale = (float)desiredSize.Height / sourceSize.Height;
                scale = Math.Max(widthScale, heightScale);
                break;
            default:
                var widthScaleDefault = (float)desiredSize.Width / sourceSize.Width;
                var heightScaleDefault = (float)desiredSize.Height / sourceSize.Height;
                scale = Math.Min(widthScaleDefault, heightScaleDefault);
                break;
        }

        int newWidth = (int)(sourceSize.Width * scale);
        int newHeight = (int)(sourceSize.Height * scale);

        return new SKSizeI(newWidth, newHeight);
    }

    /// <summary>
    /// Always covers desiredSize, like AutoMin: 200×100 toward 400×400 takes the larger scale 4 and
    /// gives 800×400.
    /// </summary>
    public SKSizeI GetDesiredSizeMax(SKSizeI sourceSize, SKSizeI desiredSize)
    {
        var widthScale = (float)desiredSize.Width / sourceSize.Width;
        var heightScale = (float)desiredSize.Height / sourceSize.Height;

        var resultScale = Math.Max(widthScale, heightScale);
        int newWidth = (int)(sourceSize.Width * resultScale);
        int newHeight = (int)(sourceSize.Height * resultScale);

        return new SKSizeI(newWidth, newHeight);
    }

    /// <summary>
    /// Enlarges one side of sourceSize to reach the aspect ratio of desiredSizeRatio without
    /// shrinking the other. For example, 400×200 with a 1:1 target becomes 400×400, and 200×400
    /// also becomes 400×400. Only the ratio of desiredSizeRatio matters, not its size.
    /// </summary>
    public Size GetAdjustedSize(Size sourceSize, Size desiredSizeRatio)
    {
        double srcRatio = GetAspectRatio(sourceSize);
        double dstRatio = GetAspectRatio(desiredSizeRatio);

        Size newSize = new Size(sourceSize.Width, sourceSize.Height);

        if (srcRatio > dstRatio)
        {
            int newHeight = (int)(newSize.Width / dstRatio);

            if (newHeight < newSize.Height)
                newSize = new Size((int)(newSize.Height * dstRatio), newSize.Height);
            else
                newSize = new Size(newSize.Width, newHeight);
        }
        else
        {
            int newWidth = (int)(newSize.Height * dstRatio);

            if (newWidth < newSize.Width)
                newSize = new Size(newSize.Width, (int)(newSize.Width / dstRatio));
            else
                newSize = new Size(newWidth, newSize.Height);
        }

        return newSize;
    }

    /// <summary>
    /// Returns the box size plus the whole horizontal and vertical padding, each added once, so a
    /// 250×100 box with 10% horizontal and 20% vertical becomes 275×120.
    /// </summary>
    public Size AddPadingsToImage(Rectangle boundingBox, SidePercentPadding paddings)
    {
        var imageSize = new Size(boundingBox.Width, boundingBox.Height);
        var (paddingX, paddingY) = GetPaddings(boundingBox.Width, boundingBox.Height, paddings);

        imageSize.Width += paddingX;
        imageSize.Height += paddingY;

        return imageSize;
    }

    public (int x, int y) GetPaddings(int width, int height, SidePercentPadding paddings)
    {
        if (!paddings.IsPaddingUsed)
            return (0, 0);

        // Percentages are clamped to 0..100 and the integer division truncates, so 255 pixels at
        // 10% gives 25.
        int paddingX = width * GetPaddingPercent(paddings.Horizontal) / 100;
        int paddingY = height * GetPaddingPercent(paddings.Vertical) / 100;

        return (paddingX, paddingY);
    }

    private int GetPaddingPercent(int percent)
    {
        return Math.Max(0, Math.Min(100, percent));
    }

    public double GetAspectRatio(Size image)
    {
        return image.Width / (double)image.Height;
    }

    /// <summary>
    /// Works on a copy so the caller keeps ownership of originalImage; the returned Image is a new
    /// bitmap the caller must dispose. An image with either side at or below minimumBatch is first
    /// enlarged to cover minUpscaleSize.
    /// </summary>
    public BatchedImage SplitImageToBatches(SKBitmap originalImage, int maxBatch, int[] batches, int minimumBatch, SKSizeI minUpscaleSize)
    {
        SKBitmap copiedBitmap = new SKBitmap(originalImage.Width, originalImage.Height, false);
        originalImage.CopyTo(copiedBitmap);

        if (originalImage.Width <= minimumBatch || originalImage.Height <= minimumBatch)
        {
            var newSize = GetDesiredSizeMax(
                new SKSizeI(originalImage.Width, originalImage.Height), minUpscaleSize);
            copiedBitmap.Dispose();
            copiedBitmap = originalImage.Resize(newSize, SKFilterQuality.High);
        }

        // A square image smaller than maxBatch on both sides is processed whole, without tiling.
        if (copiedBitmap.Width == copiedBitmap.Height && copiedBitmap.Width < maxBatch && copiedBitmap.Height < maxBatch)
        {
            // Якщо зображення вже < batch, повертаємо копiю зображення
            return new BatchedImage { Image = copiedBitmap, SelectedBatch = 0, IsCanUpscaleWithoutBatch = true };
        }

        // Підбираємо перший розмір батча, не більший за maxBatch
        var selectedBatch = batches.FirstOrDefault(b => b <= maxBatch && copiedBitmap.Width > b && copiedBitmap.Height > b);
        // The tile size is the first entry of batches, in array order, that is at most maxBatch
        // and strictly smaller than both sides, so the array order sets the preference. When none
        // matches, SelectedBatch stays 0, and the image can be processed whole only if both sides
        // are below maxBatch.
        if (selectedBatch == 0)
        {
            return new BatchedImage
            {
                Image = copiedBitmap,
                SelectedBatch = 0,
                IsCanUpscaleWithoutBatch = copiedBitmap.Width < maxBatch && copiedBitmap.Height < maxBatch,
            };
        }

        // Counts round up so the edge tiles cover the remainder; a 1000×600 image with 512 tiles
        // gives 2×2 tiles and a 1024×1024 canvas.
        int numBatchesX = (int)Math.Ceiling((double)copiedBitmap.Width / selectedBatch);
        int numBatchesY = (int)Math.Ceiling((double)copiedBitmap.Height / selectedBatch);

        var combinedbitmap = new SKBitmap(selectedBatch * numBatchesX, selectedBatch * numBatchesY);
        BatchedImage batchedImage = new BatchedImage { SelectedBatch = selectedBatch };

        using (var canvas = new SKCanvas(combinedbitmap))
        {
            // White fills the part of the padded canvas beyond the image, and edge tiles carry it
            // into the processor.
            canvas.Clear(SKColors.White);
            for (int x = 0; x < numBatchesX; x++)
            {
                for (int y = 0; y < numBatchesY; y++)
                {
                    // Edge tiles keep only the real remainder: in the 1000×600 example the last
                    // column is 488 wide and the last row 88 high. These sizes are what Batches
                    // records for trimming later.
                    int batchWidth = x == numBatchesX - 1 && copiedBitmap.Width % selectedBatch != 0 ? copiedBitmap.Width % selectedBatch : selectedBatch;
                    int batchHeight = y == numBatchesY - 1 && copiedBitmap.Height % selectedBatch != 0 ? copiedBitmap.Height % selectedBatch : selectedBatch;

                    // Виділяємо пiддiл копiюючої картинки розмiром batch
                    SKRectI crop = new SKRectI(x * selectedBatch, y * selectedBatch, x * selectedBatch + batchWidth, y * selectedBatch + batchHeight);
                    SKRect destSKRect = new SKRect(x * selectedBatch, y * selectedBatch, x * selectedBatch + batchWidth, y * selectedBatch + batchHeight);
                    canvas.DrawBitmap(copiedBitmap, crop, destSKRect);
                    batchedImage.Batches.Add((x * selectedBatch, y * selectedBatch, batchWidth, batchHeight));
                }
            }
        }
        copiedBitmap.Dispose();

        batchedImage.Image = combinedbitmap;
        return batchedImage;
    }

    /// <summary>
    /// Requires a BatchedImage from SplitImageToBatches. Every processed bitmap is disposed as soon
    /// as imageFileSaver returns, so the saver must finish with it synchronously. The returned file
    /// list is in row-major order, matching the index CombineImageBatches computes.
    /// </summary>
    public List<string> ProcessBatchedImage(
      Microsoft.ML.OnnxRuntime.InferenceSession session,
      BatchedImage batchedImage,
      string tempFile,
      Func<Microsoft.ML.OnnxRuntime.InferenceSession, SKBitmap, SKBitmap> imageProcessor,
      Action<SKBitmap, string> imageFileSaver)
    {
        if (batchedImage.Image is null)
            throw new ArgumentException("Нема зображення для обробки");

        if (batchedImage.SelectedBatch == 0 && batchedImage.IsCanUpscaleWithoutBatch == false)
            throw new ArgumentException("Неможливо збiльшити зображення");

        var tempFileNames = new List<string>();

        if (batchedImage.SelectedBatch == 0 && batchedImage.IsCanUpscaleWithoutBatch == true)
        {
            // якщо зображення вже < batch, його немає сенсу розрiзати, а треба процесувати одразу
            using (var resized = imageProcessor(session, batchedImage.Image))
            {
                // The single result is saved under the row 0, column 0 name.
                var tempForBatch = GetBatchImageName(tempFile, 0, 0);
                imageFileSaver(resized, tempForBatch);

                tempFileNames.Add(tempForBatch);
                return tempFileNames;
            }
        }

        var numBatchesX = (int)Math.Ceiling((double)batchedImage.Image.Width / batchedImage.SelectedBatch);
        var numBatchesY = (int)Math.Ceiling((double)batchedImage.Image.Height / batchedImage.SelectedBatch);

        for (int y = 0; y < numBatchesY; y++)
        {
            for (int x = 0; x < numBatchesX; x++)
            {
                int sourceX = x * batchedImage.SelectedBatch;
                int sourceY = y * batchedImage.SelectedBatch;

                int sourceXEnd = sourceX + batchedImage.SelectedBatch;
                int sourceYEnd = sourceY + batchedImage.SelectedBatch;


                // Every tile is cut at the full SelectedBatch size, edge tiles included, so the
                // processor always gets the same square input and the white padding is processed
                // too.
                using (var croppedTile = new SKBitmap(batchedImage.SelectedBatch, batchedImage.SelectedBatch))
                {
                    // беремо фрагмент фотографiї і нарiзаємо його на мiникартинки розмiром batch
                    SKRect sourceRect = new SKRect(sourceX, sourceY, sourceXEnd, sourceYEnd);
                    using (var canvasCrop = new SKCanvas(croppedTile))
                    {
                        // копiюємо частину картинки у canvasCrop
                        canvasCrop.DrawBitmap(batchedImage.Image, sourceRect,
                            new SKRect(0, 0, batchedImage.SelectedBatch, batchedImage.SelectedBatch));

                        using (var resized = imageProcessor(session, croppedTile))
                        {
                            // Row comes before column in the name, so the tile at row 1, column 2
                            // of "photo.png" is saved as "1-2-photo.png".
                            var tempForBatch = GetBatchImageName(tempFile, y, x);
                            imageFileSaver(resized, tempForBatch);
                            tempFileNames.Add(tempForBatch);
                        }
                    }
                }
            }
        }

        return tempFileNames;
    }

    /// <summary>
    /// upscaleFactor must equal the processor's scale: each saved tile is drawn at its source
    /// offset times that factor, and tiles only meet edge to edge if they are SelectedBatch ×
    /// upscaleFactor wide. allBatches must be in the order ProcessBatchedImage returned.
    /// </summary>
    public SKBitmap CombineImageBatches(List<string> allBatches, BatchedImage batchedImage, int upscaleFactor = 1)
    {
        if (batchedImage.Image is null)
            throw new ArgumentException("Нема зображення для обробки");

        if (batchedImage.SelectedBatch == 0 && batchedImage.IsCanUpscaleWithoutBatch == false)
            throw new ArgumentException("Нема зображення для обробки");

        if (batchedImage.SelectedBatch == 0 && batchedImage.IsCanUpscaleWithoutBatch == true)
        {
            // якщо зображення вже < batch, його немає сенсу розрiзати, а треба процесувати одразу
            var firstBatch = allBatches[0] ?? throw new ArgumentException("Нема частини зображення для обробки");
            // In the untiled case the first saved file is returned as it is, and the caller owns
            // it.
            var result = _imageLoadersSavers.GetImage(firstBatch) ?? throw new ArgumentException("Нема частини зображення для обробки");
            return result;
        }

        // The canvas matches the padded image, so 1024×1024 with factor 4 gives 4096×4096.
        int widthUpscaled = batchedImage.Image.Width * upscaleFactor;
        int heightUpscaled = batchedImage.Image.Height * upscaleFactor;

        using (SKBitmap resultBitmap = new SKBitmap(widthUpscaled, heightUpscaled))
        {
            var numBatchesX = (int)Math.Ceiling((double)batchedImage.Image.Width / batchedImage.SelectedBatch);
            var numBatchesY = (int)Math.Ceiling((double)batchedImage.Image.Height / batchedImage.SelectedBatch);

            // Об'єднуємо мікро-батчи в одне велике зображення
            for (int y = 0; y < numBatchesY; y++)
            {
                for (int x = 0; x < numBatchesX; x++)
                {
                    int sourceX = x * batchedImage.SelectedBatch;
                    int sourceY = y * batchedImage.SelectedBatch;
                    // Row-major index: in a 2×2 grid the tile at row 1, column 0 is entry 2.
                    int index = y * numBatchesX + x;
                    var currentBatch = allBatches[index] ?? throw new ArgumentException("Нема частини зображення для обробки");

                    using (var batch = _imageLoadersSavers.GetImage(currentBatch))
                    {
                        if (batch is null)
                            throw new ArgumentException("Нема частини зображення для обробки");

                        using (SKCanvas canvas = new SKCanvas(resultBitmap))
                        {
                            canvas.DrawBitmap(batch, sourceX * upscaleFactor, sourceY * upscaleFactor);
                        }
                    }

                }
            }

            // вирiзаємо попередню розмір картинки, щоб не було чорних пiкселiв справа-внизу
            int width = batchedImage.Batches.Max(b => (b.x + b.width) * upscaleFactor);
            int height = batchedImage.Batches.Max(b => (b.y + b.height) * upscaleFactor);

            // The largest recorded tile edge equals the original size, so the 1000×600 example
            // with factor 4 is cut to 4000×2400, dropping the padding. The full-size canvas is
            // disposed on return, and the cropped bitmap belongs to the caller.
            var croppedBitmap = new SKBitmap(width, height);
            using (var canvasCrop = new SKCanvas(croppedBitmap))
            {
                canvasCrop.Clear(SKColors.Transparent);
                SKRectI sourceRect = new SKRectI(0, 0, width, height);
                canvasCrop.DrawBitmap(resultBitmap, sourceRect, new SKRect(0, 0, width, height));
                return croppedBitmap;
            }
        }
    }

    /// <summary>
    /// Always uses .png and the directory of tempFilePath, prefixing the base name with i and j.
    /// </summary>
    public string GetBatchImageName(string tempFilePath, int i, int j)
    {
        var dirPath = Path.GetDirectoryName(tempFilePath);
        var imageName = Path.GetFileNameWithoutExtension(tempFilePath);
        var extension = ".png";

        return Path.Combine(dirPath, $"{i}-{j}-{imageName}{extension}");
    }
}
