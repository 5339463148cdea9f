/*
 * A binding converter that multiplies a double source by a factor parsed from the string parameter
 * using invariant culture, so 400 with "0.25" gives 100.0. Any other input is returned unchanged.
 * ConvertBack throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Launcher.components
{
    public class PercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double d && parameter is string p
                && double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
            {
                return d * percent;
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
