/*
 * Passes the smoothing switch and the smoothing factor straight through to QuantizeSettings and
 * raises a change notification on each write, so a bound view stays in sync.
 */
using MetaCollect;

namespace TorneRex
{
    internal class QuantizeSettingsViewModel : BaseViewModel
    {
        private readonly QuantizeSettings _quantizeSettings;

        private bool _disposed;

        public QuantizeSettingsViewModel(QuantizeSettings quantizeSettings)
        {
            _quantizeSettings = quantizeSettings;
        }

        public bool SmoothEnabled
        {
            get => _quantizeSettings.SmoothEnabled;
            set
            {
                _quantizeSettings.SmoothEnabled = value;
                OnPropertyChanged(nameof(SmoothEnabled));
            }
        }
        public double SmoothFactor
        {
            get => _quantizeSettings.SmoothFactor;
            set
            {
                _quantizeSettings.SmoothFactor = value;
                OnPropertyChanged(nameof(SmoothFactor));
            }
        }

        /// <summary>
        /// The guard flag lets repeated Dispose calls return before they reach base.Dispose again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
