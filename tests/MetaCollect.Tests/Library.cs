/*
 * Test harness that wires the library's real classes together over a fresh temporary folder, so
 * the tests can run whole load, sync and process cycles on real files. `Library` deletes the
 * shared settings folder and then builds the settings, loaders and detectors once. `Restart`
 * builds a new store and processor over them, which lets a test imitate a later program start.
 * `Draw` writes the input images and reads back the results. Every `Library` shares the static
 * settings paths, so the assembly turns off parallel test runs to keep one test from deleting
 * another's settings.
 */
using MetaCollect;
using SkiaSharp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MetaCollect.Tests;

/// <summary>Logger that keeps what the library logs.</summary>
public class ListLogger : IAppLogger
{
    /// <summary>
    /// Errors are kept in call order so tests can count them; warnings are dropped, so they never
    /// add to this count.
    /// </summary>
    public List<string> Errors { get; } = new();

    public void Error(string message) => Errors.Add(message);
    public void Error(Exception ex, string message) => Errors.Add(message + ": " + ex.Message);
    public void Error(ErrorReasons errorReason) => Errors.Add(errorReason.ToString());
    public void Error(Exception ex, ErrorReasons errorReason) => Errors.Add(errorReason + ": " + ex.Message);
    public void Error(ImageMeta image, ErrorReasons errorReason) => Errors.Add(image.Name + ": " + errorReason);
    public void Error(Exception ex, ImageMeta image, ErrorReasons errorReason) => Errors.Add(image.Name + ": " + errorReason + ": " + ex.Message);
    public void Warning(string message) { }
}

/// <summary>
/// The library's classes joined as TorneRex's SingletonsDeps joins them, over fresh images and backup folders
/// and a clean <see cref="Settings.CurrentSettingsFolder"/>.
/// </summary>
public class Library : IDisposable
{
    public Library()
    {
        // Each instance gets its own root named by a GUID in "N" format (32 hex digits, no
        // hyphens), so the image and backup folders of two tests never overlap.
        Root = Path.Combine(Path.GetTempPath(), "metacollect-tests", Guid.NewGuid().ToString("N"));
        // The settings folder is a static path shared by all tests; removing it makes the load
        // below write fresh defaults instead of reading an earlier test's files.
        if (Directory.Exists(Settings.CurrentSettingsFolder))
            Directory.Delete(Settings.CurrentSettingsFolder, true);
        Directory.CreateDirectory(Path.Combine(Root, "images"));
        Logger = new ListLogger();
        // The settings load blocks on `.Result` because a constructor cannot await.
        SettingsFactory = new SettingsFactory(Logger);
        (Settings, FilterSettings) = SettingsFactory.LoadOrCreateSettingsAsync().Result;
        // Only the images folder is created here; the backup folder is left for the library to
        // create on sync.
        Settings.ImagesFolder = Path.Combine(Root, "images");
        Settings.BackupFolder = Path.Combine(Root, "backup");
        Settings.BaseSettingsCompleted = true;
        // Limits of 4000 leave the test images, none larger than 600 pixels, at their size unless
        // a test lowers the limits.
        FilterSettings.HeightLimit = 4000;
        FilterSettings.WidthLimit = 4000;
        ImageHelper = new ImageHelper(Logger);
        FileOperations = new FileOperations(Settings, Logger);
        ImagesLoader = new ImagesLoader(ImageHelper, FileOperations);
        ChangesDetector = new ChangesDetector(ImageHelper, FileOperations);
        Restart();
    }

    public string Root { get; }
    public Settings Settings { get; }
    public FilterSettings FilterSettings { get; }
    public ListLogger Logger { get; }
    public SettingsFactory SettingsFactory { get; }
    public ImageHelper ImageHelper { get; }
    public FileOperations FileOperations { get; }
    public ImagesLoader ImagesLoader { get; }
    public ChangesDetector ChangesDetector { get; }
    public ImagesStore Store { get; private set; } = null!;
    public ImageProcessor Processor { get; private set; } = null!;

    public string ImagePath(string name) => Path.Combine(Settings.ImagesFolder, name);
    public string BackupPath(string name) => Path.Combine(Settings.BackupFolder, name);

    /// <summary>A new store and processor over the same folders and state, as at the program's (next) start.</summary>
    public void Restart()
    {
        // Settings, filter settings, loaders and logger stay the same objects, so settings changes
        // and the state files on disk carry over into the new store and processor.
        Store = new ImagesStore(Settings, ImagesLoader, ChangesDetector, FileOperations, new ParallelThreadHelper(), ImageHelper, Logger);
        Processor = new ImageProcessor(Store, FileOperations, FilterSettings, ImageHelper, Settings, SettingsFactory, Logger);
    }

    /// <summary>Loads and syncs the folder into the backup, as the first-run dialog does.</summary>
    public async Task LoadAndSyncAsync()
    {
        // Loading has to come before syncing, because the sync works on the photos the load found.
        await Store.LoadCurrentAndPreviousPhotosAsync();
        await Store.SyncChangesAsync();
        Settings.FirstBackupCreated = true;
    }

    /// <summary>
    /// The null-forgiving result means an unknown name gives null, and the test then fails on the
    /// first member access.
    /// </summary>
    public ImageMeta Photo(string name) => Store.GetImageMetaByName(name)!;

    public void Dispose()
    {
        // Only the test's own root is removed; the shared settings folder stays until the next
        // `Library` deletes it.
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
    }
}

/// <summary>Test images drawn with SkiaSharp.</summary>
public static class Draw
{
    /// <summary>A colored rectangle object on a plain background.</summary>
    public static void Object(string path, int width, int height, SKColor background, SKColor objectColor, SKRectI objectRect)
    {
        using var bitmap = new SKBitmap(width, height);
        // The canvas is scoped to the drawing and released before the bitmap is encoded.
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(background);
            using var paint = new SKPaint { Color = objectColor };
            canvas.DrawRect(objectRect, paint);
        }
        Save(bitmap, path);
    }

    /// <summary>A photo-like image: a horizontal gradient with a dark object in the middle.</summary>
    public static void Photo(string path, int width = 200, int height = 150, byte low = 0, byte high = 255)
    {
        using var bitmap = new SKBitmap(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Integer ramp from `low` at x = 0 to `high` at the last column: with width 200
                // and 0..255, x = 100 gives 255*100/199 = 128. `Math.Max` keeps a 1-pixel-wide
                // image from dividing by zero.
                byte value = (byte)(low + (high - low) * x / Math.Max(1, width - 1));
                // Strict bounds put the object inside the middle third on both axes; for 200x150
                // that is x 67..132 and y 51..99.
                bool inObject = x > width / 3 && x < width * 2 / 3 && y > height / 3 && y < height * 2 / 3;
                bitmap.SetPixel(x, y, inObject ? new SKColor((byte)(value / 2), 40, 90) : new SKColor(value, (byte)(255 - value), 128));
            }
        Save(bitmap, path);
    }

    /// <summary>A flat grey image with random noise of ±20 in each channel.</summary>
    public static void Noise(string path, int width, int height)
    {
        // The fixed seed gives the same noise on every run, so the results can be compared from
        // run to run.
        var random = new Random(1);
        // `Next(-20, 21)` returns -20..20 inclusive, so each channel falls in 108..148.
        byte Noisy() => (byte)(128 + random.Next(-20, 21));
        using var bitmap = new SKBitmap(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                bitmap.SetPixel(x, y, new SKColor(Noisy(), Noisy(), Noisy()));
        Save(bitmap, path);
    }

    public static void Save(SKBitmap bitmap, string path)
    {
        // Creates the parent folder, so images can be drawn into folders that do not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The extension is lowercased before the check, so ".PNG" also gives PNG; every other
        // extension is saved as JPEG.
        var format = Path.GetExtension(path).ToLower() == ".png" ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
        using var data = bitmap.Encode(format, 95);
        File.WriteAllBytes(path, data.ToArray());
    }

    public static SKBitmap Load(string path) => SKBitmap.Decode(path);

    /// <summary>
    /// Sum of the three channels, 0..765; alpha is ignored.
    /// </summary>
    public static int Brightness(SKColor color) => color.Red + color.Green + color.Blue;
}
