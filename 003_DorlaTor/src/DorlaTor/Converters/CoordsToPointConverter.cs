/*
 * Builds a WPF Point from two bound coordinate values, with an optional uniform scale.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace DorlaTor.Converters
{
    public class CoordsToPointConverter : IMultiValueConverter
    {
        #region Implementation of IMultiValueConverter

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double x = 0;
            double y = 0;

            double scale = 1;

            // The scale applies only when the parameter is a boxed double. A string such as
            // ConverterParameter="2" from XAML is not one, so the scale stays 1.
            if (parameter != null && parameter is double)
            {
                scale = (double)parameter;
            }

            if (values.Length > 0)
            {
                // Values are parsed with the invariant culture. A null or non-IConvertible value
                // becomes 0. For example, values 10 and "20" with parameter 0.5 give Point(5, 10).
                x = ((values[0]) as IConvertible)?.ToDouble(CultureInfo.InvariantCulture) ?? 0;
            }

            if (values.Length > 1)
            {
                y = ((values[1]) as IConvertible)?.ToDouble(CultureInfo.InvariantCulture) ?? 0;
            }

            return new Point(x * scale, y * scale);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
