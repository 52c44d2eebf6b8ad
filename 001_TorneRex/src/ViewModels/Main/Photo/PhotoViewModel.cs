/*
 * Builds the photo screen from three child view models, exposes the two saved panel-visibility
 * settings, and turns them into a grid column and span. The constructor subscribes to the shared
 * mediator's panel-changed events. Each event re-raises the matching visibility property and
 * recomputes the column values. Dropped files arrive through DropCommand and go to the photo list
 * service as paths. Dispose removes both subscriptions and disposes the three children, which this
 * object treats as owned.
 */
namespace TorneRex
{
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;

    using CommunityToolkit.Mvvm.Input;

    using MetaCollect;

    internal class PhotoViewModel : BaseViewModel
    {
        private readonly FilterSettingsViewModel _filterSettingsViewModel;

        private readonly PhotoListViewModel _photoListViewModel;

        private readonly PhotoResultViewModel _photoResultViewModel;

        private readonly PhotoListService _photoListService;

        private readonly AppEventsMediator _appEventsMediator;

        /// <summary>Значение, указывающее, был ли объект удален.</summary>
        private bool _disposed;

        /// <summary>
        /// These starting values match the both-panels-shown case, and the constructor overwrites
        /// them from the saved settings anyway.
        /// </summary>
        private int _mainWindowColSpan = 1;

        private int _mainWindowCol = 1;

        public PhotoViewModel(FilterSettingsViewModel filterSettingsViewModel,
            PhotoListViewModel photoListViewModel, PhotoResultViewModel photoResultViewModel,
            AppEventsMediator appEventsMediator, ImageHelper imageHelper, PhotoListService photoListService)
        {
            _photoListService = photoListService;
            _filterSettingsViewModel = filterSettingsViewModel;
            _photoListViewModel = photoListViewModel;
            _photoResultViewModel = photoResultViewModel;
            _appEventsMediator = appEventsMediator;
            // Each subscription is paired with a removal in Dispose; without that, the mediator's
            // delegates would keep referencing this object after disposal.
            _appEventsMediator.OnFilterListPanelChanged += OnShowFilterListChanged;
            _appEventsMediator.OnPhotoListPanelChanged += OnShowPhotoListChanged;
            DropCommand = new AsyncRelayCommand<DragEventArgs>(OnDrop);

            // Runs once at construction so the column values reflect the persisted settings before
            // any panel-change event arrives.
            UpdateColumnSpan();
        }

        public ICommand DropCommand { get; }

        public FilterSettingsViewModel FilterSettingsViewModel
        {
            get { return _filterSettingsViewModel; }
        }

        public PhotoListViewModel PhotoListViewModel
        {
            get { return _photoListViewModel; }
        }

        public PhotoResultViewModel PhotoResultViewModel
        {
            get { return _photoResultViewModel; }
        }

        public int MainWindowColSpan
        {
            get { return _mainWindowColSpan; }
            set
            {
                _mainWindowColSpan = value;
                OnPropertyChanged(nameof(MainWindowColSpan));
            }
        }

        public int MainWindowCol
        {
            get { return _mainWindowCol; }
            set
            {
                _mainWindowCol = value;
                OnPropertyChanged(nameof(MainWindowCol));
            }
        }

        /// <summary>
        /// Read from the application setting on every get, with no backing field, so bindings
        /// refresh only when OnShowPhotoListChanged raises the notification.
        /// </summary>
        public bool IsShowPhotoList
        {
            get { return Properties.Settings.Default.ShowImages; }
        }

        public bool IsShowFilterList
        {
            get { return Properties.Settings.Default.ShowFiltersSettings; }
        }

        /// <summary>
        /// Mediator handler; both the notification and the column recomputation read the setting as
        /// it is at the time of the call.
        /// </summary>
        private void OnShowPhotoListChanged()
        {
            OnPropertyChanged(nameof(IsShowPhotoList));
            UpdateColumnSpan();
        }

        private void OnShowFilterListChanged()
        {
            OnPropertyChanged(nameof(IsShowFilterList));
            UpdateColumnSpan();
        }

        /// <summary>
        /// Handler for file drops; a null argument or a drop without file-list data is ignored
        /// without error.
        /// </summary>
        private async Task OnDrop(DragEventArgs? e)
        {
            if (e == null)
            {
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // For the FileDrop format WPF supplies a string array of paths, so the cast holds
                // inside this branch; the whole array goes to the service in one call.
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                await _photoListService.UploadNewFilesToStore(paths);
            }
        }

        /// <summary>
        /// Maps the two visibility settings to a start column and a span of up to 3. Both hidden
        /// gives span 3 at column 0; only filters shown gives span 2 at column 0; only photos shown
        /// gives span 2 at column 1.
        /// </summary>
        private void UpdateColumnSpan()
        {
            if (!Properties.Settings.Default.ShowImages && !Properties.Settings.Default.ShowFiltersSettings)
            {
                MainWindowColSpan = 3;
                MainWindowCol = 0;
                return;
            }

            if (!Properties.Settings.Default.ShowImages && Properties.Settings.Default.ShowFiltersSettings)
            {
                MainWindowColSpan = 2;
                MainWindowCol = 0;
                return;
            }

            if (Properties.Settings.Default.ShowImages && !Properties.Settings.Default.ShowFiltersSettings)
            {
                MainWindowColSpan = 2;
                MainWindowCol = 1;
                return;
            }

            // Reached only when both settings are true, because the three branches above cover
            // every other combination.
            MainWindowColSpan = 1;
            MainWindowCol = 1;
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
            // The guard makes repeated calls return at once, so the children are not disposed
            // twice.
            if (_disposed)
            {
                return;
            }

            // Handlers are detached before the children are disposed, so no mediator event reaches
            // this object afterwards.
            if (disposing)
            {
                _appEventsMediator.OnFilterListPanelChanged -= OnShowFilterListChanged;
                _appEventsMediator.OnPhotoListPanelChanged -= OnShowPhotoListChanged;
                _filterSettingsViewModel.Dispose();
                _photoListViewModel.Dispose();
                _photoResultViewModel.Dispose();
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
