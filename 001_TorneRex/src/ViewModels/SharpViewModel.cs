/*
 * Exposes the sharpening level from SharpSettings as a bindable property, writing it through and
 * raising a change notification on each set.
 */
using MetaCollect;

namespace TorneRex
{
    internal class SharpViewModel : BaseViewModel
    {
        private readonly SharpSettings _sharpSettings;

        private bool _disposed;

        public SharpViewModel(SharpSettings sharpSettings)
        {
            _sharpSettings = sharpSettings;
        }

        public double SharpLevel
        {
            get => _sharpSettings.SharpLevel;
            set
            {
                _sharpSettings.SharpLevel = value;
                OnPropertyChanged(nameof(SharpLevel));
            }
        }

        /// <summary>
        /// The guard flag makes repeated disposal a no-op.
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
