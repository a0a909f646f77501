/*
 * Returns the centre point of a flag from its left, top, width and height. For example, 100, 50,
 * 20 and 30 give Point(110, 65).
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace DorlaTor.Converters
{
    public class MapFlagAnimationCenterConverter : IMultiValueConverter
    {
        #region Implementation of IMultiValueConverter

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 4)
                return Binding.DoNothing;

            // A binding source that has not resolved yet supplies UnsetValue. Converting then
            // would fail at the double casts, so the target is left unchanged.
            if (values.Any(v => v == DependencyProperty.UnsetValue))
                return Binding.DoNothing;

            double left = (double)values[0];
            double top = (double)values[1];
            double flagWidth = (double)values[2];
            double flagHeight = (double)values[3];

            return new Point(left + (flagWidth / 2), top + (flagHeight / 2));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
