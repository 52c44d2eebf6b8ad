using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorneRex
{
    /// <summary>
    /// Turns an image path into its preview by asking the SidePreviewsStore passed to the
    /// constructor. Values that are not strings give null, and ConvertBack throws.
    /// </summary>
    internal class ImagePathToPreviewBitmapConverter : IValueConverter
    {
        private readonly SidePreviewsStore _storeProvider;
        public ImagePathToPreviewBitmapConverter(SidePreviewsStore storeProvider)
        {
            _storeProvider = storeProvider;
        }
        public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string imagePath)
            {
                // Whatever GetPreview returns, including null, goes to the binding unchanged.
                return _storeProvider.GetPreview(imagePath);
            }

            return null!;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
