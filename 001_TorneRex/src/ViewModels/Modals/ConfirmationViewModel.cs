namespace TorneRex
{
    internal class ConfirmationViewModel : BaseViewModel
    {
        /// <summary>Значение, указывающее, был ли объект удален.</summary>
        private bool _disposed;

        private string _message = string.Empty;

        public string Message
        {
            get
            {
                return _message;
            }

            set
            {
                _message = value;

                OnPropertyChanged(nameof(Message));
            }
        }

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
