/*
 * Tests that drive the processor through `Library`: each test draws images, loads and syncs them
 * so the originals are copied to the backup folder, and switches on one filter in
 * `FilterSettings`. It then processes the photos and compares the result in the images folder with
 * the backup copy, by pixels, file bytes or stored metadata. The tests cover reframing, colour
 * correction, sharpening, watermarks, quantization, size limits and final compression, as well as
 * excludes, reuse of intermediate temp files, shared results for identical images, cancelling, and
 * the size-exclude comparisons.
 */
using ImageMagick;
using SkiaSharp;

namespace MetaCollect.Tests;

public class ProcessorTests
{
    private static readonly SKColor _object = new(40, 40, 160);

    /// <summary>
    /// Images are drawn before the load, so they are in the store's state and backed up before any
    /// filter runs.
    /// </summary>
    private static async Task<Library> LibraryWithPhotosAsync(Action<Library> drawPhotos)
    {
        var library = new Library();
        drawPhotos(library);
        await library.LoadAndSyncAsync();
        return library;
    }

    /// <summary>
    /// Every photo is marked first, so a second run after a settings change takes the already
    /// processed photos again.
    /// </summary>
    private static async Task ReprocessAllAsync(Library library)
    {
        library.Store.MarkAllToReprocess();
        await library.Processor.ProcessImagesAsync();
    }

    /// <summary>
    /// Mean of one channel over every pixel, in 0..255.
    /// </summary>
    private static double Mean(SKBitmap bitmap, Func<SKColor, byte> channel)
    {
        double sum = 0;
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
                sum += channel(bitmap.GetPixel(x, y));
        return sum / (bitmap.Width * bitmap.Height);
    }

    [Fact]
    public async Task ReframeFindsTheObjectAndFramesItToTheRatioWithPaddings()
    {
        // A 300x150 white image with a 60x60 object at x 200..260, y 40..100, well off the centre.
        using var library = await LibraryWithPhotosAsync(l => Draw.Object(l.ImagePath("a.png"), 300, 150, SKColors.White, _object, new SKRectI(200, 40, 260, 100)));
        library.FilterSettings.Reframe.Enabled = true;
        library.FilterSettings.Reframe.FindObject = true;
        // 100% horizontal padding is meant to leave white margins beside the found object in the
        // framed result.
        library.FilterSettings.Reframe.SidePercentPadding.Horizontal = 100;

        await library.Processor.ProcessImagesAsync();

        Assert.True(library.Photo("a.png").IsProcessed);
        using var result = Draw.Load(library.ImagePath("a.png"));
        Assert.Equal(result.Width, result.Height);
        // The square result is between 110 and 140 pixels wide, larger than the 60-pixel object
        // but much smaller than the 300-pixel source.
        Assert.InRange(result.Width, 110, 140);
        Assert.Equal(_object, result.GetPixel(result.Width / 2, result.Height / 2));
        Assert.Equal(SKColors.White, result.GetPixel(2, result.Height / 2));
        // The store's metadata still reports the source width of 300 after reframing.
        Assert.Equal(300, library.Photo("a.png").Meta.Width);
    }

    [Fact]
    public async Task ColorCorrectionChangesTheWholeImageOrOneChannelOrOneHueRange()
    {
        using var library = await LibraryWithPhotosAsync(l => Draw.Photo(l.ImagePath("a.png")));
        // PNG quantization is off so the output pixels are not cut down to a palette before the
        // channel means are compared.
        library.FilterSettings.UsePNGQuant = false;
        library.FilterSettings.ColorCorrection.Enabled = true;
        var correction = library.FilterSettings.ColorCorrection;
        // The backup copy holds the unprocessed image, so it serves as the baseline for every step
        // below.
        using var original = Draw.Load(library.BackupPath("a.png"));

        correction.ColorCorrectionMainChannel.BrightnessPrecentage = 30;
        await library.Processor.ProcessImagesAsync();
        using (var brighter = Draw.Load(library.ImagePath("a.png")))
            Assert.True(Mean(brighter, c => c.Green) > Mean(original, c => c.Green) + 10);

        // The correction is reset between steps, so each check measures only the one setting
        // changed after it.
        correction.SetToDefaults();
        correction.ColorCorrectionRedChannel.BrightnessPrecentage = -50;
        await ReprocessAllAsync(library);
        using (var lessRed = Draw.Load(library.ImagePath("a.png")))
        {
            Assert.True(Mean(lessRed, c => c.Red) < Mean(original, c => c.Red) - 10);
            // The red cut must leave green within ±2, showing that only the red channel was
            // changed.
            Assert.InRange(Mean(lessRed, c => c.Green) - Mean(original, c => c.Green), -2, 2);
        }

        // blue hues lose their saturation, the rest keeps it
        correction.SetToDefaults();
        correction.ColorCorrectionBlueChannel.SaturationValue = 0;
        // Redrawing the backup copy changes the input that reprocessing reads: the left half is
        // red (200,40,40) and the right half blue (40,40,200).
        Draw.Object(library.BackupPath("a.png"), 200, 100, new SKColor(200, 40, 40), new SKColor(40, 40, 200), new SKRectI(100, 0, 200, 100));
        await ReprocessAllAsync(library);
        using var grayBlue = Draw.Load(library.ImagePath("a.png"));
        SKColor wasBlue = grayBlue.GetPixel(150, 50), wasRed = grayBlue.GetPixel(50, 50);
        // A blue pixel with zero saturation turns grey, so its blue and red end within 10 of each
        // other, while the red half keeps a red lead of over 100.
        Assert.InRange(wasBlue.Blue - wasBlue.Red, -10, 10);
        Assert.True(wasRed.Red - wasRed.Blue > 100);
    }

    [Fact]
    public async Task SharpenRaisesTheEdgeContrast()
    {
        using var library = await LibraryWithPhotosAsync(l => Draw.Photo(l.ImagePath("a.png")));
        library.FilterSettings.UsePNGQuant = false;
        library.FilterSettings.Sharp.Enabled = true;
        library.FilterSettings.Sharp.SharpLevel = 1;

        await library.Processor.ProcessImagesAsync();

        // Sum of absolute brightness steps between horizontal neighbours; sharpening steepens the
        // steps, so this sum grows.
        static long Edges(SKBitmap bitmap)
        {
            long sum = 0;
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 1; x < bitmap.Width; x++)
                    sum += Math.Abs(Draw.Brightness(bitmap.GetPixel(x, y)) - Draw.Brightness(bitmap.GetPixel(x - 1, y)));
            return sum;
        }
        using var original = Draw.Load(library.BackupPath("a.png"));
        using var sharpened = Draw.Load(library.ImagePath("a.png"));
        // The sharpened sum has to beat the original by more than 10%.
        Assert.True(Edges(sharpened) > Edges(original) * 1.1);
    }

    [Theory]
    [InlineData(WatermarkPosition.TopLeft, 40, 32, 1, 0)]
    [InlineData(WatermarkPosition.BottomRight, 150, 107, 1, 0)]
    [InlineData(WatermarkPosition.Center, 100, 75, 0.5, 127)]
    public async Task WatermarkIsPlacedAtItsPositionSizeAndOpacity(WatermarkPosition position, int x, int y, double opacity, int green)
    {
        // An empty object rectangle leaves a plain white 200x150 image, so any non-white pixel
        // comes from the watermark.
        using var library = await LibraryWithPhotosAsync(l => Draw.Object(l.ImagePath("a.png"), 200, 150, SKColors.White, SKColors.White, SKRectI.Empty));
        string watermark = Path.Combine(library.Root, "mark.png");
        Draw.Object(watermark, 40, 40, SKColors.Red, SKColors.Red, SKRectI.Empty);
        library.FilterSettings.Watermark.Enabled = true;
        library.FilterSettings.Watermark.Path = watermark;
        library.FilterSettings.Watermark.Opacity = opacity;
        library.FilterSettings.Watermark.Position = position;

        await library.Processor.ProcessImagesAsync();

        using var result = Draw.Load(library.ImagePath("a.png"));
        // The probe point lies inside the mark; at opacity 1 it is pure red, and at 0.5 over white
        // the green is near 127, half of 255.
        SKColor marked = result.GetPixel(x, y);
        Assert.Equal(255, marked.Red);
        Assert.InRange(marked.Green, green - 3, green + 3);
        // Counting pixels equal to the probe checks the mark's size: exactly a 45x45 block has
        // that colour.
        Assert.Equal(45 * 45, result.Pixels.Count(pixel => pixel == marked)); // 30% of the photo, in the mark's ratio
    }

    [Fact]
    public async Task MissingWatermarkEndsInItsErrorAndKeepsTheOriginal()
    {
        using var library = await LibraryWithPhotosAsync(l => Draw.Photo(l.ImagePath("a.jpg")));
        library.FilterSettings.Watermark.Enabled = true;
        library.FilterSettings.Watermark.Path = Path.Combine(library.Root, "missing.png");

        await library.Processor.ProcessImagesAsync();

        // A missing watermark file is reported on the photo's own error reason.
        Assert.Equal(ErrorReasons.WhatermarkNotFounded, library.Photo("a.jpg").ErrorReason);
        // The image file stays byte-identical to its backup, so the failed photo keeps its
        // original content.
        Assert.Equal(File.ReadAllBytes(library.BackupPath("a.jpg")), File.ReadAllBytes(library.ImagePath("a.jpg")));
    }

    [Theory]
    [InlineData(false, 300, 200)]
    [InlineData(true, 300, 200)]
    [InlineData(false, 12, 12)] // fewer pixels than palette colours
    public async Task QuantizationKeepsTheImageInAPalette(bool smooth, int width, int height)
    {
        // Noise makes many distinct colours; a 12x12 image has only 144 pixels.
        using var library = await LibraryWithPhotosAsync(l => Draw.Noise(l.ImagePath("a.png"), width, height));
        library.FilterSettings.UsePNGQuant = false;
        library.FilterSettings.Quantize.Enabled = true;
        library.FilterSettings.Quantize.SmoothEnabled = smooth;
        library.FilterSettings.Quantize.SmoothFactor = 30;

        await library.Processor.ProcessImagesAsync();

        Assert.True(library.Photo("a.png").IsProcessed);
        using var original = Draw.Load(library.BackupPath("a.png"));
        using var result = Draw.Load(library.ImagePath("a.png"));
        // The average red may drift by at most 8 levels.
        Assert.InRange(Mean(result, c => c.Red) - Mean(original, c => c.Red), -8, 8);
        // Standard deviation of red around its mean, measuring how strong the noise is.
        static double RedSpread(SKBitmap bitmap)
        {
            double mean = Mean(bitmap, c => c.Red);
            return Math.Sqrt(bitmap.Pixels.Average(c => Math.Pow(c.Red - mean, 2)));
        }
        if (smooth)
            Assert.True(RedSpread(result) < RedSpread(original) / 2); // the noise is smoothed out
        else
            Assert.InRange(result.Pixels.Distinct().Count(), 2, 256);
    }

    [Fact]
    public async Task ExcludedPhotosAndSizesAreLeftOut()
    {
        using var library = await LibraryWithPhotosAsync(l =>
        {
            Draw.Photo(l.ImagePath("wide.png"), 200, 100);
            Draw.Photo(l.ImagePath("other.png"), 150, 100);
            // The 20..220 gradient makes kept.png's bytes differ from wide.png, so the two are not
            // treated as copies of one image.
            Draw.Photo(l.ImagePath("kept.png"), 200, 100, 20, 220);
            Draw.Photo(l.ImagePath("skip.png"), 150, 100);
        });
        library.FilterSettings.Reframe.Enabled = true;
        // Arguments are height, width: photos of exactly 200x100 are kept out of reframing, except
        // kept.png, which the exclude's own name list exempts.
        library.FilterSettings.Reframe.Exludes.ExcludeSizes.Add(new ExcludeSize(100, 200, ExludeSizeComparsionType.Equal, ["kept.png"]));
        library.FilterSettings.GlobalExcludes.ExcludeNames.Add("skip.png");

        await library.Processor.ProcessImagesAsync();

        Assert.True(library.Photo("wide.png").IsProcessed);
        // wide.png matches the size exclude, so it is processed but not reframed and keeps its
        // height of 100.
        Assert.Equal(100, Draw.Load(library.ImagePath("wide.png")).Height);
        // kept.png is exempt from the exclude, so reframing brings it to a square with height 200,
        // as other.png reaches 150.
        Assert.Equal(200, Draw.Load(library.ImagePath("kept.png")).Height);
        Assert.Equal(150, Draw.Load(library.ImagePath("other.png")).Height);
        var skipped = library.Photo("skip.png");
        // A globally excluded photo is never touched: it has no processed time, no error, and a
        // file identical to its backup.
        Assert.Equal((null, null), (skipped.LastProcessed, skipped.ErrorReason));
        Assert.Equal(File.ReadAllBytes(library.BackupPath("skip.png")), File.ReadAllBytes(library.ImagePath("skip.png")));
    }

    [Fact]
    public async Task SizeLimitShrinksTheResult()
    {
        using var library = await LibraryWithPhotosAsync(l => Draw.Photo(l.ImagePath("a.jpg"), 600, 300));
        library.FilterSettings.WidthLimit = 200;
        library.FilterSettings.HeightLimit = 200;

        await library.Processor.ProcessImagesAsync();

        using var result = Draw.Load(library.ImagePath("a.jpg"));
        // The 600x300 photo shrinks to fit both 200 limits with its 2:1 ratio kept, giving
        // 200x100.
        Assert.Equal((200, 100), (result.Width, result.Height));
    }

    [Theory]
    [InlineData(LimitResizeMode.AutoMin, 200, 200, 400, 200)]
    [InlineData(LimitResizeMode.Width, 300, 10, 300, 150)]
    [InlineData(LimitResizeMode.Height, 10, 100, 200, 100)]
    [InlineData(LimitResizeMode.AutoMax, 1000, 1000, 600, 300)]
    public void SizeLimitFollowsItsMode(LimitResizeMode mode, int widthLimit, int heightLimit, int width, int height)
    {
        using var library = new Library();
        string path = Path.Combine(library.Root, "a.png");
        Draw.Photo(path, 600, 300);

        // The helper is called directly on a file outside the store, so no filters or settings
        // take part.
        Assert.True(library.ImageHelper.ImageSizeLimit.LimitImageSize(path, widthLimit, heightLimit, ResizeInterpolation.Bicubic, mode));

        using var result = Draw.Load(path);
        Assert.Equal((width, height), (result.Width, result.Height));
    }

    [Theory]
    [InlineData("a.jpg", SKEncodedImageFormat.Jpeg, 255)]
    [InlineData("a.png", SKEncodedImageFormat.Png, 128)] // the half-transparent background stays so
    public void SizeLimitKeepsTheFilesFormat(string name, SKEncodedImageFormat format, byte cornerAlpha)
    {
        using var library = new Library();
        string path = Path.Combine(library.Root, name);
        // The background has alpha 128; a JPEG stores no alpha, so its corner reads as 255.
        Draw.Object(path, 600, 300, new SKColor(0, 0, 0, 128), _object, new SKRectI(100, 50, 500, 250));

        Assert.True(library.ImageHelper.ImageSizeLimit.LimitImageSize(path, 300, 300, ResizeInterpolation.Bicubic, LimitResizeMode.Width));

        // The codec reads the encoded format from the file's content, so the check does not depend
        // on the extension.
        using (var codec = SKCodec.Create(path))
            Assert.Equal(format, codec.EncodedFormat);
        using var result = Draw.Load(path);
        Assert.Equal((300, 150, cornerAlpha), (result.Width, result.Height, result.GetPixel(3, 3).Alpha));
    }

    [Fact]
    public async Task FinalOutputKeepsTheFormatAndCompressesOverTheThreshold()
    {
        using var library = await LibraryWithPhotosAsync(l =>
        {
            Draw.Photo(l.ImagePath("a.jpg"), 400, 300);
            Draw.Photo(l.ImagePath("b.png"), 400, 300);
        });
        library.FilterSettings.FinalJPEGCompression = 40;
        // A threshold of 1 KB is below both files' sizes, so both are compressed.
        library.FilterSettings.CompressionThresholdKb = 1;

        await library.Processor.ProcessImagesAsync();
        using (var jpeg = new MagickImage(library.ImagePath("a.jpg")))
            Assert.Equal((MagickFormat.Jpeg, 40u, Interlace.Jpeg), (jpeg.Format, jpeg.Quality, jpeg.Interlace));
        // In a PNG the colour-type byte sits at offset 25: 8 signature bytes, the IHDR length and
        // type (8), width and height (8), then the bit depth (1). Type 3 means a palette.
        const int pngColorTypeOffset = 25;
        Assert.Equal(3, File.ReadAllBytes(library.ImagePath("b.png"))[pngColorTypeOffset]); // indexed colors

        // A 10000 KB threshold is above both files, so neither is compressed: the JPEG stays at
        // quality 100, not interlaced, and the PNG stays RGB (type 2).
        library.FilterSettings.CompressionThresholdKb = 10000;
        library.FilterSettings.UseProgressiveJPEG = false;
        library.FilterSettings.UsePNGQuant = false;
        await ReprocessAllAsync(library);
        using (var jpeg = new MagickImage(library.ImagePath("a.jpg")))
            Assert.Equal((100u, Interlace.NoInterlace), (jpeg.Quality, jpeg.Interlace));
        Assert.Equal(2, File.ReadAllBytes(library.ImagePath("b.png"))[pngColorTypeOffset]); // RGB
    }

    [Fact]
    public async Task ProcessingSingleAgainRunsOnlyFromTheChangedFilter()
    {
        using var library = await LibraryWithPhotosAsync(l => Draw.Photo(l.ImagePath("a.png")));
        library.FilterSettings.Sharp.Enabled = true;
        library.FilterSettings.Sharp.SharpLevel = 0.2;
        var photo = library.Photo("a.png");

        await library.Processor.ProcessSingleImageAsync(photo);
        // The temp file at index 0 is written by the first run and serves as the marker for the
        // second one.
        string firstTemp = library.FileOperations.GetTempFile("a.png", 0);
        DateTime firstTempWritten = File.GetLastWriteTimeUtc(firstTemp);
        byte[] firstResult = File.ReadAllBytes(photo.FullPath);
        library.FilterSettings.Sharp.SharpLevel = 1;
        await library.Processor.ProcessSingleImageAsync(photo);

        Assert.True(photo.IsProcessed);
        // The unchanged write time shows that the second run did not rewrite the index-0 temp
        // file, yet the final file differs because the sharpen level changed.
        Assert.Equal(firstTempWritten, File.GetLastWriteTimeUtc(firstTemp));
        Assert.NotEqual(firstResult, File.ReadAllBytes(photo.FullPath));
        // The stored processed hash matches the new file, not the first result.
        Assert.Equal(await library.ImageHelper.ImageLoadersSavers.GetImageHashAsync(photo.FullPath), photo.Meta.ProcessedImageHash);
    }

    [Fact]
    public async Task SameImagesAreProcessedOnceAndCopied()
    {
        using var library = await LibraryWithPhotosAsync(l =>
        {
            Draw.Photo(l.ImagePath("a.png"));
            // An exact byte copy, so the store treats both files as the same image.
            File.Copy(l.ImagePath("a.png"), l.ImagePath("copy.png"));
        });
        library.FilterSettings.Sharp.Enabled = true;
        var processed = new List<string>();
        library.Processor.OnImageProcessed += path => processed.Add(Path.GetFileName(path));
        var percents = new List<int>();
        library.Processor.OnImageProcessedPercentChanged += percents.Add;

        await library.Processor.ProcessImagesAsync();

        Assert.True(library.Photo("copy.png").IsProcessed);
        // The copy ends byte-identical to the processed a.png, while a.png differs from its
        // backup, so it was really processed.
        Assert.Equal(File.ReadAllBytes(library.ImagePath("a.png")), File.ReadAllBytes(library.ImagePath("copy.png")));
        Assert.NotEqual(File.ReadAllBytes(library.BackupPath("a.png")), File.ReadAllBytes(library.ImagePath("a.png")));
        Assert.Equal(library.Photo("a.png").Meta.ProcessedImageHash, library.Photo("copy.png").Meta.ProcessedImageHash);
        Assert.Equal(2, processed.Count);
        // With two photos the percent is reported twice, as 0 and then 50.
        Assert.Equal([0, 50], percents);

        library.FilterSettings.Sharp.SharpLevel = 1;
        // Reprocessing only the copy with a new level also rewrites a.png, keeping the two files
        // equal.
        await library.Processor.ProcessSingleImageAsync(library.Photo("copy.png"));
        Assert.Equal(File.ReadAllBytes(library.ImagePath("copy.png")), File.ReadAllBytes(library.ImagePath("a.png")));
    }

    [Fact]
    public async Task CancelStopsBeforeTheNextPhotoAndRestoresIt()
    {
        using var library = await LibraryWithPhotosAsync(l =>
        {
            Draw.Photo(l.ImagePath("a.jpg"), 200, 150);
            // Different widths keep the three photos from being treated as copies of one image.
            Draw.Photo(l.ImagePath("b.jpg"), 210, 150);
            Draw.Photo(l.ImagePath("c.jpg"), 220, 150);
        });
        library.FilterSettings.Sharp.Enabled = true;
        bool canceled = false;
        // Cancelling from the processed event stops the run right after the first photo.
        library.Processor.OnImageProcessed += _ => library.Processor.CancelProcess();
        library.Processor.OnProcessCanceled += () => canceled = true;

        await library.Processor.ProcessImagesAsync();

        Assert.True(canceled);
        Assert.False(library.Processor.IsProcessing);
        // Exactly one photo is processed; each of the others has no error and still matches its
        // backup byte for byte.
        Assert.Single(library.Store.PreviousImages, image => image.IsProcessed);
        foreach (var image in library.Store.PreviousImages.Where(image => !image.IsProcessed))
        {
            Assert.Null(image.ErrorReason);
            Assert.Equal(File.ReadAllBytes(library.BackupPath(image.Name)), File.ReadAllBytes(image.FullPath));
        }
    }

    [Fact]
    public async Task ACancelAfterTheLastPhotoDoesNotStopTheNextRun()
    {
        using var library = await LibraryWithPhotosAsync(l => Draw.Photo(l.ImagePath("a.jpg")));
        library.FilterSettings.Sharp.Enabled = true;
        // The handler removes itself first, so it cancels only the first run.
        void CancelOnce(string _)
        {
            library.Processor.OnImageProcessed -= CancelOnce;
            library.Processor.CancelProcess();
        }
        library.Processor.OnImageProcessed += CancelOnce;
        await library.Processor.ProcessImagesAsync();

        // The earlier cancel came after the only photo, and it must not carry over to stop this
        // run.
        await ReprocessAllAsync(library);

        Assert.True(library.Photo("a.jpg").IsProcessed);
    }

    [Theory]
    [InlineData(ExludeSizeComparsionType.Equal, 200, 100, true)]
    [InlineData(ExludeSizeComparsionType.Equal, 200, 101, false)]
    [InlineData(ExludeSizeComparsionType.Less, 201, 101, true)]
    [InlineData(ExludeSizeComparsionType.Less, 200, 101, false)]
    [InlineData(ExludeSizeComparsionType.Greater, 199, 99, true)]
    [InlineData(ExludeSizeComparsionType.Greater, 199, 100, false)]
    [InlineData(ExludeSizeComparsionType.LessOrEqual, 200, 100, true)]
    [InlineData(ExludeSizeComparsionType.LessOrEqual, 199, 100, false)]
    [InlineData(ExludeSizeComparsionType.GreaterOrEqual, 200, 100, true)]
    [InlineData(ExludeSizeComparsionType.GreaterOrEqual, 201, 100, false)]
    public void SizeExcludeComparesWithThePhotoSize(ExludeSizeComparsionType comparsion, int width, int height, bool excluded)
    {
        // Metadata only, with no file on disk: the exclude check works from the photo's name and
        // size, 200 by 100.
        var photo = new ImageMeta("a.jpg", "a.jpg", ".jpg", 1) { Meta = new DetailedImageMeta(200, 100) };
        var excludes = new FilterExludes();
        // Arguments are height, width. Each case holds only when the photo compares to the exclude
        // size in both dimensions, e.g. Less with 200x101 fails because a width of 200 is not less
        // than 200.
        excludes.ExcludeSizes.Add(new ExcludeSize(height, width, comparsion, []));

        Assert.Equal(excluded, BaseFilter.CheckIsExcluded(photo, excludes));
        // Listing the photo's name in the exclude exempts it, whatever the size comparison gives.
        excludes.ExcludeSizes[0].ExcludeNames.Add("a.jpg");
        Assert.False(BaseFilter.CheckIsExcluded(photo, excludes));
    }
}
