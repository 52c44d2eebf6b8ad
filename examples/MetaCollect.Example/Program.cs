using System.Collections.Concurrent;
using MetaCollect;

// MetaCollect's example: syncs an images folder into its backup and processes it, as TorneRex does.
// Settings, filters and the photos state live in Current/ of the working folder (Settings.CurrentSettingsFolder).
var logger = new ConsoleLogger();
// Stop prints the message and the logged lines, then returns exit code 1.
if (args.Length != 2)
    return logger.Stop("Використання: dotnet run --project examples/MetaCollect.Example -- <тека з фото> <тека бекапу>");

var settingsFactory = new SettingsFactory(logger);
(Settings settings, FilterSettings filterSettings) = await settingsFactory.LoadOrCreateSettingsAsync();

// The folders, checked as the first settings dialog checks them.
settings.ImagesFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
settings.BackupFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[1]));
if (!Directory.Exists(settings.ImagesFolder))
    return logger.Stop("Теку з фото не знайдено: " + settings.ImagesFolder);
if (settings.ImagesFolder == settings.BackupFolder)
    return logger.Stop("Тека з фото і тека бекапу мають бути різними: " + settings.ImagesFolder);
Directory.CreateDirectory(settings.BackupFolder);

// The library's classes, joined as TorneRex's SingletonsDeps joins them.
var imageHelper = new ImageHelper(logger);
var fileOperations = new FileOperations(settings, logger);
var imagesStore = new ImagesStore(settings, new ImagesLoader(imageHelper, fileOperations), new ChangesDetector(imageHelper, fileOperations),
    fileOperations, new ParallelThreadHelper(), imageHelper, logger);
var imageProcessor = new ImageProcessor(imagesStore, fileOperations, filterSettings, imageHelper, settings, settingsFactory, logger);

// A first backup of an empty folder would leave an empty state that stops every later sync.
if (!settings.FirstBackupCreated && !Directory.EnumerateFiles(settings.ImagesFolder).Any(imageHelper.IsAllowedFormat))
    return logger.Stop("У теці немає фото (jpg, jpeg, png): " + settings.ImagesFolder);

// Saved before syncing, so the chosen folders persist even if the sync stops.
settings.BaseSettingsCompleted = true;
await settingsFactory.SaveSettingsAsync(settings);

// Load and sync, as PhotoListService.LoadAndSyncPhotoList does at the start.
await imagesStore.LoadCurrentAndPreviousPhotosAsync(false);
await imagesStore.SyncChangesAsync(false);
// The checks run in this order, and only the first matching reason is reported.
string? stopReason =
    imagesStore.CriticalStateLoadError ? "не вдалося прочитати стан фото " + Settings.LastPhotoState
    : imagesStore.CriticalStateSaveError ? "не вдалося зберегти стан фото " + Settings.LastPhotoState
    : imagesStore.PotentialEmptyCurrentList ? "тека з фото порожня, хоча бекап уже створено: " + settings.ImagesFolder
    : imagesStore.PotentialEmptyPrevList ? "попередній стан фото порожній або його файлів немає в бекапі " + settings.BackupFolder
    : null;
if (stopReason != null)
    return logger.Stop("Синхронізацію зупинено: " + stopReason);
// Set only after a sync with no stop reason, so a failed first run repeats the empty-folder check
// next time.
settings.FirstBackupCreated = true;
await settingsFactory.SaveSettingsAsync(settings);

// Process all, as the navbar's "process all" does, then save as TorneRex does on close.
var processedNow = new HashSet<string>();
// Collects the full paths processed in this run. This separates "processed" from "processed
// earlier" in the report.
imageProcessor.OnImageProcessed += path => processedNow.Add(path);
await imageProcessor.ProcessImagesAsync();
await imagesStore.SavePreviousPhotosAsync();
await settingsFactory.SaveSettingsAsync(settings);
await settingsFactory.SaveSettingsAsync(filterSettings);

foreach (ImageMeta image in imagesStore.PreviousImages.OrderBy(image => image.Name))
{
    string state = image.IsError ? "помилка: " + image.ErrorReason
        : !image.IsProcessed ? "не оброблено"
        : processedNow.Contains(image.FullPath) ? "оброблено" : "оброблено раніше";
    Console.WriteLine($"{image.Name}  {Kb(fileOperations.GetBackupFile(image.FullPath))} -> {Kb(image.FullPath)}  {state}");
}
logger.Print();
return 0;

// Shows the size in KB with one decimal, for example 1536 bytes gives "1.5 KB", using the current
// culture's separator. A missing file gives "-".
static string Kb(string path) => File.Exists(path) ? $"{new FileInfo(path).Length / 1024.0:0.0} KB" : "-";

/// <summary>
/// Keeps the library's errors and warnings to print them at the end, in place of TorneRex's AppLogger.
/// </summary>
class ConsoleLogger : IAppLogger
{
    /// <summary>
    /// A ConcurrentQueue lets several threads enqueue at once and keeps the order of arrival.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new();

    public void Error(string message) => _lines.Enqueue("Помилка: " + message);
    public void Error(Exception ex, string message) => Error(message + " (" + ex.Message + ")");
    public void Error(ErrorReasons errorReason) => Error(errorReason.ToString());
    public void Error(Exception ex, ErrorReasons errorReason) => Error(ex, errorReason.ToString());
    public void Error(ImageMeta image, ErrorReasons errorReason) => Error(image.Name + ": " + errorReason);
    public void Error(Exception ex, ImageMeta image, ErrorReasons errorReason) => Error(ex, image.Name + ": " + errorReason);
    public void Warning(string message) => _lines.Enqueue("Увага: " + message);

    /// <summary>
    /// Printing leaves the queue as it is, so calling Print twice repeats every line.
    /// </summary>
    public void Print() => Console.Write(string.Concat(_lines.Select(line => line + Environment.NewLine)));

    /// <summary>Prints the line that ends the run and what was logged before it.</summary>
    public int Stop(string line)
    {
        Console.WriteLine(line);
        Print();
        return 1;
    }
}
