/*
 * Static option lists for dialog pickers, each pairing a display label with the integer value of a
 * MetaCollect enum member, or with a plain index for filtering and sorting. Most classes also
 * offer GetFirst, which returns the list's first entry as the default, and Find. Find casts an
 * enum value to int, returns the first option with that Value and falls back to GetFirst when none
 * matches. List order therefore decides both what a picker shows first and what an unlisted value
 * turns into. The fields are readonly, but the lists they hold are shared mutable instances seen
 * by every caller.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorneRex
{
    /// <summary>
    /// Background removal models; the generic model is first and is therefore the fallback.
    /// </summary>
    internal static class BackgroundModelsOptions
    {
        public static readonly List<Option> BgModels = new List<Option>
        {
            new Option (Properties.Resources.BgModelGeneric, (int)MetaCollect.BgRemoveModel.generic),
            new Option (Properties.Resources.BgModelHuman, (int)MetaCollect.BgRemoveModel.human),
            new Option (Properties.Resources.BgModelQuality, (int)MetaCollect.BgRemoveModel.quality),
        };

        public static Option GetFirst() => BgModels[0];

        public static Option Find(MetaCollect.BgRemoveModel option)
        {
            // Matching is by integer value, so an enum value that is not listed, such as one cast
            // from an arbitrary int, comes back as the first option (generic).
            var setOption = BgModels.FirstOrDefault(x => x.Value == (int)option);

            if (setOption == null)
            {
                return GetFirst();
            }

            return setOption;
        }
    }

    /// <summary>
    /// Cutout placement choices; an unmatched value maps to AsIs.
    /// </summary>
    internal static class BackgroundPlacePosition
    {
        public static readonly List<Option> PlaceOptions = new List<Option>
        {
            new Option (Properties.Resources.PlaceAsIs, (int)MetaCollect.CutoutPostProcess.AsIs),
            new Option (Properties.Resources.PlaceCenter, (int)MetaCollect.CutoutPostProcess.Center),
        };

        public static Option GetFirst() => PlaceOptions[0];

        public static Option Find(MetaCollect.CutoutPostProcess option)
        {
            var setOption = PlaceOptions.FirstOrDefault(x => x.Value == (int)option);

            if (setOption == null)
            {
                return GetFirst();
            }

            return setOption;
        }
    }

    /// <summary>
    /// Shadow types with literal labels instead of resource strings; an unmatched value maps to
    /// Generic.
    /// </summary>
    internal static class BackgroundShadowOptions
    {
        public static readonly List<Option> ShadowTypes = new List<Option>
        {
            new Option ("Тінь", (int)MetaCollect.ShadowType.Generic),
            new Option ("Контактна Тінь", (int)MetaCollect.ShadowType.Contact),
        };

        public static Option GetFirst() => ShadowTypes[0];

        public static Option Find(MetaCollect.ShadowType option)
        {
            var setOption = ShadowTypes.FirstOrDefault(x => x.Value == (int)option);

            if (setOption == null)
            {
                return GetFirst();
            }

            return setOption;
        }
    }

    /// <summary>
    /// Colour correction channels; the whole-image option comes first and is the fallback.
    /// </summary>
    internal static class ColorCorrectionChanelsOptions
    {
        public static readonly List<Option> ColorCorrectionChanels = new List<Option>
        {
            new Option ("Усе зображення", (int)MetaCollect.CorrectionChannel.all),
            new Option ("Червоний", (int)MetaCollect.CorrectionChannel.red),
            new Option ("Зелений", (int)MetaCollect.CorrectionChannel.green),
            new Option ("Синій", (int)MetaCollect.CorrectionChannel.blue),
        };

        public static Option GetFirst() => ColorCorrectionChanels[0];

        public static Option Find(MetaCollect.CorrectionChannel option)
        {
            var setOption = ColorCorrectionChanels.FirstOrDefault(x => x.Value == (int)option);

            if (setOption == null)
            {
                return GetFirst();
            }

            return setOption;
        }
    }

    /// <summary>
    /// Hue ranges for hue and saturation adjustment. Each two-colour range comes right after the
    /// later of its two colours in this list (orange-red after orange, orange-yellow after yellow),
    /// and red is first and the fallback.
    /// </summary>
    internal static class HueRangeOptions
    {
        public static readonly List<Option> HueRanges = new List<Option>
        {
            new Option ("червоний", (int)MetaCollect.HueSaturationColorRanges.red),
            new Option ("помаранчевий", (int)MetaCollect.HueSaturationColorRanges.orange),
            new Option ("червоно - помаранчевий", (int)MetaCollect.HueSaturationColorRanges.orangeRed),
            new Option ("жовтий", (int)MetaCollect.HueSaturationColorRanges.yellow),
            new Option ("помаранчево - жовтий", (int)MetaCollect.HueSaturationColorRanges.orangeYellow),
            new Option ("зелений", (int)MetaCollect.HueSaturationColorRanges.green),
            new Option ("жовто - зелений", (int)MetaCollect.HueSaturationColorRanges.yellowGreen),
            new Option ("смарагдовий", (int)MetaCollect.HueSaturationColorRanges.teal),
            new Option ("смарагдово - зелений", (int)MetaCollect.HueSaturationColorRanges.greenTeal),
            new Option ("блакитний", (int)MetaCollect.HueSaturationColorRanges.lightBlue),
            new Option ("смарагдово - блакитний", (int)MetaCollect.HueSaturationColorRanges.tealLightBlue),
            new Option ("синій", (int)MetaCollect.HueSaturationColorRanges.blue),
            new Option ("блакитно - синій", (int)MetaCollect.HueSaturationColorRanges.lightBlueBlue),
            new Option ("фіолетовий", (int)MetaCollect.HueSaturationColorRanges.violet),
            new Option ("фіолетово - синій", (int)MetaCollect.HueSaturationColorRanges.blueViolet),
            new Option ("рожевий", (int)MetaCollect.HueSaturationColorRanges.pink),
            new Option ("фіолетово - рожевий", (int)MetaCollect.HueSaturationColorRanges.violetPink),
            new Option ("рожево - червоний", (int)MetaCollect.HueSaturationColorRanges.pinkRed),
        };

        public static Option GetFirst() => HueRanges[0];

        public static Option Find(MetaCollect.HueSaturationColorRanges option)
        {
            var setOption = HueRanges.FirstOrDefault(x => x.Value == (int)option);

            if (setOption == null)
            {
                return GetFirst();
            }

            return setOption;
        }
    }

    /// <summary>
    /// Size comparison operators for exclusions, kept in two parallel lists with the same values:
    /// one with worded labels, one with symbols. The isSymbol flag picks the list for both lookup
    /// and fallback, so Equal is the default either way.
    /// </summary>
    internal static class ComparsionOptions
    {
        public static readonly List<Option> Comparsions = new List<Option>
        {
            new Option (TorneRex.Properties.Resources.ValueEqual, (int)MetaCollect.ExludeSizeComparsionType.Equal),
            new Option (TorneRex.Properties.Resources.ValueLess, (int)MetaCollect.ExludeSizeComparsionType.Less),
            new Option (TorneRex.Properties.Resources.ValueMore, (int)MetaCollect.ExludeSizeComparsionType.Greater),
            new Option (TorneRex.Properties.Resources.ValueLessOrEqual, (int)MetaCollect.ExludeSizeComparsionType.LessOrEqual),
            new Option (TorneRex.Properties.Resources.ValueMoreOrEqual, (int)MetaCollect.ExludeSizeComparsionType.GreaterOrEqual),
        };

        public static readonly List<Option> ComparsionsSymbols = new List<Option>
        {
            new Option ("=", (int)MetaCollect.ExludeSizeComparsionType.Equal),
            new Option ("<", (int)MetaCollect.ExludeSizeComparsionType.Less),
            new Option (">", (int)MetaCollect.ExludeSizeComparsionType.Greater),
            new Option ("<=", (int)MetaCollect.ExludeSizeComparsionType.LessOrEqual),
            new Option (">=", (int)MetaCollect.ExludeSizeComparsionType.GreaterOrEqual),
        };

        public static Option GetFirst(bool isSymbol) => (isSymbol ? ComparsionsSymbols : Comparsions)[0];

        public static Option Find(MetaCollect.ExludeSizeComparsionType option, bool isSymbol)
        {
            // Find(Greater, true) returns the ">" option, while Find(Greater, false) returns the
            // ValueMore label with the same Value.
            var setOption = (isSymbol ? ComparsionsSymbols : Comparsions).FirstOrDefault(x => x.Value == (int)option);

            if (setOption == null)
            {
                return GetFirst(isSymbol);
            }

            return setOption;
        }
    }

    /// <summary>
    /// Enhancement models, listed as fast, quality, super-fast, so the fallback is fast.
    /// </summary>
    internal static class EnchanceOptions
    {
        public static readonly List<Option> EnchanceModels = new List<Option>
        {
            new Option (TorneRex.Properties.Resources.EnchanceFast, (int)MetaCollect.EnchanceModelTypes.fast),
            new Option (TorneRex.Properties.Resources.EnchanceQuality, (int)MetaCollect.EnchanceModelTypes.quality),
            new Option (TorneRex.Properties.Resources.EnchanceSuperFast, (int)MetaCollect.EnchanceModelTypes.superFast),
        };

        public static Option GetFirst() => EnchanceModels[0];

        public static Option Find(MetaCollect.EnchanceModelTypes option)
        {
            var setOption = EnchanceModels.FirstOrDefault(x => x.Value == (int)option);

            if (setOption == null)
            {
                return GetFirst();
            }

            return setOption;
        }
    }

    /// <summary>
    /// Filter and sort choices whose Values are written out by hand to equal their list positions;
    /// there is no Find, and the constants below name those values, so a new entry needs its own
    /// value and constant.
    /// </summary>
    internal static class FilterAndSortOptions
    {
        public static readonly List<Option> FilterOptions = new List<Option>
        {
            new Option(TorneRex.Properties.Resources.FilterDefault, 0),
            new Option(TorneRex.Properties.Resources.FilterErrors, 1),
            new Option(TorneRex.Properties.Resources.FilterProcessed, 2),
            new Option(TorneRex.Properties.Resources.FilterNotProcessed, 3),
            new Option(TorneRex.Properties.Resources.FilterOnlyExludes, 4),
            new Option(TorneRex.Properties.Resources.FilterPartialExludes, 5),
            new Option(TorneRex.Properties.Resources.FilterForProcessing, 6)
        };

        public static readonly List<Option> SortOptions = new List<Option>
        {
            new Option(TorneRex.Properties.Resources.SortDefault, 0),
            new Option(TorneRex.Properties.Resources.SortByName, 1),
            new Option(TorneRex.Properties.Resources.SortByDimensionsDesc, 2),
            new Option(TorneRex.Properties.Resources.SortByDimensions, 3),
            new Option(TorneRex.Properties.Resources.SortBySizeDesc, 4),
            new Option(TorneRex.Properties.Resources.SortBySize, 5),
        };

        // Values of FilterOptions (their positions); All is also SortOptions' first, no sorting.
        public const int All = 0;
        /// <summary>
        /// Matches FilterErrors.
        /// </summary>
        public const int NotOk = 1;
        /// <summary>
        /// Matches FilterProcessed.
        /// </summary>
        public const int OK = 2;
        /// <summary>
        /// Matches FilterNotProcessed.
        /// </summary>
        public const int IsNotProcessed = 3;
        /// <summary>
        /// Matches FilterOnlyExludes.
        /// </summary>
        public const int IsGloballyExluded = 4;
        /// <summary>
        /// Matches FilterPartialExludes.
        /// </summary>
        public const int IsFilterExluded = 5;
        /// <summary>
        /// Matches FilterForProcessing.
        /// </summary>
        public const int ReadyToProcess = 6;

        // Values of SortOptions (their positions).
        public const int Alphabet = 1;
        /// <summary>
        /// Matches SortByDimensionsDesc: in these constant names Size means image dimensions, while
        /// FileSize means size in bytes.
        /// </summary>
        public const int BiggerSizeFirst = 2;
        /// <summary>
        /// Matches SortByDimensions.
        /// </summary>
        public const int SmallerSizeFirst = 3;
        /// <summary>
        /// Matches SortBySizeDesc, the byte-size sort with the largest first.
        /// </summary>
        public const int BiggerFileSizeFirst = 4;
        /// <summary>
        /// Matches SortBySize.
        /// </summary>
        public const int SmallerFileSizeFirst = 5;
    }

    /// <summary>
    /// Resize interpolation choices; Bilinear is first and the fallback.
    /// </summary>
    internal static class InterpolationOptions
    {
        public static readonly List<Option> InterpolationList = new List<Option>
        {
            new Option ("Лінійно", (int)MetaCollect.ResizeInterpolation.Bilinear),
            new Option ("Якісно", (int)MetaCollect.ResizeInterpolation.Bicubic),
            new Option ("Якісно + посилення невеликих деталей", (int)MetaCollect.ResizeInterpolation.BicubicSharper),
            new Option ("Збалансовано", (int)MetaCollect.ResizeInterpolation.Lanczos3),
            new Option ("Збалансовано + посилення невеликих деталей", (int)MetaCollect.ResizeInterpolation.Lanczos3Sharper),
        };

        public static Option GetFirst() => InterpolationList[0];

        public static Option Find(MetaCollect.ResizeInterpolation option)
        {
            var setOption = InterpolationList.FirstOrDefault(x => x.Value == (int)option);

            if (setOption == null)
            {
                return GetFirst();
            }

            return setOption;
        }
    }

    /// <summary>
    /// Resize limit modes: fixed width, fixed height, or automatic on the smaller or larger side;
    /// Width is the fallback.
    /// </summary>
    internal static class LimitSizeOptions
    {
        public static readonly List<Option> LimitSizeList = new List<Option>
        {
            new Option ("Обмежувати ширину", (int)MetaCollect.LimitResizeMode.Width),
            new Option ("Обмежувати висоту", (int)MetaCollect.LimitResizeMode.Height),
            new Option ("Автоматично (Обмежувати меншу сторону)", (int)MetaCollect.LimitResizeMode.AutoMin),
            new Option ("Автоматично (Обмежувати бiльшу сторону)", (int)MetaCollect.LimitResizeMode.AutoMax),
        };

        public static Option GetFirst() => LimitSizeList[0];

        public static Option Find(MetaCollect.LimitResizeMode option)
        {
            var setOption = LimitSizeList.FirstOrDefault(x => x.Value == (int)option);

            if (setOption == null)
            {
                return GetFirst();
            }

            return setOption;
        }
    }

    /// <summary>
    /// Watermark positions; TopLeft is first and the fallback, and Center is last.
    /// </summary>
    internal static class WatermarkPostionOptions
    {
        public static readonly List<Option> Positions = new List<Option>
        {
            new Option (TorneRex.Properties.Resources.TopLeft, (int)MetaCollect.WatermarkPosition.TopLeft),
            new Option (TorneRex.Properties.Resources.TopRight, (int)MetaCollect.WatermarkPosition.TopRight),
            new Option (TorneRex.Properties.Resources.BottomLeft, (int)MetaCollect.WatermarkPosition.BottomLeft),
            new Option (TorneRex.Properties.Resources.BottomRight, (int)MetaCollect.WatermarkPosition.BottomRight),
            new Option (TorneRex.Properties.Resources.Center, (int)MetaCollect.WatermarkPosition.Center),
        };

        public static Option GetFirst() => Positions[0];

        public static Option Find(MetaCollect.WatermarkPosition option)
        {
            var setOption = Positions.FirstOrDefault(x => x.Value == (int)option);

            if (setOption == null)
            {
                return GetFirst();
            }

            return setOption;
        }
    }
}
