/*
 * Backs the global filter settings page. It covers output size limits and compression,
 * interpolation, a global size and name exclusion list, the background fill colour, and seven
 * BaseFilterViewModel wrappers, one per filter; each wrapper is built over that filter's part of
 * the shared FilterSettings together with a filter-specific content view model. Most properties
 * read or write FilterSettings directly. The size limit instead goes through a
 * SizeExcludeFormViewModel and is copied back on its OnUpdated event, and the fill colour is
 * cached as a WPF Color. Mediator selected-image events keep the global exclusion flags current,
 * and ImageProcessor processing events refresh the busy-dependent properties. Dispose unhooks
 * these handlers and disposes every owned child view model.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using TorneRex.Properties;
using Settings = TorneRex.Properties.Settings;

namespace TorneRex
{
    internal class FilterSettingsViewModel : BaseViewModel
    {


        private readonly SizeExcludeFormViewModel _maxSizeSettings;
        private readonly SizeListViewModel _globalExcludes;
        private readonly NavBarViewModelSingleton _navBarViewModel;
        private readonly MainWindowViewModelSingleton _mainWindowViewModel;
        private readonly FilterSettings _filterSettings;
        private readonly ImageProcessor _imageProcessor;
        private readonly PhotoListService _photoListService;
        private readonly AppEventsMediator _appEventsMediator;

        public FilterSettingsViewModel(FilterSettings filterSettings, PhotoListService photoListService, AppEventsMediator appEventsMediator, ImageHelper imageHelper, ImageProcessor imageProcessor, NavBarViewModelSingleton navBarViewModel, MainWindowViewModelSingleton mainWindowViewModel)
        {
            _navBarViewModel = navBarViewModel;
            _mainWindowViewModel = mainWindowViewModel;
            _imageProcessor = imageProcessor;
            _filterSettings = filterSettings;
            _photoListService = photoListService;
            _appEventsMediator = appEventsMediator;
            // The size limit is edited through the same form type that is used for size
            // exclusions. The form is seeded from HeightLimit and WidthLimit with a LessOrEqual
            // comparison and an empty name list. Its edits come back only through UpdateLimitSize.
            _maxSizeSettings = new SizeExcludeFormViewModel(new ExcludeSize(
                _filterSettings.HeightLimit,
                _filterSettings.WidthLimit,
                ExludeSizeComparsionType.LessOrEqual,
                new List<string>()), false, false);
            // Uses the same photo service and mediator as the filter wrappers, but it edits
            // GlobalExcludes and not the exclusions of any single filter.
            _globalExcludes = new SizeListViewModel(filterSettings.GlobalExcludes, photoListService, appEventsMediator);
            // Flags and colour are set before the handlers attach, so the initial view state
            // matches the current selection and the stored settings.
            InitIsExludedBySize();
            InitIsExcludedByName();
            InitColor();
            _appEventsMediator.OnSelectedImageChanged += InitIsExludedBySize;
            _appEventsMediator.OnSelectedImageChanged += InitIsExcludedByName;
            _maxSizeSettings.OnUpdated += UpdateLimitSize;
            _imageProcessor.OnProcessingChanged += OnProcessingChanged;
            _globalExcludes.SizeItemsViewModels.CollectionChanged += SizeExcludeViewModels_CollectionChanged;

            ChangeGlobalFilter = new RelayCommand(ChangeShowGlobalFilter);
            // Each wrapper receives its filter's settings slice for the switch and exclusions, and
            // the content view model built here receives the same slice. The wrapper owns that
            // content view model and disposes it; ColorCorrectionViewModel also gets the whole
            // FilterSettings.
            EnchanceFilterViewModel = new BaseFilterViewModel(filterSettings.Enchance, "SlideSize24", Resources.EnchanceFilter, Resources.EnchanceLargeDescription, new EnchanceSettingsViewModel(filterSettings.Enchance, imageProcessor), photoListService, appEventsMediator);
            // The content view model gets the ImageProcessor so that choosing a different removal
            // model resets the processor's removal session.
            BackgroundRemovalViewModel = new BaseFilterViewModel(filterSettings.BackgroundRemoval, "VideoBackgroundEffect24", Resources.BakgroundRemoveFilter, Resources.BackgroundRemoveDescription, new BackgroundRemovalViewModel(filterSettings.BackgroundRemoval, imageProcessor), photoListService, appEventsMediator);
            ReframeFilterViewModel = new BaseFilterViewModel(filterSettings.Reframe, "Filmstrip24", Resources.ReframeSettings, Resources.ReframeSettingsDescription, new ReframeSettingsViewModel(filterSettings.Reframe), photoListService, appEventsMediator);
            ColorCorrectionFilterViewModel = new BaseFilterViewModel(filterSettings.ColorCorrection, "Color24", Resources.ColorCorrection, Resources.ColorCorrectionDescription, new ColorCorrectionViewModel(filterSettings.ColorCorrection, filterSettings), photoListService, appEventsMediator);
            SharpFilterViewModel = new BaseFilterViewModel(filterSettings.Sharp, "Blur24", Resources.SharpFilter, Resources.SharpDescription, new SharpViewModel(filterSettings.Sharp),photoListService, appEventsMediator);
            WatermarkFilterViewModel = new BaseFilterViewModel(filterSettings.Watermark, "Bookmark24", Resources.WatermarkFilter, Resources.WatermarkFilterDescription, new WatermarkSettingsViewModel(filterSettings.Watermark, imageHelper), photoListService, appEventsMediator);
            QuantizeFilterViewModel = new BaseFilterViewModel(filterSettings.Quantize, "AppFolder24", Resources.QuantizeFilter, Resources.QuantizeFilterDescription, new QuantizeSettingsViewModel(filterSettings.Quantize), photoListService, appEventsMediator);
        }

        public ICommand ChangeGlobalFilter { get; }

        ///////////////////////////////////////////////////////////////////////////////////////////////
        ///
        /// SEND TO CURRENT NAVBARVIEWMODEL
        /// 
        public ICommand ProcessSingleOnEnter => _navBarViewModel.ProcessSingle;
        /// <summary>
        /// Read from application settings rather than FilterSettings, so this visibility choice is
        /// stored apart from the filter configuration.
        /// </summary>
        public bool ShowGlobalFilter => Settings.Default.ShowGlobalFilter;

        private void ChangeShowGlobalFilter()
        {
            // Saved right after each toggle, so the choice persists without a separate save step.
            Settings.Default.ShowGlobalFilter = !Settings.Default.ShowGlobalFilter;
            Settings.Default.Save();
            OnPropertyChanged(nameof(ShowGlobalFilter));

        }

        public BaseFilterViewModel EnchanceFilterViewModel { get; private set; }
        public BaseFilterViewModel BackgroundRemovalViewModel { get; private set; }
        public BaseFilterViewModel ReframeFilterViewModel { get; private set; }
        public BaseFilterViewModel ColorCorrectionFilterViewModel { get; private set; }

        public BaseFilterViewModel SharpFilterViewModel { get; private set; }
        public BaseFilterViewModel WatermarkFilterViewModel { get; private set; }
        public BaseFilterViewModel QuantizeFilterViewModel { get; private set; }

        public SizeExcludeFormViewModel SizeLimitViewModel => _maxSizeSettings;
        public SizeListViewModel GlobalSizeExludes => _globalExcludes;
        /// <summary>
        /// Both values are computed from the ImageProcessor and have no setters;
        /// OnProcessingChanged raises them. ColorPickerActive is false while processing runs.
        /// </summary>
        public bool IsProcessing => _imageProcessor.IsProcessing;
        public bool ColorPickerActive => !_imageProcessor.IsProcessing;
        public int CompressionJPEGLevel
        {
            get { return _filterSettings.FinalJPEGCompression; }
            set
            {
                _filterSettings.FinalJPEGCompression = value;
                OnPropertyChanged();
            }
        }

        public int CompressionThresholdLevelKb
        {
            get { return _filterSettings.CompressionThresholdKb; }
            set
            {
                _filterSettings.CompressionThresholdKb = value;
                OnPropertyChanged();
            }
        }

        public bool UsePngQuant
        {
            get { return _filterSettings.UsePNGQuant; }
            set
            {
                _filterSettings.UsePNGQuant = value;
                OnPropertyChanged(nameof(UsePngQuant));
            }
        }

        public bool UseProgressiveJpeg
        {
            get { return _filterSettings.UseProgressiveJPEG; }
            set
            {
                _filterSettings.UseProgressiveJPEG = value;
                OnPropertyChanged(nameof(UseProgressiveJpeg));
            }
        }

        public List<Option> InterpolationOptionsList => InterpolationOptions.InterpolationList;
        public Option SelectedInterpolation
        {
            get => InterpolationOptions.Find(_filterSettings.ResizeInterpolation);
            set
            {
                _filterSettings.ResizeInterpolation = (ResizeInterpolation)value.Value;
                OnPropertyChanged(nameof(SelectedInterpolation));
            }
        }

        public List<Option> LimitSizeSide => LimitSizeOptions.LimitSizeList;
        public Option SelectedLimitSide
        {
            get => LimitSizeOptions.Find(_filterSettings.LimitResizeMode);
            set
            {
                _filterSettings.LimitResizeMode = (LimitResizeMode)value.Value;
                OnPropertyChanged(nameof(SelectedLimitSide));
            }
        }

        /// <summary>
        /// Only width and height are copied back; the form's comparison type and name list do not
        /// reach FilterSettings.
        /// </summary>
        private void UpdateLimitSize(ExcludeSize size)
        {
            _filterSettings.WidthLimit = size.Width;
            _filterSettings.HeightLimit = size.Height;
        }

        private void OnProcessingChanged()
        {
            OnPropertyChanged(nameof(IsProcessing));
            OnPropertyChanged(nameof(ColorPickerActive));
        }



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
        /// Same check as in the per-filter wrapper, but against GlobalExcludes; the ImageMeta
        /// argument is not read.
        /// </summary>
        private void InitIsExludedBySize(ImageMeta? imageMeta = null)
        {
            if (_photoListService.SelectedImage == null)
            {
                IsCurrentExludedBySize = false;
                return;
            }
            IsCurrentExludedBySize = BaseFilter.CheckIsExludedBySize(_photoListService.SelectedImage, _filterSettings.GlobalExcludes);
        }

        private async void SizeExcludeViewModels_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Defers the re-check by 300 ms after each change to the global size list; each change
            // schedules its own re-check.
            await Task.Delay(300);
            InitIsExludedBySize();
        }

        #region Exclude by image Name


        private bool _isCurrentImageActive = true;
        /// <summary>
        /// Unlike the per-filter wrapper, the global name toggle needs only a selected image and no
        /// enabled flag.
        /// </summary>
        public bool IsShowCurrentExludedByName => _photoListService.SelectedImage != null;
        public bool IsCurrentImageActive
        {
            get { return _isCurrentImageActive; }
            // The incoming value is stored, then SetUnsetExcludeByName flips the membership and
            // overwrites the field. For example, a name already in GlobalExcludes is removed and
            // the flag ends true. With no selection the passed value stays.
            set
            {
                _isCurrentImageActive = value;
                SetUnsetExcludeByName();
                OnPropertyChanged(nameof(IsCurrentImageActive));
                OnPropertyChanged(nameof(IsShowCurrentExludedByName));
            }
        }

        /// <summary>
        /// Sets the backing field instead of the property, so refreshing on a selection change does
        /// not toggle the exclusion list; with no selection the image counts as active.
        /// </summary>
        private void InitIsExcludedByName(ImageMeta? imageMeta = null)
        {
            if (_photoListService.SelectedImage == null)
            {
                _isCurrentImageActive = true;
            }
            else
            {
                _isCurrentImageActive = !BaseFilter.CheckIsExcludedByName(_photoListService.SelectedImage, _filterSettings.GlobalExcludes);
            }
            OnPropertyChanged(nameof(IsCurrentImageActive));
            OnPropertyChanged(nameof(IsShowCurrentExludedByName));

        }
        /// <summary>
        /// Adds or removes the selected image's name in GlobalExcludes.ExcludeNames and then
        /// reports the state change through the mediator so other listeners can refresh.
        /// </summary>
        private void SetUnsetExcludeByName()
        {
            if (_photoListService.SelectedImage == null)
            {
                return;
            }

            if (BaseFilter.CheckIsExcludedByName(_photoListService.SelectedImage, _filterSettings.GlobalExcludes))
            {
                _filterSettings.GlobalExcludes.ExcludeNames.Remove(_photoListService.SelectedImage.Name);
                _isCurrentImageActive = true;
            }
            else
            {
                _filterSettings.GlobalExcludes.ExcludeNames.Add(_photoListService.SelectedImage.Name);
                _isCurrentImageActive = false;
            }
            _appEventsMediator.StateChangedForSelectedImage(_photoListService.SelectedImage);
        }

        #endregion Exclude by image Name

        #region Color for background

        private System.Windows.Media.Color _color;
        /// <summary>
        /// The getter returns the cached field; it reflects FillColor as read at construction plus
        /// the edits made through this setter.
        /// </summary>
        public Color SelectedColor
        {
            get { return _color; }
            set
            {
                _color = value;
                UpdateColor(_color);
                OnPropertyChanged(nameof(SelectedColor));
            }
        }


        /// <summary>
        /// Called only from the constructor. The fill colour lives in the background-removal
        /// settings even though this page edits it.
        /// </summary>
        private void InitColor()
        {
            var colorRGB = _filterSettings.BackgroundRemoval.FillColor;
            _color = Color.FromRgb(colorRGB.Red, colorRGB.Green, colorRGB.Blue);
        }

        /// <summary>
        /// Copies only R, G and B into FillColor; the alpha channel of the picked colour is not
        /// stored.
        /// </summary>
        private void UpdateColor(System.Windows.Media.Color color)
        {
            _filterSettings.BackgroundRemoval.FillColor.Red = color.R;
            _filterSettings.BackgroundRemoval.FillColor.Green = color.G;
            _filterSettings.BackgroundRemoval.FillColor.Blue = color.B;
        }

        #endregion Color for background

        private bool _disposed;
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            // Only a managed dispose removes all five handlers and disposes the size form, the
            // global list and the seven wrappers; each wrapper in turn disposes its content view
            // model.
            if (disposing)
            {
                _appEventsMediator.OnSelectedImageChanged -= InitIsExludedBySize;
                _appEventsMediator.OnSelectedImageChanged -= InitIsExcludedByName;
                _maxSizeSettings.OnUpdated -= UpdateLimitSize;
                _imageProcessor.OnProcessingChanged -= OnProcessingChanged;
                _globalExcludes.SizeItemsViewModels.CollectionChanged -= SizeExcludeViewModels_CollectionChanged;

                _maxSizeSettings.Dispose();
                _globalExcludes.Dispose();
                EnchanceFilterViewModel.Dispose();
                BackgroundRemovalViewModel.Dispose();
                ReframeFilterViewModel.Dispose();
                ColorCorrectionFilterViewModel.Dispose();
                SharpFilterViewModel.Dispose();
                WatermarkFilterViewModel.Dispose();
                QuantizeFilterViewModel.Dispose();
            }
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
