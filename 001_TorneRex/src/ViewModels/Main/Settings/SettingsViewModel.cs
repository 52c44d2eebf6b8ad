namespace TorneRex
{
    using CommunityToolkit.Mvvm.Input;

    internal class SettingsViewModel : BaseViewModel
    {
        private readonly MainSettingsViewModel _baseSettings;

        /// <summary>Значение, указывающее, был ли объект удален.</summary>
        private bool _disposed;

        public SettingsViewModel(MainSettingsViewModel baseSettings)
        {
            _baseSettings = baseSettings;
        }

        public MainSettingsViewModel BaseSettings
        {
            get { return _baseSettings; }
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _baseSettings.Dispose();
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
