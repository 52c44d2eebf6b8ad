using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace TorneRex
{
    /// <summary>
    /// Loads an image file from a path into a frozen BitmapImage. Blank paths, missing files and
    /// any load failure all give null.
    /// </summary>
    public class StringToImageSourceConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string path && !string.IsNullOrWhiteSpace(path))
            {
                // Проверяем наличие файла
                if (!File.Exists(path))
                    return null;

                // The file can vanish or become unreadable between the existence check and the
                // open, and the catch turns that into null as well.
                try
                {
                    // Открываем поток только для чтения
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                    var img = new BitmapImage();
                    // OnLoad reads all the data during EndInit. That is needed because the using
                    // declaration closes the stream when this block exits, and it also means the
                    // file is not left open.
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad; // мгновенная подгрузка
                    img.StreamSource = stream;
                    img.EndInit();
                    img.Freeze(); // делает изображение потокобезопасным

                    return img;
                }
                catch
                {
                    // Если не удалось открыть/загрузить — возвращаем null
                    return null;
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
