/*
 * Tests that settings written by the factory load back into a fresh factory with the same values,
 * that each save raises the change event once, and that an unreadable filter-settings file is
 * replaced by defaults with one logged error.
 */
using System.Drawing;

namespace MetaCollect.Tests;

public class SettingsFactoryTests
{
    [Fact]
    public async Task SavedSettingsLoadBackAndEachSaveIsAnnounced()
    {
        using var library = new Library();
        // The constructor's load already wrote both settings files.
        Assert.True(File.Exists(Settings.CurrentSettings));
        Assert.True(File.Exists(Settings.FilterSettings));
        int changes = 0;
        library.SettingsFactory.SettingsChanged += () => changes++;
        library.Settings.SaveDeletedPhotos = false;
        library.FilterSettings.Sharp.Enabled = true;
        library.FilterSettings.ColorCorrection.ColorCorrectionRedChannel.SaturationValue = 150;
        library.FilterSettings.Reframe.AspectRatioSize = new Size(4, 3);
        library.FilterSettings.GlobalExcludes.ExcludeSizes.Add(new ExcludeSize(10, 20, ExludeSizeComparsionType.Less, ["a.jpg"]));

        Assert.True(await library.SettingsFactory.SaveSettingsAsync(library.Settings));
        Assert.True(await library.SettingsFactory.SaveSettingsAsync(library.FilterSettings));
        // A new factory reads the files from disk, so the values cannot come from the first
        // factory's objects.
        var (settings, filterSettings) = await new SettingsFactory(library.Logger).LoadOrCreateSettingsAsync();

        Assert.Equal(2, changes);
        Assert.Equal(library.Settings.ImagesFolder, settings.ImagesFolder);
        Assert.False(settings.SaveDeletedPhotos);
        Assert.True(filterSettings.Sharp.Enabled);
        Assert.Equal(150, filterSettings.ColorCorrection.ColorCorrectionRedChannel.SaturationValue);
        Assert.Equal(new Size(4, 3), filterSettings.Reframe.AspectRatioSize);
        var exclude = Assert.Single(filterSettings.GlobalExcludes.ExcludeSizes);
        Assert.Equal((10, 20, ExludeSizeComparsionType.Less, "a.jpg"), (exclude.Height, exclude.Width, exclude.ComparsionType, Assert.Single(exclude.ExcludeNames)));
    }

    [Fact]
    public async Task UnreadableSettingsAreReplacedWithDefaults()
    {
        using var library = new Library();
        library.FilterSettings.Sharp.Enabled = true;
        await library.SettingsFactory.SaveSettingsAsync(library.FilterSettings);
        // Invalid JSON overwrites the filter settings that were just saved.
        File.WriteAllText(Settings.FilterSettings, "{ broken");

        var (_, filterSettings) = await library.SettingsFactory.LoadOrCreateSettingsAsync();

        Assert.False(filterSettings.Sharp.Enabled);
        Assert.Single(library.Logger.Errors);
        // The file is written again with the defaults, so it has a "Sharp" key once more.
        Assert.Contains("\"Sharp\"", File.ReadAllText(Settings.FilterSettings));
    }
}
