/*
 * Exposes the background-removal settings to the view as bindable properties. It reads from and
 * writes straight into the shared BackgroundRemovalSettings instance rather than keeping copies,
 * so any other holder of that instance sees each edit at once. Option lists come from static
 * option classes, and each selected Option maps to an enum through its integer Value. Changing the
 * removal model also makes the ImageProcessor drop its current removal session. The shadow colour
 * is the one value cached locally: it is built as a WPF Color in the constructor and written back
 * channel by channel on each set.
 */
using MetaCollect;
using System.Collections.Generic;
using System.Windows.Media;


namespace TorneRex
{
    internal class BackgroundRemovalViewModel : BaseViewModel
    {
        private readonly BackgroundRemovalSettings _settings;
        private readonly ImageProcessor _imageProcessor;

        public BackgroundRemovalViewModel(BackgroundRemovalSettings settings, ImageProcessor imageProcessor)
        {
            _settings = settings;
            _imageProcessor = imageProcessor;
            InitColor();
        }

        public List<Option> BgModels => BackgroundModelsOptions.BgModels;
        public List<Option> PlaceOptions => BackgroundPlacePosition.PlaceOptions;
        public List<Option> ShadowOptions => BackgroundShadowOptions.ShadowTypes;

        public Option SelectedModelType
        {
            // Find maps the stored enum back to the matching entry of BgModels on every read, so
            // the bound selection follows the settings object.
            get => BackgroundModelsOptions.Find(_settings.ModelType);
            set
            {
                var newModel = (BgRemoveModel)value.Value;
                // The session is cleaned up only when the model really changes; reselecting the
                // model that is already active keeps the existing session.
                if (_settings.ModelType != newModel)
                {
                    _imageProcessor.CleanUpBGRemoveSession();
                }
                _settings.ModelType = newModel;
                OnPropertyChanged(nameof(SelectedModelType));
            }
        }

        public Option PlaceCuttedObject
        {
            get => BackgroundPlacePosition.Find(_settings.Place);
            set
            {
                _settings.Place = (CutoutPostProcess)value.Value;
                OnPropertyChanged(nameof(PlaceCuttedObject));
                // IsShowPaddings is computed from PlaceCuttedObject and has no setter, so it has
                // to be raised here for its bindings to update.
                OnPropertyChanged(nameof(IsShowPaddings));
            }
        }

        /// <summary>
        /// True only when the placement is Center, compared through the Option's integer Value; the
        /// padding properties below matter only in that mode.
        /// </summary>
        public bool IsShowPaddings => PlaceCuttedObject.Value == (int)CutoutPostProcess.Center;

        public int HorizontalPaddings
        {
            get => _settings.SidePercentPadding.Horizontal;
            set
            {
                _settings.SidePercentPadding.Horizontal = value;
                OnPropertyChanged(nameof(HorizontalPaddings));
            }
        }

        public int VerticalPaddings
        {
            get => _settings.SidePercentPadding.Vertical;
            set
            {
                _settings.SidePercentPadding.Vertical = value;
                OnPropertyChanged(nameof(VerticalPaddings));
            }
        }

        public bool AddShadows
        {
            get => _settings.IsShadowEnabled;
            set
            {
                _settings.IsShadowEnabled = value;
                OnPropertyChanged(nameof(AddShadows));
            }
        }

        public bool ShadowColorType
        {
            // Inverted against the stored flag: binding true stores UseObjectShadow = false, and
            // binding false stores true.
            get => !_settings.ShdadowColorSettings.UseObjectShadow;
            set
            {
                _settings.ShdadowColorSettings.UseObjectShadow = !value;
                OnPropertyChanged(nameof(ShadowColorType));
            }
        }

        /// <summary>
        /// True only for ShadowType.Generic; it is raised from the SelectedShadowType setter
        /// because it has no setter of its own.
        /// </summary>
        public bool ShowShadowControls => SelectedShadowType.Value == (int)ShadowType.Generic;

        public Option SelectedShadowType
        {
            get => BackgroundShadowOptions.Find(_settings.ShadowType);
            set
            {
                _settings.ShadowType = (ShadowType)value.Value;
                OnPropertyChanged(nameof(SelectedShadowType));
                OnPropertyChanged(nameof(ShowShadowControls));
            }
        }


        public int TranslationXPercents
        {
            get => _settings.DropShadowSettings.TranslateXPercent;
            set
            {
                _settings.DropShadowSettings.TranslateXPercent = value;
                OnPropertyChanged(nameof(TranslationXPercents));
            }
        }

        public int TranslationYPercents
        {
            // The sign flips between the view and the settings: entering 10 stores
            // TranslateYPercent = -10, and a stored -10 reads back as 10.
            get => -_settings.DropShadowSettings.TranslateYPercent;
            set
            {
                _settings.DropShadowSettings.TranslateYPercent = -value;
                OnPropertyChanged(nameof(TranslationYPercents));
            }
        }

        public int ShadowOpacity
        {
            get => _settings.DropShadowSettings.Opacity;
            set
            {
                _settings.DropShadowSettings.Opacity = value;
                OnPropertyChanged(nameof(ShadowOpacity));
            }
        }

        public int ShadowBlurPercent
        {
            get => _settings.DropShadowSettings.BlurRadiusPercent;
            set
            {
                _settings.DropShadowSettings.BlurRadiusPercent = value;
                OnPropertyChanged(nameof(ShadowBlurPercent));
            }
        }

        /// <summary>
        /// The getter returns this field, so it reflects the settings as read in InitColor plus any
        /// edits made through the setter.
        /// </summary>
        private Color _shadowColor;
        public Color ShadowColor
        {
            get { return _shadowColor; }
            set
            {
                _shadowColor = value;
                UpdateColor(_shadowColor);
                OnPropertyChanged(nameof(ShadowColor));
            }
        }

        /// <summary>
        /// Called from the constructor and assigns the field directly, so no change notification
        /// fires; Color.FromRgb gives an alpha of 255.
        /// </summary>
        private void InitColor()
        {
            var colorRGB = _settings.ShdadowColorSettings.ShadowColor;
            _shadowColor = Color.FromRgb(colorRGB.Red, colorRGB.Green, colorRGB.Blue);
        }

        /// <summary>
        /// Only R, G and B are stored, so a half-transparent pick reads back as opaque the next
        /// time InitColor builds the colour.
        /// </summary>
        private void UpdateColor(System.Windows.Media.Color color)
        {
            _settings.ShdadowColorSettings.ShadowColor.Red = color.R;
            _settings.ShdadowColorSettings.ShadowColor.Green = color.G;
            _settings.ShdadowColorSettings.ShadowColor.Blue = color.B;
        }

        private bool _disposed;
        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated calls return early, so base.Dispose runs only once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
