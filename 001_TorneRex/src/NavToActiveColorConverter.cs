using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace TorneRex
{
    /// <summary>
    /// Marks a navigation item as active when the current view model's type name matches
    /// ConverterParameter, ignoring case.
    /// </summary>
    public class NavToActiveColorConverter : IValueConverter
    {
        /// <summary>
        /// Each converter instance creates both brushes once and returns those same objects every
        /// time. Active is opaque, while NotActive uses alpha 100 of 255.
        /// </summary>
        readonly SolidColorBrush Active = new SolidColorBrush(Color.FromRgb(255, 171, 102));
        readonly SolidColorBrush NotActive = new SolidColorBrush(Color.FromArgb(100, 225, 225, 225));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is BaseViewModel viewModel)
            {
                var name = parameter as string;

                if (name != null)
                {
                    // For a PhotoViewModel instance, the parameter "photoviewmodel" or
                    // "PhotoViewModel" gives Active. A null parameter or a value that is not a
                    // view model gives NotActive.
                    if (viewModel.GetType().Name.ToLower() != name.ToLower())
                    {
                        return NotActive;
                    }
                    else
                    {
                        return Active;
                    }
                }
            }
            return NotActive;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
