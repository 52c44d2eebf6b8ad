/*
 * Binds the watermark settings panel straight to a WatermarkSettings object: each setter writes
 * into it and raises its own change. A file is chosen through a WinForms OpenFileDialog filtered
 * by ImageHelper's image patterns, and then every property derived from the path is re-raised.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;

namespace TorneRex
{
    class WatermarkSettingsViewModel : BaseViewModel
    {
        private readonly WatermarkSettings _watermarkSettings;
        private readonly ImageHelper _imageHelper;

        public WatermarkSettingsViewModel(WatermarkSettings watermarkSettings, ImageHelper imageHelper)
        {
            _watermarkSettings = watermarkSettings;
            _imageHelper = imageHelper;
            SelectWatermark = new RelayCommand(SelectFile);
        }

        public ICommand SelectWatermark { get; }
        public string WatermarkPath => _watermarkSettings.Path;
        /// <summary>
        /// Requires the file to exist, while IsShowWatermarkPreview needs only a non-empty path, so
        /// a path to a missing file shows the preview and the not-selected message together.
        /// </summary>
        public bool IsSelected => !string.IsNullOrEmpty(_watermarkSettings.Path) && File.Exists(_watermarkSettings.Path);
        public string NotSelectedMessage => !IsSelected ? "Зображення водяного знаку не обране" : "";

        public List<Option> Positions => WatermarkPostionOptions.Positions;

        public Option Selected
        {
            get => WatermarkPostionOptions.Find(_watermarkSettings.Position);
            set
            {
                // Option.Value is cast to WatermarkPosition; the getter maps back through
                // WatermarkPostionOptions.Find.
                _watermarkSettings.Position = (WatermarkPosition)value.Value;
                OnPropertyChanged(nameof(Selected));
            }
        }
        public bool IsShowWatermarkPreview => !string.IsNullOrEmpty(_watermarkSettings.Path);
        public double Opacity {
            get => _watermarkSettings.Opacity;
            set { 
                // Stored as given; this class enforces no range on opacity or size percent.
                _watermarkSettings.Opacity = value;
                OnPropertyChanged(nameof(Opacity));
            }
        }
        public int SizePercent
        {
            get => _watermarkSettings.SizePercent;
            set
            {
                _watermarkSettings.SizePercent = value;
                OnPropertyChanged(nameof(SizePercent));
            }
        }

        private void SelectFile() {
            var patterns = _imageHelper.GetFormatsPatterns();
            // Patterns are joined for the filter, e.g. "*.png" and "*.jpg" give "*.png;*.jpg",
            // used in the label and as the match part after the '|'.
            var filterString = string.Join(";", patterns);

            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Multiselect = false;
                dialog.Filter = $"Зображення ({filterString})|{filterString}";
                var result = dialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    _watermarkSettings.Path = dialog.FileName;
                }
            }
            // Raised even when the dialog is cancelled; the old path stays and the values don't
            // change.
            OnPropertyChanged(nameof(WatermarkPath));
            OnPropertyChanged(nameof(IsSelected));
            OnPropertyChanged(nameof(NotSelectedMessage));
            OnPropertyChanged(nameof(IsShowWatermarkPreview));
        }


        private bool _disposed;

        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
