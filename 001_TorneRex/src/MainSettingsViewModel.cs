/*
 * Backs the settings screen by relaying bindable properties to the shared Settings and
 * FilterSettings objects and raising change notifications after each write. Folder choice goes
 * through the GetFolder command, whose string parameter names the folder property to change. The
 * folder settings pick the folder, then a validation pass turns the results into per-property
 * errors. Switching a persistent inference option off, or writing the GPU option, tells the image
 * processor to clean up its model sessions. Events from the image processor and the dialog view
 * model keep IsProcessing and the folder paths current until Dispose unsubscribes.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using Microsoft.ML.OnnxRuntime;
using System;
using System.Linq;
using System.Windows.Input;
using TorneRex.Properties;
using System.Windows.Markup;
using Settings = MetaCollect.Settings;

namespace TorneRex
{
    internal class MainSettingsViewModel : BaseViewModel
    {
        private readonly Settings _settings;
        private readonly FolderSettings _folderSettings; 
        private readonly ImageProcessor _imageProcessor;
        private readonly FilterSettings _filterSettings;
        private readonly DialogViewModelSingleton _dialogViewModel;
        private readonly GlobActionsViewModel _globActionsViewModel;

        bool _disposed = false;

        public MainSettingsViewModel(Settings settings, FolderSettings folderSettings, ImageProcessor imageProcessor,
            GlobActionsViewModel globActionsViewModel, FilterSettings filterSettings,
            DialogViewModelSingleton dialogViewModel)
        {
            _settings = settings;
            _folderSettings = folderSettings;   
            _imageProcessor = imageProcessor;
            _filterSettings = filterSettings;
            _globActionsViewModel = globActionsViewModel;   
            _dialogViewModel = dialogViewModel;
            // The command parameter is compared with nameof(ImagesFolder) and
            // nameof(ImagesBackupFolder); any other string does nothing.
            GetFolder = new RelayCommand<string>(SetFolder);
            _imageProcessor.OnProcessingChanged += OnProcessingChanged;
            _dialogViewModel.OnFinish += UpdateFoldersUI;
        }

        #region props

        public GlobActionsViewModel GlobActionsViewModel => _globActionsViewModel;
        

        public bool IsProcessing => _imageProcessor.IsProcessing;

        public ICommand GetFolder { get; }

        public string ImagesBackupFolder => _settings.BackupFolder;
        public string ImagesFolder => _settings.ImagesFolder;
        public string DeletedPhotosFolder => _settings.DeleteBackupFolder;

        /// <summary>
        /// Only the FirstSettings dialog finishing refreshes the three folder paths; any other
        /// dialog is ignored.
        /// </summary>
        public void UpdateFoldersUI(Dialogs dialogs)
        {
            switch (dialogs) {
                case Dialogs.FirstSettings:
                    OnPropertyChanged(nameof(ImagesBackupFolder));
                    OnPropertyChanged(nameof(ImagesFolder));
                    OnPropertyChanged(nameof(DeletedPhotosFolder));
                    break;
            }
        }

        public bool SaveDeletedPhotos
        {
            get => _settings.SaveDeletedPhotos;
            set
            {
                _settings.SaveDeletedPhotos = value;
                OnPropertyChanged(nameof(SaveDeletedPhotos));
            }
        }

        public bool SyncOnStartup
        {
            get => _settings.SyncOnStartup;
            set
            {
                _settings.SyncOnStartup = value;
                OnPropertyChanged(nameof(SyncOnStartup));
            }
        }

        public bool UsePersistenInferenceBgRemove
        {
            get => _filterSettings.UsePersistenInferenceBgRemove;
            set
            {
                // The session is cleaned up only on a true-to-false change; writing false again or
                // switching it on leaves the processor alone.
                if (_filterSettings.UsePersistenInferenceBgRemove && !value)
                {
                    _imageProcessor.CleanUpBGRemoveSession();
				}

                _filterSettings.UsePersistenInferenceBgRemove = value;
                OnPropertyChanged(nameof(UsePersistenInferenceBgRemove));
            }
        }

		public bool UsePersistenInferenceEnchance
		{
			get => _filterSettings.UsePersistenInferenceEnchance;
			set
			{
				if (_filterSettings.UsePersistenInferenceEnchance && !value)
				{
					_imageProcessor.CleanUpEnchanceSession();
				}

				_filterSettings.UsePersistenInferenceEnchance = value;
				OnPropertyChanged(nameof(UsePersistenInferenceEnchance));
			}
		}

		public bool UsePersistantInferenceColorCorrection
        {
            get => _filterSettings.UsePersistenInferenceAutoColorCorrection;
            set
            {
				if (_filterSettings.UsePersistenInferenceAutoColorCorrection && !value)
				{
					_imageProcessor.CleanUpAutocolorSession();
				}

				_filterSettings.UsePersistenInferenceAutoColorCorrection = value;
                OnPropertyChanged(nameof(UsePersistantInferenceColorCorrection));
            }
        }

        /// <summary>
        /// True when any ONNX Runtime execution provider name contains "CUDA", for example
        /// "CUDAExecutionProvider".
        /// </summary>
        public bool GPUComputationsVisible => OrtEnv.Instance().GetAvailableProviders().Any(provider => provider.Contains("CUDA"));

        public bool UseGPUComputations
        {
            get => _filterSettings.UseGPUComputation;
            set
            {
                _filterSettings.UseGPUComputation = value;
                // Every write cleans up all sessions, even one that leaves the value unchanged.
                _imageProcessor.CleanUpAllSessions();

                OnPropertyChanged(nameof(UseGPUComputations));
            }
        }

        public bool ProcessSameImages
        {
            get => _settings.ProcessSameImages;
            set
            {
                _settings.ProcessSameImages = value;
                OnPropertyChanged(nameof(ProcessSameImages));
            }
        }

		#endregion

		#region notify

		private void OnProcessingChanged()
        {
            OnPropertyChanged(nameof(IsProcessing));
        }

        #endregion

        #region folders

        private void SetFolder(string property)
        {
            if (string.IsNullOrEmpty(property))
                return;

            if (property == nameof(ImagesFolder))
            {
                _folderSettings.SetImagesFolder();
                ValidateFolders();

				OnPropertyChanged(nameof(ImagesFolder));
            }

            // Picking the backup folder also refreshes DeletedPhotosFolder together with the
            // backup path.
            if (property == nameof(ImagesBackupFolder))
            {
                _folderSettings.SetBackupFolder();
                ValidateFolders();

				OnPropertyChanged(nameof(ImagesBackupFolder));
                OnPropertyChanged(nameof(DeletedPhotosFolder));
            }
        }

        private void ValidateFolders()
        {
            var (isBackupCorrect, isImageFolderCorrect, isSameFolder) = _folderSettings.ValidateFolders();

			// Each check passes null when it succeeded and a resource message when it failed.
			SetError(nameof(ImagesBackupFolder),
				isBackupCorrect ? null : Resources.NoBackupFolder);
			SetError(nameof(ImagesFolder),
				isImageFolderCorrect ? null : Resources.NoImagesFolder);
			// Set after the backup-folder check, so when both folders are the same this message
			// replaces whatever that check set.
			if (isSameFolder)
				SetError(nameof(ImagesBackupFolder), Resources.SameFolder);
		}

        #endregion

        #region IDisposable

        /// <summary>
        /// Disposing also disposes the GlobActionsViewModel passed to the constructor, so this view
        /// model owns it. Unsubscribing drops the processor's and the dialog view model's
        /// references to this instance.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _imageProcessor.OnProcessingChanged -= OnProcessingChanged;
                _dialogViewModel.OnFinish -= UpdateFoldersUI;
                _globActionsViewModel.Dispose();
            }

            _disposed = true;
            base.Dispose(disposing);
        }

        #endregion
    }
}
