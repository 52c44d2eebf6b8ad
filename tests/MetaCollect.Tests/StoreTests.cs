/*
 * Tests for the image store and loader: syncing copies new and changed photos to the backup folder
 * and moves deleted ones into a separate folder. The state file records the photos; new files can
 * be added, and reprocess marks spread to identical copies. A corrupt state stops the sync until a
 * forced or unsafe reload rebuilds it, and unreadable files get their own error reasons. Each test
 * lays out files, syncs, then changes the folder and runs a restarted store to imitate the
 * program's next start.
 */
using Newtonsoft.Json;

namespace MetaCollect.Tests;

public class StoreTests
{
    [Fact]
    public async Task SyncCopiesNewAndChangedPhotosToBackupAndMovesDeletedAside()
    {
        using var library = new Library();
        Draw.Photo(library.ImagePath("a.jpg"));
        Draw.Photo(library.ImagePath("b.png"));
        Draw.Photo(library.ImagePath("c.jpg"));
        await library.LoadAndSyncAsync();

        Assert.Equal(["a.jpg", "b.png", "c.jpg"], Directory.GetFiles(library.Settings.BackupFolder).Select(Path.GetFileName).Order());
        // The state file is a JSON list with one entry per photo.
        Assert.Equal(3, JsonConvert.DeserializeObject<List<ImageMeta>>(File.ReadAllText(Settings.LastPhotoState))!.Count);

        // the next start: c.jpg changed, b.png deleted, d.png added
        Draw.Photo(library.ImagePath("c.jpg"), 120, 90);
        File.Delete(library.ImagePath("b.png"));
        Draw.Photo(library.ImagePath("d.png"));
        // A new store has to load the state file and the folder again to see the changes made on
        // disk.
        library.Restart();
        await library.Store.LoadCurrentAndPreviousPhotosAsync();
        await library.Store.SyncChangesAsync();

        Assert.Equal(["a.jpg", "c.jpg", "d.png"], library.Store.PreviousImages.Select(i => i.Name).Order());
        Assert.Equal(["a.jpg", "c.jpg", "d.png"], Directory.GetFiles(library.Settings.BackupFolder).Select(Path.GetFileName).Order());
        // The changed c.jpg is copied over its old backup.
        Assert.Equal(File.ReadAllBytes(library.ImagePath("c.jpg")), File.ReadAllBytes(library.BackupPath("c.jpg")));
        Assert.Equal(120, library.Photo("c.jpg").Meta.Width);
        // The deleted b.png leaves the backup folder and is moved to the delete-backup folder.
        Assert.True(File.Exists(Path.Combine(library.Settings.DeleteBackupFolder, "b.png")));
    }

    [Fact]
    public async Task NewImagesAreCopiedIntoTheFoldersOnceAndOnlyIfTheyAreImages()
    {
        using var library = new Library();
        Draw.Photo(library.ImagePath("a.jpg"));
        await library.LoadAndSyncAsync();
        string dropped = Path.Combine(library.Root, "dropped", "new.png");
        Draw.Photo(dropped);
        string text = Path.Combine(library.Root, "dropped", "notes.txt");
        File.WriteAllText(text, "not an image");

        // The file from outside is copied in; the text file is skipped because it is not an image,
        // and a.jpg is skipped because it is already in the store.
        var added = await library.Store.AddNewImagesToStore([dropped, text, library.ImagePath("a.jpg")]);
        var again = await library.Store.AddNewImagesToStore([dropped]);

        Assert.Equal("new.png", Assert.Single(added).Name);
        // Adding the same file a second time returns nothing.
        Assert.Empty(again);
        Assert.True(File.Exists(library.ImagePath("new.png")));
        Assert.True(File.Exists(library.BackupPath("new.png")));
        // The state file is saved with the new photo.
        Assert.Contains("new.png", File.ReadAllText(Settings.LastPhotoState));
    }

    [Fact]
    public async Task ReprocessMarksFollowTheSameImageCopiesWhenThatIsOn()
    {
        using var library = new Library();
        Draw.Photo(library.ImagePath("a.jpg"));
        File.Copy(library.ImagePath("a.jpg"), library.ImagePath("copy.jpg"));
        Draw.Photo(library.ImagePath("other.jpg"), 90, 60);
        // A file with an image extension but text content, which the load cannot read.
        File.WriteAllText(library.ImagePath("broken.jpg"), "not an image");
        await library.LoadAndSyncAsync();

        // With same-image processing on, marking a photo also marks its byte copy; unmarking
        // clears both.
        library.Store.MarkToReprocess(library.Photo("a.jpg"));
        Assert.True(library.Photo("copy.jpg").IsNeedToReprocess);
        Assert.False(library.Photo("other.jpg").IsNeedToReprocess);
        library.Store.UnmarkForReprocess(library.Photo("a.jpg"));
        Assert.False(library.Photo("copy.jpg").IsNeedToReprocess);

        // With the setting off, only the named photo is marked.
        library.Settings.ProcessSameImages = false;
        library.Store.MarkToReprocess(library.Photo("a.jpg"));
        Assert.True(library.Photo("a.jpg").IsNeedToReprocess);
        Assert.False(library.Photo("copy.jpg").IsNeedToReprocess);

        library.Store.MarkAllToReprocess();
        Assert.True(library.Photo("other.jpg").IsNeedToReprocess);
        // Marking all skips the unreadable file.
        Assert.False(library.Photo("broken.jpg").IsNeedToReprocess);
    }

    [Fact]
    public async Task CorruptStateStopsTheSyncAndUnsafeRestoreRebuildsItFromTheFolders()
    {
        using var library = new Library();
        Draw.Photo(library.ImagePath("same.jpg"));
        Draw.Photo(library.ImagePath("processed.jpg"));
        await library.LoadAndSyncAsync();
        // processed.jpg changes after the sync, so it no longer matches its backup and acts as a
        // processed photo.
        Draw.Photo(library.ImagePath("processed.jpg"), 100, 100);
        Draw.Photo(library.ImagePath("new.jpg"));
        // Invalid JSON in the state file forces a critical load error on the next start.
        File.WriteAllText(Settings.LastPhotoState, "{ not json");

        library.Restart();
        await library.Store.LoadCurrentAndPreviousPhotosAsync();
        await library.Store.SyncChangesAsync();
        Assert.True(library.Store.CriticalStateLoadError);
        // While the state is in error, the sync copies nothing, so new.jpg gets no backup.
        Assert.False(File.Exists(library.BackupPath("new.jpg")));

        // the folders hold different images: nothing to restore from
        Assert.False(await library.Store.UnsafeStateRestore());
        File.Delete(library.ImagePath("new.jpg"));
        Assert.True(await library.Store.UnsafeStateRestore());
        Assert.False(library.Store.IsAnyLoadError);

        // A photo equal to its backup is restored as unprocessed; one that differs is restored as
        // processed, with the hash of its current file.
        Assert.Null(library.Photo("same.jpg").LastProcessed);
        Assert.NotNull(library.Photo("processed.jpg").LastProcessed);
        Assert.Equal(library.Photo("processed.jpg").Meta.ProcessedImageHash,
            await library.ImageHelper.ImageLoadersSavers.GetImageHashAsync(library.ImagePath("processed.jpg")));
        Assert.Equal(2, JsonConvert.DeserializeObject<List<ImageMeta>>(File.ReadAllText(Settings.LastPhotoState))!.Count);
    }

    [Fact]
    public async Task AForcedReloadOfAReadableStateUsesItAndKeepsTheBackup()
    {
        using var library = new Library();
        Draw.Photo(library.ImagePath("a.jpg"));
        await library.LoadAndSyncAsync();
        library.FilterSettings.Sharp.Enabled = true;
        await library.Processor.ProcessImagesAsync();
        string state = File.ReadAllText(Settings.LastPhotoState);
        // The state is corrupted only for the next load; its text is kept to be written back
        // below.
        File.WriteAllText(Settings.LastPhotoState, "{ not json");
        library.Restart();
        await library.Store.LoadCurrentAndPreviousPhotosAsync();

        File.WriteAllText(Settings.LastPhotoState, state);
        // The forced reload and sync read the rewritten state, so the processed flag comes back
        // and the image keeps its processed content apart from the backup.
        await library.Store.LoadCurrentAndPreviousPhotosAsync(true);
        await library.Store.SyncChangesAsync(true);

        Assert.False(library.Store.IsAnyLoadError);
        Assert.True(library.Photo("a.jpg").IsProcessed);
        Assert.NotEqual(File.ReadAllBytes(library.ImagePath("a.jpg")), File.ReadAllBytes(library.BackupPath("a.jpg")));
    }

    [Fact]
    public async Task UnsafeSyncOverACorruptStateClearsTheErrorAndSyncsTheFolder()
    {
        using var library = new Library();
        Draw.Photo(library.ImagePath("a.jpg"));
        await library.LoadAndSyncAsync();
        Draw.Photo(library.ImagePath("new.jpg"));
        File.WriteAllText(Settings.LastPhotoState, "{ not json");
        library.Restart();
        await library.Store.LoadCurrentAndPreviousPhotosAsync();

        // The forced load and sync go ahead without a readable state: the error clears, new.jpg is
        // backed up and the state is written with both photos.
        await library.Store.LoadCurrentAndPreviousPhotosAsync(true);
        await library.Store.SyncChangesAsync(true);

        Assert.False(library.Store.IsAnyLoadError);
        Assert.True(File.Exists(library.BackupPath("new.jpg")));
        Assert.Equal(2, JsonConvert.DeserializeObject<List<ImageMeta>>(File.ReadAllText(Settings.LastPhotoState))!.Count);
    }

    [Fact]
    public async Task UnreadableFilesGetTheirErrorReasonAndTheOthersAreStillProcessed()
    {
        using var library = new Library();
        File.WriteAllText(library.ImagePath("broken.jpg"), "not an image");
        string gif = Path.Combine(library.Root, "a.gif");
        File.WriteAllText(gif, "GIF89a");

        // A null second argument loads the folder with no previous state to compare against.
        var photos = await library.ImagesLoader.GetPhotoMetaAsync(library.Settings.ImagesFolder, null);

        Assert.Equal(ErrorReasons.MetaLoadError, photos["broken.jpg"].ErrorReason);
        Assert.Equal(ErrorReasons.WrongFormat, (await library.ImagesLoader.GetSinglePhotoAsync(new FileInfo(gif))).ErrorReason);
        // Hashing a file that does not exist returns null.
        Assert.Null(await library.ImageHelper.ImageLoadersSavers.GetImageHashAsync(Path.Combine(library.Root, "missing.jpg")));

        Draw.Photo(library.ImagePath("good.jpg"));
        await library.LoadAndSyncAsync();
        await library.Processor.ProcessImagesAsync();
        // The unreadable file ends with a convert error when processed, and the good photo is
        // still processed in the same run.
        Assert.Equal(ErrorReasons.ConvertError, library.Photo("broken.jpg").ErrorReason);
        Assert.True(library.Photo("good.jpg").IsProcessed);
    }
}
