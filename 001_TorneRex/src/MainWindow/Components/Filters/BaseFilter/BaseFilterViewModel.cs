/*
 * Wraps one filter's settings for the shared filter panel: its on/off switch, a description
 * toggle, a size-exclusion list and a per-image exclusion by name. The filter-specific view model
 * passed in as dataContext is exposed as ContentDataContext and disposed along with this object.
 * Two flags record whether the selected image is excluded, by size and by name. They are
 * recomputed when the mediator reports a new selected image, and the size flag is also recomputed
 * after a short delay when the size list changes. Toggling the name exclusion edits the filter's
 * ExcludeNames collection and reports the change through the mediator.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TorneRex
{
    internal class BaseFilterViewModel : BaseViewModel
    {
        private readonly FilterSettingsBase _filterSettings;
        private readonly PhotoListService _photoListService;
        private readonly AppEventsMediator _appEventsMediator;
        private readonly SizeListViewModel _sizeListViewModel;
        private readonly BaseViewModel _dataContext;

        public BaseFilterViewModel(FilterSettingsBase filterSettings, string iconName, string filterName, string description, BaseViewModel dataContext, PhotoListService photoListService, AppEventsMediator appEventsMediator)
        {
            _photoListService = photoListService;
            _appEventsMediator = appEventsMediator;
            _filterSettings = filterSettings;
            // The size list edits the same Exludes object that the exclusion checks below read, so
            // its entries decide IsCurrentExludedBySize.
            _sizeListViewModel = new SizeListViewModel(_filterSettings.Exludes, _photoListService, _appEventsMediator);
            _dataContext = dataContext;
            IconName = iconName;
            FilterName = filterName;
            FilterDescription = description;
            // The flags are computed before the handlers are attached, so they already match the
            // image that is selected when the panel is built.
            InitIsExludedBySize();
            InitIsExcludedByName();
            // These handlers stay attached until Dispose runs; until then the mediator's events
            // keep this object reachable.
            _appEventsMediator.OnSelectedImageChanged += InitIsExludedBySize;
            _appEventsMediator.OnSelectedImageChanged += InitIsExcludedByName;
            _sizeListViewModel.SizeItemsViewModels.CollectionChanged += SizeExcludeViewModels_CollectionChanged;

            ShowDescription = new RelayCommand(SwitchDescription);
        }

        public string IconName { get; private set; } = string.Empty;
        public string FilterName { get; private set; } = string.Empty;

        public string FilterDescription { get; private set; } = string.Empty;

        public ICommand ShowDescription { get; }

        public BaseViewModel ContentDataContext => _dataContext;
        public SizeListViewModel SizeExludesViewModel => _sizeListViewModel;
        public bool IsEnabled
        {
            get => _filterSettings.Enabled;
            set
            {
                _filterSettings.Enabled = value;
                OnPropertyChanged(nameof(IsEnabled));
                // IsShowCurrentExludedByName depends on Enabled, so it must be raised each time
                // the filter is switched.
                OnPropertyChanged(nameof(IsShowCurrentExludedByName));
            }
        }

        private bool _isShowDescription = false;

        public bool IsShowDescription
        {
            get { return _isShowDescription; }
            set
            {
                _isShowDescription = value;
                OnPropertyChanged(nameof(IsShowDescription));
            }
        }

        private void SwitchDescription()
        {
            IsShowDescription = !IsShowDescription;
        }



        #region Core
        private bool _isCurrentExludedBySize;
        public bool IsCurrentExludedBySize
        {
            get { return _isCurrentExludedBySize; }
            private set
            {
                _isCurrentExludedBySize = value;
                OnPropertyChanged(nameof(IsCurrentExludedBySize));
            }
        }

        /// <summary>
        /// The ImageMeta parameter only lets this method match the mediator event; the argument is
        /// not read, and the check always uses PhotoListService.SelectedImage. With no selection
        /// the flag is false.
        /// </summary>
        private void InitIsExludedBySize(ImageMeta? imageMeta = null)
        {
            if (_photoListService.SelectedImage == null)
            {
                IsCurrentExludedBySize = false;
                return;
            }
            IsCurrentExludedBySize = BaseFilter.CheckIsExludedBySize(_photoListService.SelectedImage, _filterSettings.Exludes);
        }


        #endregion

        #region Exclude by image Name


        private bool _isCurrentImageActive = true;
        /// <summary>
        /// The name toggle applies only when an image is selected and this filter is enabled.
        /// </summary>
        public bool IsShowCurrentExludedByName => _photoListService.SelectedImage != null && _filterSettings.Enabled;
        public bool IsCurrentImageActive
        {
            get { return _isCurrentImageActive; }
            // The incoming value is stored first, but SetUnsetExcludeByName then flips the name's
            // membership and overwrites the field from the result. For example, an image not yet
            // in ExcludeNames is added and the flag ends false. Only when nothing is selected does
            // the passed value remain.
            set
            {
                _isCurrentImageActive = value;
                SetUnsetExcludeByName();
                OnPropertyChanged(nameof(IsCurrentImageActive));
                OnPropertyChanged(nameof(IsShowCurrentExludedByName));
            }
        }

        /// <summary>
        /// Writes the backing field rather than the property, so refreshing state never runs
        /// SetUnsetExcludeByName and edits the list; the notifications are raised by hand. With no
        /// selection the image counts as active.
        /// </summary>
        private void InitIsExcludedByName(ImageMeta? imageMeta = null)
        {
            if (_photoListService.SelectedImage == null)
            {
                _isCurrentImageActive = true;
            }
            else
            {
                _isCurrentImageActive = !BaseFilter.CheckIsExcludedByName(_photoListService.SelectedImage, _filterSettings.Exludes);
            }
            OnPropertyChanged(nameof(IsCurrentImageActive));
            OnPropertyChanged(nameof(IsShowCurrentExludedByName));

        }
        /// <summary>
        /// Toggles membership: a listed name is removed and an unlisted one is added. The mediator
        /// is then told that the selected image's state changed.
        /// </summary>
        private void SetUnsetExcludeByName()
        {
            if (_photoListService.SelectedImage == null)
            {
                return;
            }

            if (BaseFilter.CheckIsExcludedByName(_photoListService.SelectedImage, _filterSettings.Exludes))
            {
                _filterSettings.Exludes.ExcludeNames.Remove(_photoListService.SelectedImage.Name);
                _isCurrentImageActive = true;
            }
            else
            {
                _filterSettings.Exludes.ExcludeNames.Add(_photoListService.SelectedImage.Name);
                _isCurrentImageActive = false;
            }
            _appEventsMediator.StateChangedForSelectedImage(_photoListService.SelectedImage);
        }

        #endregion Exclude by image Name

        /// <summary>
        /// The re-check runs 300 ms after each collection change rather than inside the
        /// notification, and each change schedules its own re-check.
        /// </summary>
        private async void SizeExcludeViewModels_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            await Task.Delay(300);
            InitIsExludedBySize();
        }

        private bool _disposed = false;
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            // Only a managed dispose unhooks the events and disposes the owned size list and
            // content view model; the _disposed flag stops a second call from disposing them
            // again.
            if (disposing)
            {
                _appEventsMediator.OnSelectedImageChanged -= InitIsExludedBySize;
                _appEventsMediator.OnSelectedImageChanged -= InitIsExcludedByName;
                _sizeListViewModel.SizeItemsViewModels.CollectionChanged -= SizeExcludeViewModels_CollectionChanged;
                _sizeListViewModel.Dispose();
                _dataContext.Dispose();
            }
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
