using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorneRex
{
    /// <summary>
    /// Inverse of NullToVisibilityConverter: a null value shows the element and any other value
    /// hides it, using Hidden so the element keeps its layout space.
    /// </summary>
    public class NullToInvisibilityConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ?  Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
