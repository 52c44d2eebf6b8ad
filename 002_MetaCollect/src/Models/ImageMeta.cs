/*
 * Describes one image file for a bound view: its name, path, size and processing state. Each state
 * setter raises PropertyChanged, also for the computed flags that depend on it, so listeners see
 * those refresh too. The computed flags carry JsonIgnore and are left out of serialised output.
 */
using Newtonsoft.Json;
using SkiaSharp;
using System.ComponentModel;

namespace MetaCollect
{   
    public class ImageMeta : INotifyPropertyChanged
    {
        private DateTime? _lastProcessed;
        private bool _isNeedToReprocess;
        private bool _isProcessingNow;
        private ErrorReasons? _errorReason; 

        [JsonIgnore]
        private bool _isLoadingPreview;

        /// <summary>
        /// Null while nothing is subscribed; OnPropertyChanged uses a null-conditional call, so
        /// raising it with no listeners does nothing.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;        

        public ImageMeta(string name, string fullPath, string extension, long byteSize)
        {
            Name = name;            
            FullPath = fullPath;
            Extension = extension;
            ByteSize = byteSize;
        }

        public string Name { get; set; }
        public string Extension { get; set; }
        public string FullPath { get; set; }

        public long ByteSize { get; set; }

        /// <summary>
        /// Raises a FullPath notification without changing any value, so listeners re-read
        /// FullPath, for example after the file behind it is replaced.
        /// </summary>
        public void PhotoPropertyChanged()
        {
            OnPropertyChanged(nameof(FullPath));
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DateTime? LastProcessed
        {
            get => _lastProcessed;
            // Notifies on every assignment, even of an unchanged value, and also notifies
            // IsProcessed because that flag reads LastProcessed.
            set
            {
                _lastProcessed = value;
                OnPropertyChanged(nameof(LastProcessed));
                OnPropertyChanged(nameof(IsProcessed));
            }
        }

        public bool IsNeedToReprocess
        {
            get => _isNeedToReprocess;
            set
            {
                _isNeedToReprocess = value;
                OnPropertyChanged(nameof(IsNeedToReprocess));
            }
        }

        public bool IsProcessingNow
        {
            get => _isProcessingNow;
            set
            {
                _isProcessingNow = value;
                OnPropertyChanged(nameof(IsProcessingNow));
            }
        }

        public ErrorReasons? ErrorReason
        {
            get => _errorReason;
            // Setting an error also changes IsError and IsProcessed, so both are announced
            // alongside ErrorReason.
            set
            {
                _errorReason = value;
                OnPropertyChanged(nameof(ErrorReason));
                OnPropertyChanged(nameof(IsError));
                OnPropertyChanged(nameof(IsProcessed));
            }
        }

        [JsonIgnore]
        public bool IsLoadingPreview
        {
            get => _isLoadingPreview;
            set
            {
                _isLoadingPreview = value;
                OnPropertyChanged(nameof(IsLoadingPreview));
            }
        }

        public DetailedImageMeta Meta { get; set; }

        #region Readonly properties

        [JsonIgnore]
        public bool IsError
        {
            get { return ErrorReason.HasValue; }
        }

        /// <summary>
        /// True only for the three load-stage reasons; processing errors such as BgCriticalError
        /// leave it false.
        /// </summary>
        [JsonIgnore]
        public bool IsLoadingError
        {
            get
            {
                return ErrorReason == ErrorReasons.HashLoadError ||
                    ErrorReason == ErrorReasons.WrongFormat ||
                    ErrorReason == ErrorReasons.MetaLoadError;
            }
        }

        /// <summary>
        /// Requires both a timestamp and no error, e.g. LastProcessed set with ErrorReason =
        /// TempLoadError yields false.
        /// </summary>
        [JsonIgnore]
        public bool IsProcessed => LastProcessed.HasValue && !IsError;

        #endregion
    }

      
}
