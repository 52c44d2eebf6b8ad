/*
 * Formats a long byte count as text with a unit scaled by 1024, for one-way WPF bindings, and can
 * put a plus sign on positive values.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorneRex
{
	public class BytesToReadableSizeConverter : IValueConverter
	{
		public static string FormatBytes(long byteCount, bool showSign = false)
		{
			string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
			if (byteCount == 0)
				return "0" + suf[0];
			long bytes = Math.Abs(byteCount);
			// Picks the unit by powers of 1024: for 1536, log base 1024 is about 1.06, which
			// floors to 1 (KB), and 1536/1024 = 1.5, giving 1.5 KB. long.MaxValue reaches only
			// place 6, the last suffix.
			int place = System.Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
			double num = Math.Round(bytes / Math.Pow(1024, place), 1);
			var result = Math.Sign(byteCount) * num;

			if (result == 0)
			{
				return string.Empty;
			}

			// A negative count keeps the minus it got from the multiplication above; the plus
			// appears only when showSign is set.
			var sign = result > 0 && showSign ? "+" : "";

			// ToString uses the current culture, so the decimal separator follows it.
			return sign + result.ToString() + " " + suf[place];
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is long)
			{
				// Only the string "true" turns the sign on; other strings and a missing parameter
				// leave it off, and a value that is not a long gives an empty string.
				var showSign = parameter as string;
				if (showSign != null)
				{
					return BytesToReadableSizeConverter.FormatBytes((long)value, showSign == "true");
				}
				else
				{
					return BytesToReadableSizeConverter.FormatBytes((long)value);
				}
			}
			else
			{
				return "";
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
