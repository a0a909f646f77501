using System;
using System.Globalization;
using System.Windows.Data;

namespace DorlaTor.Converters
{
    /// <summary>
    /// A share (a fraction of 1, e.g. a flag's place on the map) of the size given as the
    /// parameter, in the size's units.
    /// </summary>
    public class PercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value, culture) * System.Convert.ToDouble(parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value, culture) / System.Convert.ToDouble(parameter, culture);
        }
    }
}
