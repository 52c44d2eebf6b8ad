/*
 * One-way WPF converter that turns an ErrorReasons value into its message string from
 * Properties.Resources; AppLogger also calls it directly to build log text. Null becomes an empty
 * string, and ConvertBack throws, so it only suits one-way bindings.
 */
using MetaCollect;
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorneRex
{
    public class ErrorToTextConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null error yields an empty string rather than a resource text.
            if(value is null)
            {
                return "";
            }
            // The unboxing cast needs the enum or its underlying type; a value of an unrelated
            // type throws InvalidCastException here.
            ErrorReasons reason = (ErrorReasons)value;
            // Some reasons map to resources with other names, for example ResizeLimitError to
            // SizeLimitError and BgNotFoundError to BgRemoveError. Any reason not listed here
            // falls to UnknownError.
            return reason switch
            {
                ErrorReasons.WrongFormat => Properties.Resources.WrongFormat,
                ErrorReasons.ImageCorrupted => Properties.Resources.ImageCorrupted,
                ErrorReasons.HashLoadError => Properties.Resources.HashLoadError,
                ErrorReasons.ConvertError => Properties.Resources.ConvertError,
                ErrorReasons.ResizeLimitError => Properties.Resources.SizeLimitError,
                ErrorReasons.TempLoadError => Properties.Resources.TempLoadError,
                ErrorReasons.BgNotFoundError => Properties.Resources.BgRemoveError,
                ErrorReasons.BgCriticalError => Properties.Resources.BgCriticalError,
                ErrorReasons.EnchanceCriticalError => Properties.Resources.EnchanceCriticalError,
                ErrorReasons.EnchanceSplitError => Properties.Resources.EnchanceSplitError,
                ErrorReasons.EnchanceUpscaleError => Properties.Resources.EnchanceUpscaleError,
                ErrorReasons.EnchanceMemoryError => Properties.Resources.EnchanceMemoryError,
                ErrorReasons.WhatermarkCriticalError => Properties.Resources.WhatermarkCriticalError,
                ErrorReasons.WhatermarkNotFounded => Properties.Resources.WhatermarkNotFounded,
                ErrorReasons.AutoColorCriticalError => Properties.Resources.AutoColorCriticalError,
                ErrorReasons.SharpCriticalError => Properties.Resources.SharpCriticalError,
                ErrorReasons.QuantizationCriticalError => Properties.Resources.QuantizationCriticalError,
                ErrorReasons.ReframeCriticalError => Properties.Resources.ReframeCriticalError,
                ErrorReasons.BackupFileNotFounded => Properties.Resources.BackupFileNotFounded,
                _ => Properties.Resources.UnknownError
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
