using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace TorneRex
{
    /// <summary>
    /// Picks the first message for the property named by ConverterParameter from a dictionary of
    /// error lists; it is the text counterpart of ErrorToVisibilityConverter.
    /// </summary>
    public class FirstErrorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Dictionary<string, List<string>> errors)
            {
                var name = parameter as string;

                if (name != null)
                {
                    if (errors.ContainsKey(name) && errors[name].Count > 0)
                    {
                        // With errors["Path"] = ["Required", "Too long"] and parameter "Path" this
                        // returns "Required". A missing key, an empty list, a null parameter or
                        // another value type returns an empty string.
                        return errors[name][0];
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
