/*
 * Defines the settings model. Per-filter option classes derive from FilterSettingsBase.
 * FilterSettings aggregates one instance of each with global output limits, and Settings holds
 * folder choices plus the fixed locations of state files. Defaults come from property
 * initialisers; each filter section in FilterSettings is created disabled, although
 * FilterSettingsBase defaults Enabled to true. BackgroundRemove reads BackgroundRemoval,
 * Reframe.Enabled, the size limits and the persistent-session flag, and loads its models through
 * Settings.GetInternalResource.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MetaCollect
{
    public class BackgroundRemovalSettings : FilterSettingsBase
    {
        /// <summary>
        /// Picks the model and its matching input name, tensor size and normalisation in
        /// BackgroundRemove.
        /// </summary>
        public BgRemoveModel ModelType { get; set; }
        /// <summary>
        /// AsIs keeps the source framing; any other value makes BackgroundRemove crop to the object
        /// and recentre it using SidePercentPadding.
        /// </summary>
        public CutoutPostProcess Place { get; set; }

        /// <summary>
        /// Honoured by BackgroundRemove only while Reframe is disabled; otherwise the flat fill
        /// canvas is used.
        /// </summary>
        public bool IsShadowEnabled { get; set; }
        public ShadowType ShadowType { get; set; }

        /// <summary>
        /// Defaults to white; BackgroundRemove builds an SKColor from the three bytes, which is
        /// fully opaque.
        /// </summary>
        public RGBColor FillColor { get; set; } = new RGBColor(255, 255, 255);
        public SidePercentPadding SidePercentPadding { get; set; } = new();
        public ShdaowColorSettings ShdadowColorSettings { get; set; } = new();
        public DropShadowSettings DropShadowSettings { get; set; } = new();
    }

    public class ShdaowColorSettings
    {
        public RGBColor ShadowColor { get; set; } = new RGBColor(0, 0, 0);
        public bool UseObjectShadow { get; set; } = true;
    }

    public class DropShadowSettings
    {
        public int TranslateXPercent { get; set; } 
        /// <summary>
        /// Defaults give a shadow shifted only vertically (X stays 0), with blur 2 and opacity 50.
        /// </summary>
        public int TranslateYPercent { get; set; } = 2;
        public int BlurRadiusPercent { get; set; } = 2;
        public int Opacity { get; set; } = 50;
       

    }

    public class SidePercentPadding
    {
        public int Horizontal { get; set; }
        public int Vertical { get; set; }
        
        /// <summary>
        /// True when either side is positive, e.g. Horizontal 0 and Vertical 5 gives true; zero or
        /// negative on both gives false.
        /// </summary>
        public bool IsPaddingUsed
        {
            get { return Horizontal > 0 || Vertical > 0; }
        }
    }

    public class RGBColor
    {
        /// <summary>
        /// These initialisers are always overwritten, because the only constructor assigns all
        /// three channels.
        /// </summary>
        public byte Red { get; set; } = 255;
        public byte Green { get; set; } = 255;
        public byte Blue { get; set; } = 255;
        public RGBColor(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }
    }

    /// <summary>
    /// One set of brightness, contrast, hue and saturation adjustments; 0 for brightness and
    /// contrast and 100 for hue and saturation are the neutral values that IsChanged compares
    /// against.
    /// </summary>
    public class BaseColorCorretionChannel
    {
        public BaseColorCorretionChannel(HueSaturationColorRanges selectedSaturationRange)
        {
            SelectedSaturationRange = selectedSaturationRange;
        }

        public int BrightnessPrecentage { get; set; } = 0;
        public int ContrastPrecentage { get; set; } = 0;
        public int SaturationValue { get; set; } = 100;
        public int HueValue { get; set; } = 100;

        public HueSaturationColorRanges SelectedSaturationRange { get; set; }

        /// <summary>
        /// True when either group differs from neutral, e.g. BrightnessPrecentage 10 with the rest
        /// untouched gives true.
        /// </summary>
        public bool IsChanged
        {
            get { return IsHueSaturationChanged || IsBrightnessContrastChanged; }
        }
        public bool IsHueSaturationChanged
        {
            get { return SaturationValue != 100 || HueValue != 100; }
        }

        public bool IsBrightnessContrastChanged
        {
            get { return BrightnessPrecentage != 0 || ContrastPrecentage != 0; }
        }

        /// <summary>
        /// Restores neutral values in place and resets the hue range, red unless another range is
        /// passed.
        /// </summary>
        public void SetToDefaults(HueSaturationColorRanges hueSaturationColorRanges = HueSaturationColorRanges.red)
        {
            BrightnessPrecentage = 0;
            ContrastPrecentage = 0;
            SaturationValue = 100;
            HueValue = 100;
            SelectedSaturationRange = hueSaturationColorRanges; 
        }
        /// <summary>
        /// Returns the start and end of the selected range; start can exceed end, as in red (345,
        /// 15) and pinkRed (330, 0).
        /// </summary>
        public (int startRange, int endRange) GetPredefinedHueRange()
        {
            switch (SelectedSaturationRange)
            {
                case HueSaturationColorRanges.red:
                    {
                        return (345, 15);
                    }
                case HueSaturationColorRanges.orange:
                    {
                        return (19, 35);
                    }
                case HueSaturationColorRanges.orangeRed:
                    {
                        return (345, 35);
                    }
                case HueSaturationColorRanges.yellow:
                    {
                        return (45, 65);
                    }
                case HueSaturationColorRanges.orangeYellow:
                    {
                        return (20, 65);
                    }
                case HueSaturationColorRanges.green:
                    {
                        return (100, 135);
                    }
                case HueSaturationColorRanges.yellowGreen:
                    {
                        return (60, 135);
                    }
                case HueSaturationColorRanges.teal:
                    {
                        return (145, 156);
                    }
                case HueSaturationColorRanges.greenTeal:
                    {
                        return (135, 156);
                    }
                case HueSaturationColorRanges.lightBlue:
                    {
                        return (175, 195);
                    }
                case HueSaturationColorRanges.tealLightBlue:
                    {
                        return (156, 195);
                    }
                case HueSaturationColorRanges.blue:
                    {
                        return (220, 255);
                    }
                case HueSaturationColorRanges.lightBlueBlue:
                    {
                        return (195, 255);
                    }
                case HueSaturationColorRanges.violet:
                    {
                        return (265, 295);
                    }
                case HueSaturationColorRanges.blueViolet:
                    {
                        return (255, 295);
                    }
                case HueSaturationColorRanges.pink:
                    {
                        return (300, 330);
                    }
                case HueSaturationColorRanges.violetPink:
                    {
                        return (280, 330);
                    }
                case HueSaturationColorRanges.pinkRed:
                    {
                        return (330, 0);
                    }
                default:
                    // Unlisted enum values fall back to the same range as red.
                    return (345, 15);

            }
        }
    }

    public class ColorCorrectionSettings : FilterSettingsBase
    {
        public CorrectionChannel CorrectByChannels { get; set; }

        /// <summary>
        /// The private setters keep these four instances fixed, so resets and edits always act on
        /// the same objects that the UI and filters hold.
        /// </summary>
        public BaseColorCorretionChannel ColorCorrectionMainChannel { get; private set; } = new BaseColorCorretionChannel(HueSaturationColorRanges.red);
        public BaseColorCorretionChannel ColorCorrectionRedChannel { get; private set; } = new(HueSaturationColorRanges.red);
        public BaseColorCorretionChannel ColorCorrectionGreenChannel { get; private set; } = new(HueSaturationColorRanges.green);
        public BaseColorCorretionChannel ColorCorrectionBlueChannel { get; private set; } = new(HueSaturationColorRanges.blue);


        /// <summary>
        /// Chooses which channel's adjustments apply from CorrectByChannels; any unlisted value
        /// uses the main channel.
        /// </summary>
        public BaseColorCorretionChannel GetCorectionDataBySelectedChannel()
        {
            switch (CorrectByChannels)
            {
                case CorrectionChannel.all: return ColorCorrectionMainChannel;
                case CorrectionChannel.red: return ColorCorrectionRedChannel;
                case CorrectionChannel.green: return ColorCorrectionGreenChannel;
                case CorrectionChannel.blue: return ColorCorrectionBlueChannel;
                default: return ColorCorrectionMainChannel;
            }
        }

        /// <summary>
        /// Each channel gets its own starting range back: main and red get red, green gets green,
        /// blue gets blue.
        /// </summary>
        public void SetToDefaults()
        {
            ColorCorrectionMainChannel.SetToDefaults(HueSaturationColorRanges.red);
            ColorCorrectionRedChannel.SetToDefaults(HueSaturationColorRanges.red);
            ColorCorrectionGreenChannel.SetToDefaults(HueSaturationColorRanges.green);
            ColorCorrectionBlueChannel.SetToDefaults(HueSaturationColorRanges.blue);

        }
    }

    public class EnchanceSettings : FilterSettingsBase
    {
        public EnchanceModelTypes EnchanceModel { get; set; } = EnchanceModelTypes.superFast;
        public bool OptimizeBatching { get; set; } = false;
    }

    public class QuantizeSettings : FilterSettingsBase
    {
        public bool SmoothEnabled { get; set; } = true;
        public double SmoothFactor { get; set; } = 4;
    }

    public class ReframeSettings : FilterSettingsBase
    {
        public bool FindObject { get; set; } = false;
        public System.Drawing.Size AspectRatioSize { get; set; } = new System.Drawing.Size(100, 100);
        public SidePercentPadding SidePercentPadding { get; set; } = new();       
    }

    public class SharpSettings : FilterSettingsBase
    {
        public double SharpLevel { get; set; } = 0.5;
    }

    public class WatermarkSettings : FilterSettingsBase
    {
        public string Path { get; set; } = String.Empty;
        public int SizePercent { get; set; } = 30;
        public double Opacity { get; set; } = 0.5;
        public WatermarkPosition Position { get; set; } = WatermarkPosition.BottomRight;       
    }

    public class FilterSettings
    {
        public bool AIColorCorrection { get; set; } = false;
        public bool UsePersistenInferenceBgRemove { get; set; } = false;
        public bool UsePersistenInferenceEnchance { get; set; } = false;
        public bool UsePersistenInferenceAutoColorCorrection { get; set; } = false;
        public bool UseGPUComputation { get; set; } = false;

        /// <summary>
        /// Serialises only the global output and engine options into JSON, leaving out every
        /// per-filter section; property names in the output match the member names listed.
        /// </summary>
        public string GetOwnSerialization()
        {
            var filterSettingsParams = new
            {
                this.HeightLimit,
                this.WidthLimit,
                this.ResizeInterpolation,
                this.LimitResizeMode,
                this.FinalJPEGCompression,
                this.CompressionThresholdKb,
                this.GlobalExcludes,
                this.UsePNGQuant,
                this.UseProgressiveJPEG,

                this.AIColorCorrection,
                this.UsePersistenInferenceBgRemove,
                this.UsePersistenInferenceEnchance,
                this.UsePersistenInferenceAutoColorCorrection,
                this.UseGPUComputation
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(filterSettingsParams);
        }

        /// <summary>
        /// Every filter section starts with Enabled false, overriding the true default of
        /// FilterSettingsBase.
        /// </summary>
        public EnchanceSettings Enchance { get; set; } = new EnchanceSettings() { Enabled = false };
        public BackgroundRemovalSettings BackgroundRemoval { get; set; } = new() { Enabled = false};
        public ColorCorrectionSettings ColorCorrection { get; set; } = new() { Enabled = false };
        public QuantizeSettings Quantize { get; set; } = new() { Enabled = false };
        public WatermarkSettings Watermark { get; set; } = new WatermarkSettings { Enabled = false };
        public SharpSettings Sharp { get; set; } = new SharpSettings { Enabled = false };        
        public ReframeSettings Reframe { get; set; } = new ReframeSettings { Enabled = false };
        /// <summary>
        /// Pixel limits that LimitImageSize applies with ResizeInterpolation and LimitResizeMode;
        /// BackgroundRemove uses them on its mask file.
        /// </summary>
        public int HeightLimit { get; set; } = 1500;
        public int WidthLimit { get; set; } = 1500;
        public ResizeInterpolation ResizeInterpolation { get; set; } = ResizeInterpolation.Lanczos3;
        public LimitResizeMode LimitResizeMode { get; set; } = LimitResizeMode.AutoMax;
        public int FinalJPEGCompression { get; set; } = 85;  
        public int CompressionThresholdKb { get; set; } = 100;
        public FilterExludes GlobalExcludes { get; set; } = new FilterExludes();
        public bool UsePNGQuant { get; set; } = true;
        public bool UseProgressiveJPEG { get; set; } = true;
    }

    public class FilterSettingsBase
    {
        /// <summary>
        /// New sections default to enabled unless their creator sets otherwise, as FilterSettings
        /// does.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Per-filter exclusions, separate from the GlobalExcludes list in FilterSettings.
        /// </summary>
        public FilterExludes Exludes { get; set; } = new FilterExludes();
    }

    public class FilterExludes
    {
        public List<ExcludeSize> ExcludeSizes { get; set; } = new List<ExcludeSize>();
        public List<string> ExcludeNames { get; set; } = new List<string>();
    }

    public class ExcludeSize
    {
        public ExcludeSize(int height, int width, ExludeSizeComparsionType comparsionType, List<string> excludeNames)
        {
            Height = height;
            Width = width;
            ComparsionType = comparsionType;
            ExcludeNames = excludeNames;
        }

        public List<string> ExcludeNames { get; set; } = new List<string>();
        public int Height { get; set; }
        public int Width { get; set; }
        public ExludeSizeComparsionType ComparsionType { get; set; }

        /// <summary>
        /// Joins Height and Width with no separator, then the numeric comparison type, e.g. Height
        /// 100, Width 50, type 1 gives "10050-1".
        /// </summary>
        public string GetComparsionValue()
        {
            return $"{Height}{Width}-{(int)ComparsionType}";
        }
    }

    public class Settings
    {
        /// <summary>
        /// Constructor defaults match the property initialisers, so calling it with no arguments
        /// gives the same state as those initialisers.
        /// </summary>
        public Settings(
            string imagesFolder = "C:\\DALTEZA\\Photo",
            string backupFolder = "C:\\DALTEZA\\BackupPhoto",
            bool syncOnStartup = true,
            bool firstBackupCreated = false,
            bool baseSettingsCompleted = false,
            bool processSameImages = true)
        {
            ImagesFolder = imagesFolder;
            BackupFolder = backupFolder;
            SyncOnStartup = syncOnStartup;
            FirstBackupCreated = firstBackupCreated;
            BaseSettingsCompleted = baseSettingsCompleted;
            ProcessSameImages = processSameImages;
        }

        private const string _baseImagesFolder = "C:\\DALTEZA\\Photo";
        private const string _baseBackupFolder = "C:\\DALTEZA\\BackupPhoto";

        public string SettingVersion { get; set; } = "1";
        public string ImagesFolder { get; set; } = _baseImagesFolder;
        public string BackupFolder { get; set; } = _baseBackupFolder;

        /// <summary>
        /// Computed on each read from BackupFolder, e.g. "Backup" becomes "Backup_deleted", so it
        /// follows any change to BackupFolder.
        /// </summary>
        public string DeleteBackupFolder => BackupFolder + "_deleted";

        public bool SyncOnStartup { get; set; } = true;
        public bool FirstBackupCreated { get; set; }
        public bool BaseSettingsCompleted { get; set; }
        public bool ProcessSameImages { get; set; } = true;
        public bool SaveDeletedPhotos { get; set; } = true;

        /// <summary>
        /// Resolves a file inside the "model" folder of the application base directory, which does
        /// not depend on the process working directory.
        /// </summary>
        public static string GetInternalResource(string fileName)
        {
            string folderPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model");
            return System.IO.Path.Combine(folderPath, fileName);
        }

        [JsonIgnore]
        public static string CurrentSettingsFolder { get; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Current");

        [JsonIgnore]
        public static string LastPhotoState { get; } = System.IO.Path.Combine(CurrentSettingsFolder, "photos.json");
        [JsonIgnore]
        public static string CurrentSettings { get; } = System.IO.Path.Combine(CurrentSettingsFolder, "settings.json");
        [JsonIgnore]
        public static string FilterSettings { get; } = System.IO.Path.Combine(CurrentSettingsFolder, "filters.json");
        [JsonIgnore]
        public static string TempFolder { get; } = System.IO.Path.Combine(CurrentSettingsFolder, "temp");

    }

}
