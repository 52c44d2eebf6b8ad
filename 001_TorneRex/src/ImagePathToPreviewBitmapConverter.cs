using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorneRex
{
    internal class ImagePathToPreviewBitmapConverter : IValueConverter
    {
        private readonly SidePreviewsStore _storeProvider;
        public ImagePathToPreviewBitmapConverter(SidePreviewsStore storeProvider)
        {
            _storeProvider = storeProvider;
        }
        public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        {
            var store = _storeProvider;

            if (value is string imagePath)
            {
                return store.GetPreview(imagePath);
            }

            return null!;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
