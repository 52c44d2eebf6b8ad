namespace TorneRex
{
    using System.Threading.Tasks;
    using System.Windows.Input;

    using CommunityToolkit.Mvvm.Input;

    using MetaCollect;

    /// <summary>
    /// Turns ImagesStore critical-state and empty-list events into bindable flags and messages for
    /// a modal. It also offers the restore and sync commands.
    /// </summary>
    internal class CriticalStateHelperViewModelSingleton : BaseViewModel
    {
        private readonly ImagesStore _imagesStore;

        private readonly Settings _settings;

        private readonly PhotoListService _photoListService;

        /// <summary>Значение, указывающее, был ли объект удален.</summary>
        private bool _disposed;

        public CriticalStateHelperViewModelSingleton(ImagesStore imagesStore, Settings settings,
            PhotoListService photoListService)
        {
            _imagesStore = imagesStore;
            _settings = settings;
            _photoListService = photoListService;

            // These handlers are removed in Dispose. Until then the store holds a reference to
            // this view model.
            _imagesStore.OnCriticalStateActions += OnCriticalAction;
            _imagesStore.OnPotentialEmptyLists += OnPotentialEmptyList;
            UnsafeRestore = new AsyncRelayCommand(MakeRestore);
            UnsafeSync = new AsyncRelayCommand(MakeUnsafeSync);
        }

        public ICommand UnsafeRestore { get; }

        public ICommand UnsafeSync { get; }

        public bool IsStateRestoreFail { get; private set; }

        public bool IsCriticalLoadProblem { get; private set; }

        public bool IsCriticalSaveProblem { get; private set; }

        public bool IsPotentialEmptyPrevList { get; private set; }

        public bool IsPotentialEmptyCurrentList { get; private set; }

        public bool ActiveRestoreSuggest
        {
            // A restore is suggested when either the previous or the current list may be empty.
            get { return IsPotentialEmptyPrevList || IsPotentialEmptyCurrentList; }
        }

        public bool IsShowModal
        {
            // Read straight from the store, so bindings refresh it only when UpdateStates raises
            // its change.
            get { return _imagesStore.IsAnyLoadError; }
        }

        public string CriticalLoadProblemMessage
        {
            get { return string.Format(Properties.Resources.CriticalLoadErrorMessage, _settings.BackupFolder, 
                    Settings.LastPhotoState, _settings.ImagesFolder, Settings.CurrentSettings); }
        }

        public string CriticalSaveMessage
        {
            get { return Properties.Resources.CriticalSaveErrorMesage; }
        }

        public string EmptyPrevListMessage
        {
            get { return string.Format(Properties.Resources.PrevLoadEmptyList, Settings.LastPhotoState, _settings.BackupFolder);  }
        }

        public string EmptyCurrentListMessage
        {
            get { return string.Format(Properties.Resources.CurrentLoadEmptyList, _settings.ImagesFolder, _settings.BackupFolder); }
        }

        private void OnCriticalAction()
        {
            IsCriticalLoadProblem = _imagesStore.CriticalStateLoadError;
            IsCriticalSaveProblem = _imagesStore.CriticalStateSaveError;
            UpdateStates();
        }

        private void OnPotentialEmptyList()
        {
            IsPotentialEmptyPrevList = _imagesStore.PotentialEmptyPrevList;
            IsPotentialEmptyCurrentList = _imagesStore.PotentialEmptyCurrentList;
            UpdateStates();
        }

        /// <summary>
        /// Raises every flag together, including IsStateRestoreFail, which has no event of its own.
        /// Any store event therefore refreshes the whole modal.
        /// </summary>
        private void UpdateStates()
        {
            OnPropertyChanged(nameof(IsCriticalLoadProblem));
            OnPropertyChanged(nameof(IsCriticalSaveProblem));
            OnPropertyChanged(nameof(IsPotentialEmptyPrevList));
            OnPropertyChanged(nameof(IsPotentialEmptyCurrentList));
            OnPropertyChanged(nameof(ActiveRestoreSuggest));
            OnPropertyChanged(nameof(IsShowModal));
            OnPropertyChanged(nameof(IsStateRestoreFail));
        }

        private async Task MakeRestore()
        {
            // The UI does not see this reset until the next UpdateStates.
            IsStateRestoreFail = false;

            var result = await _imagesStore.UnsafeStateRestore();
            IsStateRestoreFail = !result;
            // Raised before the list load, so the restore result is shown while the load runs.
            UpdateStates();

            // The photo list is reloaded only after a successful restore, and with false.
            // MakeUnsafeSync passes true.
            if (!IsStateRestoreFail)
            {
                await _photoListService.LoadAndSyncPhotoList(false);
                UpdateStates();
            }
        }

        private async Task MakeUnsafeSync()
        {
            await _photoListService.LoadAndSyncPhotoList(true);
            UpdateStates();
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
            if (_disposed)
            {
                return;
            }

            // Handlers are detached only on the disposing path. Repeated calls stop at the
            // _disposed check.
            if (disposing)
            {
                _imagesStore.OnCriticalStateActions -= OnCriticalAction;
                _imagesStore.OnPotentialEmptyLists -= OnPotentialEmptyList;
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
