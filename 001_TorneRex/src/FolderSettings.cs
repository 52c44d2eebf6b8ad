/*
 * Manages the images and backup folders stored in Settings. The user picks each folder through a
 * folder browser, and a chosen path gets a suffix when it equals the other folder.
 * CheckFoldersOnStartup runs the existence check before the same-folder check and reports problems
 * only through its two events, and only once BaseSettingsCompleted is true. ValidateFolders
 * instead returns flags and creates a missing backup folder.
 */
using MetaCollect;
using System;
using System.IO;
using System.Windows.Forms;

namespace TorneRex
{
    internal class FolderSettings
    {
        private readonly Settings _settings;
        public event Action OnSameFolderDetected;
        public event Action OnFoldersChangedOrDeleted;

        public FolderSettings(Settings settings)
        {
            _settings = settings;
        }

        public void CheckFoldersOnStartup()
        {
            CheckFoldersExist();
            CheckFoldersIsSame();
        }

        public void SetImagesFolder()
        {
            var path = SelectFolder();

            if (path == null)
                return;

            // This keeps the two folders apart: picking D:\Photos when the backup folder is
            // D:\Photos stores D:\Photos_images, a folder that is not created here.
            if (path == _settings.BackupFolder)
            {
                path += "_images";
            }

            _settings.ImagesFolder = path;
        }

        public void SetBackupFolder()
        {
            var path = SelectFolder();

            if (path == null)
                return;

            if (path == _settings.ImagesFolder)
            {
                path += "_backup";
            }

            _settings.BackupFolder = path;
        }

        /// <summary>
        /// The backup folder is created when missing, but the images folder is only checked.
        /// isSameFolder compares the two paths as exact, case-sensitive strings.
        /// </summary>
        public (bool isBackupFolderValid, bool isImagesFolderValid, bool isSameFolder) ValidateFolders()
        {
            var isBackupFolderValid = CheckFolder(_settings.BackupFolder);

            if (!isBackupFolderValid)
            {
                Directory.CreateDirectory(_settings.BackupFolder);
                isBackupFolderValid = Directory.Exists(_settings.BackupFolder);
            }

            var isImagesFolderValid = CheckFolder(_settings.ImagesFolder);
            return (isBackupFolderValid, isImagesFolderValid, _settings.ImagesFolder == _settings.BackupFolder);
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or the selected path does not exist, and both
        /// setters then leave the settings unchanged.
        /// </summary>
        private string SelectFolder()
        {
            using var dialog = new FolderBrowserDialog();

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var path = dialog.SelectedPath;
                if (!Directory.Exists(path))
                {
                    return null;
                }
                else
                {
                    return path;
                }
            }
            return null;
        }

        private bool CheckFolder(string path)
        {
            return !string.IsNullOrEmpty(path) && Directory.Exists(path);
        }

        private void CheckFoldersIsSame()
        {
            // Until BaseSettingsCompleted is true, this check raises nothing.
            if (!_settings.BaseSettingsCompleted)
                return;

            if (_settings.ImagesFolder == _settings.BackupFolder)
            {
                OnSameFolderDetected?.Invoke();
            }
        }

        private void CheckFoldersExist()
        {
            if (!_settings.BaseSettingsCompleted)
                return;

            var backupFolderExists = CheckFolder(_settings.BackupFolder);
            var imagesFolderExits = CheckFolder(_settings.ImagesFolder);

            // One event covers both folders, and a single missing folder is enough to raise it.
            if (!backupFolderExists || !imagesFolderExits)
            {
                OnFoldersChangedOrDeleted?.Invoke();
            }
        }
    }
}
