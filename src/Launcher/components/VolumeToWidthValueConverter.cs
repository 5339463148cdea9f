/*
 * A binding converter that multiplies a double volume by a factor parsed invariantly from the
 * string parameter, so 0.5 with "200" gives a width of 100.0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Launcher.components
{
    public class VolumeToWidthValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double w = 0;


            // Check if value is a double and parameter is a convertible string
            if (value is double volumeValue && parameter is string percStr && double.TryParse(percStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double percentageValue))
            {
                return volumeValue * percentageValue;
            }

            // A non-double value, or a parameter that is missing or unparsable, gives a width of
            // 0.0.
            return w;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
