/*
 * Runs the first-run settings dialog, in which the user picks an images folder and a backup
 * folder. Each pick is validated at once, and the choice is validated again when the dialog
 * finishes. After that, the settings are saved in two stages, with a photo-list load and sync
 * between them. Progress events from ImagesStore drive a private LoadingViewModel, whose title
 * changes as each stage begins reporting. Dialog actions stay blocked while the async sequence
 * runs and are unblocked on every exit path. Dispose detaches every handler attached in the
 * constructor.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using TorneRex.Properties;
using Settings = MetaCollect.Settings;

namespace TorneRex
{
    internal class FirstSettingsViewModel : BaseViewModel
    {
        private readonly DialogViewModelSingleton _dialogViewModel;
        private readonly LoadingViewModel _loadingViewModel;
        private readonly Settings _settings;
        private readonly SettingsFactory _settingsFactory;
        private readonly ImagesStore _imagesStore;
        private readonly PhotoListService _photoListService;
        private readonly FolderSettings _folderSettings;
        private bool _disposed;

        public FirstSettingsViewModel(DialogViewModelSingleton dialogViewModel, Settings settings, SettingsFactory settingsFactory, ImagesStore imagesStore, PhotoListService photoListService, FolderSettings folderSettings)
        {
            _loadingViewModel = new(Resources.LoadingPhotoMeta);
            _dialogViewModel = dialogViewModel;
            _imagesStore = imagesStore;
            _settings = settings;
            _settingsFactory = settingsFactory;
            _photoListService = photoListService;
            _folderSettings = folderSettings;

            // The shared dialog object raises OnFinish for any dialog, so OnSaveFirstSettings
            // filters for its own dialog before doing anything.
            _dialogViewModel.OnFinish += OnSaveFirstSettings;

            GetFolder = new RelayCommand<string>(SetFolder);

            _imagesStore.OnImageMetaLoadPercentChanged += OnMetaPercentChanged;
            _imagesStore.OnImagesFoundedChanges += OnChangesFindPercentChanged;
            _imagesStore.OnImagesSyncPercentChanged += OnSyncPercentChanged;
        }

        public ICommand GetFolder { get; }

        public LoadingViewModel LoadingViewModel => _loadingViewModel;

        public string ImagesBackupFolder => _settings.BackupFolder;
        public string ImagesFolder => _settings.ImagesFolder;

        /// <summary>
        /// Runs validate, save base flag, load and sync, then save the first-backup flag. The first
        /// failure unblocks the actions and returns with the dialog still open. It is async void
        /// because it is an event handler.
        /// </summary>
        private async void OnSaveFirstSettings(Dialogs currentModal)
        {
            if (!_dialogViewModel.IsForCurrentViewModel(Dialogs.FirstSettings)) return;
            _dialogViewModel.BlockDialogActions(true);

            // Validates again here because the user may never have pressed a folder command.
            ValidateFolders();
            if (HasErrors)
            {
                _dialogViewModel.BlockDialogActions(false);
                return;
            }

            await SavesFolderSettings();
            if (HasErrors)
            {
                _dialogViewModel.BlockDialogActions(false);
                return;
            }

            // The outcome of this step is not inspected here; the HasErrors check that follows
            // reflects the settings save after it.
            await _photoListService.LoadAndSyncPhotoList(false);

            await SaveFirstSettings();
            if (HasErrors)
            {
                _dialogViewModel.BlockDialogActions(false);
                return;
            }

            _dialogViewModel.BlockDialogActions(false);
            _dialogViewModel.CloseDialog();
        }

        private async Task SavesFolderSettings()
        {
            _settings.BaseSettingsCompleted = true;

            await SaveSettingsWithErrorSet();
        }

        private async Task SaveFirstSettings()
        {
            _settings.FirstBackupCreated = true;

            await SaveSettingsWithErrorSet();
        }

        /// <summary>
        /// Both save stages report under one shared key, passing null on success and the message on
        /// failure. Each save result therefore replaces the previous one.
        /// </summary>
        private async Task SaveSettingsWithErrorSet()
        {
            bool saved = await _settingsFactory.SaveSettingsAsync(_settings);
            SetError(Resources.SettingsSavingErrorKey, saved ? null : Resources.SettingsSavingError);
        }

        /// <summary>
        /// The command parameter is the name of the bound property. Only "ImagesFolder" and
        /// "ImagesBackupFolder" act; null, empty or any other string does nothing.
        /// </summary>
        private void SetFolder(string? property)
        {
            if (string.IsNullOrEmpty(property))
                return;
            if (property == nameof(ImagesFolder))
            {
                _folderSettings.SetImagesFolder();
                // Both folders are revalidated, not only the one just picked, because the
                // same-folder check depends on the pair.
                ValidateFolders();
                OnPropertyChanged(nameof(ImagesFolder));
            }
            if (property == nameof(ImagesBackupFolder))
            {
                _folderSettings.SetBackupFolder();
                ValidateFolders();
                OnPropertyChanged(nameof(ImagesBackupFolder));
            }
        }

        private void ValidateFolders()
        {
            var (isValidBackupFolder, isValidImageFolder, isSameFolder) = _folderSettings.ValidateFolders();

            SetError(nameof(ImagesBackupFolder), isValidBackupFolder ? null : Resources.NoBackupFolder);
            SetError(nameof(ImagesFolder), isValidImageFolder ? null : Resources.NoImagesFolder);
            // The same-folder error is set last on the backup key, so it overrides any "no backup
            // folder" message set just above.
            if (isSameFolder)
                SetError(nameof(ImagesBackupFolder), Resources.SameFolder);
        }

        private void OnMetaPercentChanged(int percent)
        {
            _loadingViewModel.LoadingPercent = percent;
        }

        /// <summary>
        /// A percent of 0 leaves the previous title in place. The title switches only once this
        /// stage actually reports progress.
        /// </summary>
        private void OnChangesFindPercentChanged(int percent)
        {
            if (percent > 0)
            {
                _loadingViewModel.LoadingTitle = Resources.FindingChanges;
            }
            _loadingViewModel.LoadingPercent = percent;
        }

        private void OnSyncPercentChanged(int percent)
        {
            if (percent > 0)
            {
                _loadingViewModel.LoadingTitle = Resources.LoadingPhotoCopy;
            }
            _loadingViewModel.LoadingPercent = percent;
        }

        /// <summary>
        /// The _disposed guard makes repeated calls harmless. Unsubscribing stops the longer-lived
        /// dialog and store objects from calling back into a disposed view model.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _dialogViewModel.OnFinish -= OnSaveFirstSettings;
                _imagesStore.OnImageMetaLoadPercentChanged -= OnMetaPercentChanged;
                _imagesStore.OnImagesFoundedChanges -= OnChangesFindPercentChanged;
                _imagesStore.OnImagesSyncPercentChanged -= OnSyncPercentChanged;
                _loadingViewModel.Dispose();
            }

            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
