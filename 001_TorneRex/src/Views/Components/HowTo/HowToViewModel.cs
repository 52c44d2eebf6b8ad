/*
 * Holds no state; its only member guards Dispose so repeated calls do nothing.
 */
namespace TorneRex
{
    class HowToViewModel : BaseViewModel
    {
        private bool _disposed;
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
