/*
 * Backs the navigation bar: it switches the shown view, starts full or single-image processing,
 * and handles cancellation. It also toggles the reprocess mark on the selected image and flips the
 * two panel-visibility settings. Most of its state is read live from the image processor, image
 * store, settings and photo list service. For that reason the constructor subscribes to their
 * change events, and PlayStopChanged re-raises notifications for the derived flags. Cancellation
 * runs as a chain: a confirmation dialog, the modal's finish event, CancelProcess, and then
 * processor events that open and later close a blocking wait dialog.
 */
namespace TorneRex
{
    using System.Threading.Tasks;
    using System.Windows.Input;

    using CommunityToolkit.Mvvm.Input;

    using MetaCollect;

    using TorneRex.Properties;

    internal class NavBarViewModelSingleton : BaseViewModel
    {
        private readonly NavigationService _navigationService;

        private readonly NavViewStore _navStore;

        private readonly ImageProcessor _imageProcessor;

        private readonly ImagesStore _imagesStore;

        private readonly MetaCollect.Settings _settings;

        private readonly SettingsFactory _settingsFactory;

        private readonly AppEventsMediator _appEventsMediator;

        private readonly PhotoListService _photoListService;

        private readonly ResourceStatistics _resourceUsageStatistics;

        private readonly ResourceUsageViewModel _resourceUsageViewModel;

        private readonly LoadingViewModel _loadingViewModel;

        private readonly DialogViewModelSingleton _modalViewModel;

        /// <summary>Значение, указывающее, был ли объект удален.</summary>
        private bool _disposed;

        public NavBarViewModelSingleton(NavigationService navigationService, ImageProcessor imageProcessor,
            ImagesStore imagesStore, MetaCollect.Settings settings, SettingsFactory settingsFactory,
            AppEventsMediator appEventsMediator, DialogViewModelSingleton modalViewModel,
            PhotoListService photoListService, NavViewStore navStore, ResourceStatistics resourceUsageStatistics)
        {
            _navigationService = navigationService;
            _imageProcessor = imageProcessor;
            _imagesStore = imagesStore;
            _settings = settings;
            _settingsFactory = settingsFactory;
            _appEventsMediator = appEventsMediator;
            _modalViewModel = modalViewModel;
            _photoListService = photoListService;
            _navStore = navStore;
            _resourceUsageStatistics = resourceUsageStatistics;

            // These two children are created here rather than injected, which is why Dispose
            // disposes them while leaving the injected services alone.
            _loadingViewModel = new LoadingViewModel();
            _resourceUsageViewModel = new ResourceUsageViewModel(_resourceUsageStatistics);

            NavToPhoto = new RelayCommand(NavigateToPhotoView);
            NavToSettings = new RelayCommand(NavigateToSettings);
            ProcessCurrent = new AsyncRelayCommand(ProcessAllImages);
            ProcessSingle = new AsyncRelayCommand(ProcessSingleImage);
            CancelCurrent = new RelayCommand(StartCancelDialog);
            MarkSelectedToReprocess = new RelayCommand(MarkUnmarkSelectedToReprocess);
            ShowClosePhotoList = new RelayCommand(ShowClosePhotos);
            ShowCloseFilterList = new RelayCommand(ShowCloseFilters);

            // Several sources feed the same handler because any of them can change the inputs of
            // CanProcess, CanCancel and the other computed flags.
            _settingsFactory.SettingsChanged += PlayStopChanged;
            _appEventsMediator.OnImageListLoadingChanged += PlayStopChanged;
            _appEventsMediator.OnSelectedImageChanged += OnSelectedChanged;

            _imageProcessor.OnProcessingChanged += PlayStopChanged;
            _imageProcessor.OnProcessCanBeCanceled += PlayStopChanged;
            _imageProcessor.OnProcessCancelRequested += ShowStopWaitingDialog;
            // Two handlers on one event run in subscription order: the flags are refreshed first,
            // and then the wait dialog is unblocked and closed.
            _imageProcessor.OnProcessCanceled += PlayStopChanged;
            _imageProcessor.OnProcessCanceled += CloseStopWaitingDialog;
            _imageProcessor.OnImageProcessedPercentChanged += OnPercentChanged;

            // OnCancelAccepted checks for itself that the finished dialog is the stop confirmation
            // before it acts.
            _modalViewModel.OnFinish += OnCancelAccepted;

            _navStore.CurrentViewModelChanged += OnCurrentVMChanged;
        }

        public ICommand NavToPhoto { get; }

        public ICommand NavToSettings { get; }
        public ICommand ProcessSingle { get; }

        public ICommand ProcessCurrent { get; }

        public ICommand CancelCurrent { get; }

        public ICommand MarkSelectedToReprocess { get; }

        public ICommand ShowClosePhotoList { get; }

        public ICommand ShowCloseFilterList { get; }

        /// <summary>
        /// All four conditions must hold. For example, with settings complete and a backup created
        /// but image state not yet loaded, processing stays disabled. There is no backing field, so
        /// bindings refresh only through PlayStopChanged.
        /// </summary>
        public bool CanProcess
        {
            get
            {
                return _settings.FirstBackupCreated && _settings.BaseSettingsCompleted &&
                       _imagesStore.ImageStateLoaded && !IsProcessing;
            }
        }

        /// <summary>
        /// Unlike CanProcess, this ignores IsProcessing and instead needs the processor to report
        /// that the running process can be canceled.
        /// </summary>
        public bool CanCancel
        {
            get
            {
                return _settings.FirstBackupCreated && _settings.BaseSettingsCompleted &&
                       _imagesStore.ImageStateLoaded && _imageProcessor.IsProcessCanBeCanceled;
            }
        }

        public bool IsProcessing
        {
            get { return _imageProcessor.IsProcessing; }
        }

        public bool IsShowLoading { get; private set; }

        public bool IsCanReprocess
        {
            get { return !_imageProcessor.IsProcessing; }
        }

        /// <summary>
        /// Adds the need for a selected image to CanProcess; with nothing selected, the
        /// single-image command stays disabled.
        /// </summary>
        public bool IsCanProcessSingle
        {
            get { return CanProcess && _photoListService.SelectedImage != null && !IsProcessing; }
        }

        /// <summary>
        /// Returns the reprocess text when nothing is selected or the selection is unmarked, and
        /// the cancel-reprocess text only when the selected image is already marked.
        /// </summary>
        public string SelectedReprocessToolTip
        {
            get
            {
                if (_photoListService.SelectedImage == null || !_photoListService.SelectedImage.IsNeedToReprocess)
                {
                    return Resources.ReprocessSelected;
                }

                return Resources.CancelReprocessSelected;
            }
        }

        public LoadingViewModel ProcessLoadingViewModel
        {
            get { return _loadingViewModel; }
        }

        public ResourceUsageViewModel ResourceStatisticsViewModel
        {
            get { return _resourceUsageViewModel; }
        }

        public BaseViewModel CurrentViewModel
        {
            get { return _navStore.CurrentViewModel; }
        }

        private void NavigateToPhotoView()
        {
            _navigationService.Navigate<PhotoViewModel>(_navStore.MainPhotoView);
        }

        private void NavigateToSettings()
        {
            _navigationService.Navigate<SettingsViewModel>(_navStore.MainSettingsView);
        }

        /// <summary>
        /// Only opens a confirmation; the process is left untouched until the user accepts and
        /// OnCancelAccepted runs.
        /// </summary>
        private void StartCancelDialog()
        {
            _modalViewModel.ShowDialog(Dialogs.StopImageDescription, new ConfirmationViewModel()
                { Message = Resources.StopProcessingDescription
                }, false, Resources.Stop);
        }

        private void OnCurrentVMChanged()
        {
            OnPropertyChanged(nameof(CurrentViewModel));
        }

        private void SetShowLoading(bool isShowLoading)
        {
            IsShowLoading = isShowLoading;
            OnPropertyChanged(nameof(IsShowLoading));
        }

        /// <summary>
        /// Re-raises every flag that reads processor, store, settings or selection state. A new
        /// computed property that depends on those sources must be added here, or its binding will
        /// not refresh.
        /// </summary>
        private void PlayStopChanged()
        {
            OnPropertyChanged(nameof(CanProcess));
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged(nameof(IsProcessing));
            OnPropertyChanged(nameof(IsCanReprocess));
            OnPropertyChanged(nameof(IsCanProcessSingle));
            OnPropertyChanged(nameof(SelectedReprocessToolTip));
        }

        private void OnPercentChanged(int percent)
        {
            _loadingViewModel.LoadingPercent = percent;
        }

        /// <summary>
        /// Toggles the selected image's mark through the image store and does nothing when there is
        /// no selection. The tooltip is notified afterwards so that bindings re-read its text.
        /// </summary>
        private void MarkUnmarkSelectedToReprocess()
        {
            if (_photoListService.SelectedImage == null)
            {
                return;
            }

            if (_photoListService.SelectedImage.IsNeedToReprocess)
            {
                _imagesStore.UnmarkForReprocess(_photoListService.SelectedImage);
            }
            else
            {
                _imagesStore.MarkToReprocess(_photoListService.SelectedImage);
            }

            OnPropertyChanged(nameof(SelectedReprocessToolTip));
        }

        /// <summary>
        /// Acts only if the modal reports the stop-confirmation dialog, so accepting any other
        /// dialog cannot cancel processing. The dialog is closed before the cancel request, whose
        /// processor events may then open the wait dialog.
        /// </summary>
        private void OnCancelAccepted(Dialogs type)
        {
            if (!_modalViewModel.IsForCurrentViewModel(Dialogs.StopImageDescription))
            {
                return;
            }

            _modalViewModel.CloseDialog();
            _imageProcessor.CancelProcess();
        }

        /// <summary>
        /// When the flag is false, no dialog is shown, but the flags are still refreshed so
        /// bindings re-read the processor state either way.
        /// </summary>
        private void ShowStopWaitingDialog(bool isReqested)
        {
            if (isReqested)
            {
                _modalViewModel.ShowDialog(Dialogs.StopImageWait, new ConfirmationViewModel()
                    { Message = Resources.WaitingForStopProcess
                    }, false, Resources.Stop);
                // Actions stay blocked until CloseStopWaitingDialog clears the block on
                // OnProcessCanceled.
                _modalViewModel.BlockDialogActions(true);
            }

            PlayStopChanged();
        }

        private void CloseStopWaitingDialog()
        {
            // Clears the block set in ShowStopWaitingDialog before closing the dialog.
            _modalViewModel.BlockDialogActions(false);
            _modalViewModel.CloseDialog();
        }

        /// <summary>
        /// A selection change affects IsCanProcessSingle and the tooltip, so all flags are
        /// refreshed.
        /// </summary>
        private void OnSelectedChanged(ImageMeta? image)
        {
            PlayStopChanged();
        }

        /// <summary>
        /// The loading overlay used for full runs is hidden for single-image runs; if there is no
        /// selection, the command ends without processing.
        /// </summary>
        private async Task ProcessSingleImage()
        {
            _resourceUsageStatistics.Start();
            SetShowLoading(false);
            var image = _photoListService.SelectedImage;

            if (image == null)
            {
                return;
            }

            await _imageProcessor.ProcessSingleImageAsync(image);
            _resourceUsageStatistics.Stop();
        }

        private async Task ProcessAllImages()
        {
            // The percent is reset before the overlay appears, so a value from an earlier run is
            // not shown; later values arrive through OnPercentChanged.
            _loadingViewModel.LoadingPercent = 0;
            _resourceUsageStatistics.Start();
            SetShowLoading(true);
            await _imageProcessor.ProcessImagesAsync();
            // Statistics stop only after the awaited run has finished.
            _resourceUsageStatistics.Stop();
        }

        /// <summary>
        /// Flips and persists the setting, then notifies ShowImages before telling the mediator, so
        /// any listener that reads the setting sees the new value.
        /// </summary>
        private void ShowClosePhotos()
        {
            Properties.Settings.Default.ShowImages = !Properties.Settings.Default.ShowImages;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(ShowImages));
            _appEventsMediator.PhotoListPanelChanged();
        }

        /// <summary>
        /// Same sequence as ShowClosePhotos, applied to the filter-panel setting.
        /// </summary>
        private void ShowCloseFilters()
        {
            Properties.Settings.Default.ShowFiltersSettings = !Properties.Settings.Default.ShowFiltersSettings;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(ShowFiltersSettings));
            _appEventsMediator.FilterListPanelChanged();
        }

        /// <summary>
        /// Read live from the settings; the toggle methods raise the notifications for these two
        /// properties.
        /// </summary>
        public bool ShowImages
        {
            get { return Properties.Settings.Default.ShowImages; }
        }

        public bool ShowFiltersSettings
        {
            get { return Properties.Settings.Default.ShowFiltersSettings; }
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
            // The guard makes repeated calls return at once.
            if (_disposed)
            {
                return;
            }

            // Every handler added in the constructor is removed here, including both
            // OnProcessCanceled handlers.
            if (disposing)
            {
                _settingsFactory.SettingsChanged -= PlayStopChanged;
                _appEventsMediator.OnImageListLoadingChanged -= PlayStopChanged;
                _appEventsMediator.OnSelectedImageChanged -= OnSelectedChanged;

                _imageProcessor.OnProcessingChanged -= PlayStopChanged;
                _imageProcessor.OnProcessCanBeCanceled -= PlayStopChanged;
                _imageProcessor.OnProcessCancelRequested -= ShowStopWaitingDialog;
                _imageProcessor.OnProcessCanceled -= PlayStopChanged;
                _imageProcessor.OnProcessCanceled -= CloseStopWaitingDialog;
                _imageProcessor.OnImageProcessedPercentChanged -= OnPercentChanged;

                _modalViewModel.OnFinish -= OnCancelAccepted;

                _navStore.CurrentViewModelChanged -= OnCurrentVMChanged;

                // Statistics are stopped, and then only the two children created in the
                // constructor are disposed.
                _resourceUsageStatistics.Stop();
                _resourceUsageViewModel.Dispose();
                _loadingViewModel.Dispose();
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
