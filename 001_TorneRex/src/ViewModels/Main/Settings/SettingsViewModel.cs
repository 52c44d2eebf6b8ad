namespace TorneRex
{
    using CommunityToolkit.Mvvm.Input;

    /// <summary>
    /// Wraps the main settings view model and owns it, so disposing this instance disposes it too.
    /// </summary>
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

        /// <summary>Позволяет получить немедленное удаление всех внутренних выделенных ресурсов.</summary>
        /// <param name="disposing">
        /// <see langword="true" />, чтобы освободить выделенные ресурсы;
        /// вызывается из метода Finalize, то запись <see langword="false" />.
        /// </param>
        /// <remarks>
        /// В методе <paramref name="disposing" /> Dispose(Boolean), которое можно безопасно из <see langword="true" />
        /// , напрямую или опосредованно ссылаться на любые ссылаться на
        /// управляемой объекты. Dispose(Boolean) методу можно вызвать из объекта
        /// Finalize методу.  В среды выполнения языка, если Dispose(Boolean) метода
        /// от метода объекта Finalize, ссылки на другие объекты не являются допустимыми.  Если
        /// <paramref name="disposing" />, метод может вернуть программному коду пользователя.  В противном случае произойдет
        /// разрушен процесс.
        ///
        /// Базовый класс должен вызывать <paramref name="disposing" /> откуда-нибудь в <see cref="Dispose(Boolean)" /> метод реализации.
        /// </remarks>
        protected override void Dispose(bool disposing)
        {
            // A second call returns here, so the wrapped settings view model is disposed at most
            // once.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Released only when disposing is true. On the finalizer path the wrapped object
                // is left alone.
                _baseSettings.Dispose();
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
