using SkiaSharp;

namespace MetaCollect.Tests;

public class AiFilterTests
{
    private static readonly SKColor _background = new(230, 230, 230);
    private static readonly SKColor _object = new(200, 30, 30);
    private static readonly SKColor _fill = new(0, 0, 255);
    private static readonly SKRectI _objectRect = new(60, 30, 140, 90);

    private static async Task<Library> LibraryWithObjectAsync()
    {
        var library = new Library();
        Draw.Object(library.ImagePath("a.png"), 200, 150, _background, _object, _objectRect);
        await library.LoadAndSyncAsync();
        library.FilterSettings.UsePNGQuant = false;
        library.FilterSettings.BackgroundRemoval.Enabled = true;
        library.FilterSettings.BackgroundRemoval.FillColor = new RGBColor(_fill.Red, _fill.Green, _fill.Blue);
        return library;
    }

    [Theory]
    [InlineData(EnchanceModelTypes.superFast, 200, 200, 2)] // one tile
    [InlineData(EnchanceModelTypes.fast, 300, 200, 4)] // split into tiles
    public async Task UpscaleMultipliesThePhotoSize(EnchanceModelTypes model, int width, int height, int factor)
    {
        using var library = new Library();
        Draw.Photo(library.ImagePath("a.jpg"), width, height);
        await library.LoadAndSyncAsync();
        library.FilterSettings.Enchance.Enabled = true;
        library.FilterSettings.Enchance.EnchanceModel = model;

        await library.Processor.ProcessImagesAsync();

        Assert.True(library.Photo("a.jpg").IsProcessed, library.Photo("a.jpg").ErrorReason.ToString());
        using var result = Draw.Load(library.ImagePath("a.jpg"));
        Assert.Equal((width * factor, height * factor), (result.Width, result.Height));
    }

    [Fact]
    public async Task GreyPhotoIsUpscaledAndLimited()
    {
        using var library = new Library();
        Draw.Object(library.ImagePath("a.png"), 400, 400, new SKColor(220, 220, 220), new SKColor(90, 90, 90), new SKRectI(100, 100, 300, 300));
        await library.LoadAndSyncAsync();
        library.FilterSettings.WidthLimit = 200;
        library.FilterSettings.HeightLimit = 200;
        library.FilterSettings.Enchance.Enabled = true;

        await library.Processor.ProcessImagesAsync();

        Assert.True(library.Photo("a.png").IsProcessed, library.Photo("a.png").ErrorReason.ToString());
        using var result = Draw.Load(library.ImagePath("a.png"));
        Assert.Equal((200, 200), (result.Width, result.Height));
    }

    [Fact]
    public async Task BackgroundRemovalFillsAroundTheObject()
    {
        using var library = await LibraryWithObjectAsync();

        await library.Processor.ProcessImagesAsync();

        using var result = Draw.Load(library.ImagePath("a.png"));
        Assert.Equal((200, 150), (result.Width, result.Height));
        Assert.Equal(_fill, result.GetPixel(5, 5));
        Assert.Equal(_fill, result.GetPixel(100, 120));
        Assert.Equal(_object, result.GetPixel(100, 60));
    }

    [Fact]
    public async Task BackgroundRemovalCentresTheObjectWithPaddings()
    {
        using var library = await LibraryWithObjectAsync();
        library.FilterSettings.BackgroundRemoval.Place = CutoutPostProcess.Center;
        library.FilterSettings.BackgroundRemoval.SidePercentPadding.Horizontal = 50;
        library.FilterSettings.BackgroundRemoval.SidePercentPadding.Vertical = 100;

        await library.Processor.ProcessImagesAsync();

        using var result = Draw.Load(library.ImagePath("a.png"));
        Assert.InRange(result.Width, 118, 124); // the object's 80 px and half of it
        Assert.InRange(result.Height, 118, 124); // the object's 60 px and all of it
        Assert.Equal(_fill, result.GetPixel(3, 3));
        Assert.Equal(_object, result.GetPixel(result.Width / 2, result.Height / 2));
    }

    [Theory]
    [InlineData(ShadowType.Generic)]
    [InlineData(ShadowType.Contact)]
    public async Task ShadowDarkensTheFillUnderTheObject(ShadowType shadowType)
    {
        using var library = await LibraryWithObjectAsync();
        var removal = library.FilterSettings.BackgroundRemoval;
        removal.IsShadowEnabled = true;
        removal.ShadowType = shadowType;
        removal.ShdadowColorSettings.UseObjectShadow = false;
        removal.DropShadowSettings.TranslateYPercent = 10;
        removal.DropShadowSettings.Opacity = 100;

        await library.Processor.ProcessImagesAsync();

        using var result = Draw.Load(library.ImagePath("a.png"));
        Assert.True(Draw.Brightness(result.GetPixel(100, _objectRect.Bottom + 3)) < Draw.Brightness(_fill) - 60);
        Assert.Equal(_fill, result.GetPixel(5, 5));
        Assert.Equal(_object, result.GetPixel(100, 60));
    }

    [Fact]
    public async Task AiColorCorrectionStretchesADullPhoto()
    {
        using var library = new Library();
        Draw.Photo(library.ImagePath("a.png"), 200, 150, 100, 150);
        await library.LoadAndSyncAsync();
        library.FilterSettings.UsePNGQuant = false;
        library.FilterSettings.AIColorCorrection = true;

        await library.Processor.ProcessImagesAsync();

        static int RedRange(SKBitmap bitmap) => bitmap.Pixels.Max(p => p.Red) - bitmap.Pixels.Min(p => p.Red);
        using var original = Draw.Load(library.BackupPath("a.png"));
        using var result = Draw.Load(library.ImagePath("a.png"));
        Assert.True(library.Photo("a.png").IsProcessed);
        Assert.True(RedRange(result) > RedRange(original) + 30);
        Assert.True(result.GetPixel(100, 75).Blue > result.GetPixel(100, 75).Red); // the bluish object stays bluish
    }

    [Fact]
    public async Task AiColorCorrectionKeepsAGreyPhotoGrey()
    {
        using var library = new Library();
        Draw.Object(library.ImagePath("a.png"), 200, 150, new SKColor(200, 200, 200), new SKColor(60, 60, 60), _objectRect);
        await library.LoadAndSyncAsync();
        library.FilterSettings.UsePNGQuant = false;
        library.FilterSettings.AIColorCorrection = true;

        await library.Processor.ProcessImagesAsync();

        using var result = Draw.Load(library.ImagePath("a.png"));
        Assert.All(new[] { result.GetPixel(5, 5), result.GetPixel(100, 60) }, p => Assert.InRange(p.Red - p.Blue, -3, 3));
    }

    [Theory]
    [InlineData("fast-upscale.onnx", ErrorReasons.EnchanceCriticalError)]
    [InlineData("rembg.onnx", ErrorReasons.BgCriticalError)]
    [InlineData("deeplpf.onnx", ErrorReasons.ConvertError)]
    public async Task MissingModelEndsInTheFiltersError(string model, ErrorReasons error)
    {
        using var library = await LibraryWithObjectAsync();
        library.FilterSettings.BackgroundRemoval.Enabled = model == "rembg.onnx";
        library.FilterSettings.Enchance.Enabled = model == "fast-upscale.onnx";
        library.FilterSettings.AIColorCorrection = model == "deeplpf.onnx";
        string modelPath = Settings.GetInternalResource(model);
        File.Move(modelPath, modelPath + ".away");
        try
        {
            await library.Processor.ProcessImagesAsync();
        }
        finally
        {
            File.Move(modelPath + ".away", modelPath);
        }

        Assert.Equal(error, library.Photo("a.png").ErrorReason);
        Assert.Equal(File.ReadAllBytes(library.BackupPath("a.png")), File.ReadAllBytes(library.ImagePath("a.png")));
    }
}
