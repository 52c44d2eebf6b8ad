using Newtonsoft.Json;

namespace MetaCollect
{
    /// <summary>
    /// Loads, creates and saves the main and the filter settings as json files in <see cref="Settings.CurrentSettingsFolder"/>.
    /// </summary>
    public class SettingsFactory
    {
        private readonly IAppLogger _appLogger;

        public event Action? SettingsChanged;

        public SettingsFactory(IAppLogger appLogger)
        {
            _appLogger = appLogger;
        }

        /// <summary>
        /// Loads both settings files, or creates and saves them with defaults when they are absent or unreadable.
        /// </summary>
        public async Task<(Settings, FilterSettings)> LoadOrCreateSettingsAsync()
        {
            // Creating TempFolder also creates CurrentSettingsFolder, its parent, before any file
            // is read or written.
            Directory.CreateDirectory(Settings.TempFolder);
            Settings settings = await LoadOrCreateAsync(Settings.CurrentSettings, () => new Settings());
            FilterSettings filterSettings = await LoadOrCreateAsync(Settings.FilterSettings, () => new FilterSettings());
            return (settings, filterSettings);
        }

        public Task<bool> SaveSettingsAsync(Settings settings) => SaveAsync(settings, Settings.CurrentSettings);

        public Task<bool> SaveSettingsAsync(FilterSettings filterSettings) => SaveAsync(filterSettings, Settings.FilterSettings);

        private async Task<T> LoadOrCreateAsync<T>(string path, Func<T> createDefault)
        {
            // A missing file, a file that fails to parse and a file holding JSON null all end the
            // same way. The defaults are saved over the file, and its previous content is lost.
            if (File.Exists(path))
            {
                try
                {
                    T? loaded = JsonConvert.DeserializeObject<T>(await File.ReadAllTextAsync(path));
                    if (loaded != null)
                        return loaded;
                }
                catch (Exception ex)
                {
                    _appLogger.Error(ex, "Не вдалося прочитати налаштування " + path + ". Буде створено налаштування за замовчуванням.");
                }
            }
            T created = createDefault();
            await SaveAsync(created, path);
            return created;
        }

        /// <summary>
        /// Saves settings to a json file in a safe way, through a temp file.
        /// </summary>
        /// <returns>Whenever the save operation is successful</returns>
        private async Task<bool> SaveAsync<T>(T settings, string path)
        {
            string tempPath = FileOperations.CreateTempFilePath(path);
            try
            {
                Directory.CreateDirectory(Settings.CurrentSettingsFolder);
                await File.WriteAllTextAsync(tempPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
                // File.Replace needs an existing destination, so the first save moves the temp
                // file instead. Writing to the temp file first means a failed write leaves the old
                // file intact.
                if (File.Exists(path))
                    File.Replace(tempPath, path, null);
                else
                    File.Move(tempPath, path);
                // Raised only after the file is in place. A failed save never raises it.
                SettingsChanged?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                _appLogger.Error(ex, "Помилка збереження налаштувань " + path);
                return false;
            }
            finally
            {
                // After a successful save, the temp file has already been moved or replaced. This
                // removes what a failed save left behind.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }
    }
}
