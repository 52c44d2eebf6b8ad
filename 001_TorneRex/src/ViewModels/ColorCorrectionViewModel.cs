/*
 * Exposes color correction settings to a bound view: a channel choice, a hue range, four numeric
 * levels, an AI auto-correction flag and reset commands. The four levels and the hue range read
 * and write the data object that _colorCorrectionSettings returns for its currently selected
 * channel, so the same controls edit a different object once the channel changes. For that reason,
 * changing the channel or resetting everything re-announces every dependent property through
 * AllPropsChanged, and the view re-reads all values.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using System.Collections.Generic;
using System.Windows.Input;

namespace TorneRex
{
    internal class ColorCorrectionViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the per-channel correction data and the selected channel; every level property
        /// below goes through it.
        /// </summary>
        private readonly ColorCorrectionSettings _colorCorrectionSettings;
        /// <summary>
        /// Used only for the AI auto-correction flag, which is stored here rather than in the color
        /// correction settings.
        /// </summary>
        private readonly FilterSettings _filterSettings;

        private bool _disposed;

        public ColorCorrectionViewModel(ColorCorrectionSettings colorCorrectionSettings, FilterSettings filterSettings)
        {
            _colorCorrectionSettings = colorCorrectionSettings;
            _filterSettings = filterSettings;

            // Each single reset goes through the matching property setter, so the value lands in
            // the selected channel's data and the view is notified without extra calls.
            BrightnessToDefaultCommand = new RelayCommand(BrightnessToDefault);
            ContrastToDefaultCommand = new RelayCommand(ContrastToDefault);
            HueToDefaultCommand = new RelayCommand(HueToDefault);
            SaturationToDefaultCommand = new RelayCommand(SaturationToDefault);

            FallBackToDefault = new RelayCommand(AllToDefault);
        }

        public bool AIAutoColorCorrection
        {
            get => _filterSettings.AIColorCorrection;
            set
            {
                _filterSettings.AIColorCorrection = value;
                OnPropertyChanged(nameof(AIAutoColorCorrection));
            }
        }

        private void BrightnessToDefault()
        {
            BrightnessLevel = 0;
        }

        private void ContrastToDefault()
        {
            ContrastLevel = 0;
        }

        /// <summary>
        /// Hue and saturation reset to 100, while brightness and contrast reset to 0.
        /// </summary>
        private void HueToDefault()
        {
            HueLevel = 100;
        }

        private void SaturationToDefault()
        {
            SaturationLevel = 100;
        }

        /// <summary>
        /// SetToDefaults bypasses the property setters, so AllPropsChanged must follow or the bound
        /// controls would keep showing the old values.
        /// </summary>
        private void AllToDefault()
        {
            _colorCorrectionSettings.SetToDefaults();
            AllPropsChanged();
        }

        public ICommand BrightnessToDefaultCommand { get; }
        public ICommand ContrastToDefaultCommand { get; }
        public ICommand HueToDefaultCommand { get; }
        public ICommand SaturationToDefaultCommand { get; }
        public ICommand FallBackToDefault { get; }

        public List<Option> ChannelOptions => ColorCorrectionChanelsOptions.ColorCorrectionChanels;
        public Option CorrectionChannels
        {
            get
            {
                return ColorCorrectionChanelsOptions.Find(_colorCorrectionSettings.CorrectByChannels);
            }
            // The option's Value is cast to CorrectionChannel. Switching the channel changes which
            // data object the level properties reach, so all dependent properties are
            // re-announced, including IsShowRangeSelector.
            set
            {
                _colorCorrectionSettings.CorrectByChannels = (CorrectionChannel)value.Value;
                AllPropsChanged();
            }
        }

        public List<Option> HueRangesOptions => HueRangeOptions.HueRanges;
        public Option SelectedHueRange
        {
            get
            {
                return HueRangeOptions.Find(_colorCorrectionSettings.GetCorectionDataBySelectedChannel().SelectedSaturationRange);
            }
            // The chosen hue range is stored in SelectedSaturationRange of the selected channel's
            // data, and only this property is announced here.
            set
            {
                _colorCorrectionSettings.GetCorectionDataBySelectedChannel().SelectedSaturationRange = (HueSaturationColorRanges)value.Value;
                OnPropertyChanged(nameof(SelectedHueRange));
            }
        }
        /// <summary>
        /// The range selector is shown for a specific channel and hidden when correction applies to
        /// all channels.
        /// </summary>
        public bool IsShowRangeSelector => _colorCorrectionSettings.CorrectByChannels != CorrectionChannel.all;

        /// <summary>
        /// Lists every property whose value depends on the selected channel or on the settings as a
        /// whole; a new property that reads per-channel data must be added here or it will go stale
        /// on a channel switch.
        /// </summary>
        private void AllPropsChanged()
        {
            OnPropertyChanged(nameof(CorrectionChannels));
            OnPropertyChanged(nameof(SelectedHueRange));
            OnPropertyChanged(nameof(IsShowRangeSelector));
            OnPropertyChanged(nameof(BrightnessLevel));
            OnPropertyChanged(nameof(ContrastLevel));
            OnPropertyChanged(nameof(HueLevel));
            OnPropertyChanged(nameof(SaturationLevel));
        }


        /// <summary>
        /// Each level getter calls GetCorectionDataBySelectedChannel again, so a read reflects
        /// whichever channel is selected at that moment.
        /// </summary>
        public int BrightnessLevel
        {
            get => _colorCorrectionSettings.GetCorectionDataBySelectedChannel().BrightnessPrecentage;
            set
            {
                _colorCorrectionSettings.GetCorectionDataBySelectedChannel().BrightnessPrecentage = value;
                OnPropertyChanged(nameof(BrightnessLevel));
            }
        }

        public int ContrastLevel
        {
            get => _colorCorrectionSettings.GetCorectionDataBySelectedChannel().ContrastPrecentage;
            set
            {
                _colorCorrectionSettings.GetCorectionDataBySelectedChannel().ContrastPrecentage = value;
                OnPropertyChanged(nameof(ContrastLevel));
            }
        }

        public int HueLevel
        {
            get => _colorCorrectionSettings.GetCorectionDataBySelectedChannel().HueValue;
            set
            {
                _colorCorrectionSettings.GetCorectionDataBySelectedChannel().HueValue = value;
                OnPropertyChanged(nameof(HueLevel));
            }
        }

        public int SaturationLevel
        {
            get => _colorCorrectionSettings.GetCorectionDataBySelectedChannel().SaturationValue;
            set
            {
                _colorCorrectionSettings.GetCorectionDataBySelectedChannel().SaturationValue = value;
                OnPropertyChanged(nameof(SaturationLevel));
            }
        }

        /// <summary>
        /// The _disposed flag makes repeated calls return early, so base.Dispose runs at most once;
        /// this class holds nothing of its own to release.
        /// </summary>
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
