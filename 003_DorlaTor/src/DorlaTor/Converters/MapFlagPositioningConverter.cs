/*
 * Gives the left or top offset for a flag on the map. The flag's coordinate is first converted
 * with PercentageConverter, using the map width or height as its parameter.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace DorlaTor.Converters
{
    public class MapFlagPositioningConverter : IMultiValueConverter
    {
        private static readonly PercentageConverter percentageConverter = new PercentageConverter();

        #region Implementation of IMultiValueConverter

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 3)
                return Binding.DoNothing;

            // Unresolved bindings supply UnsetValue, which the double casts below cannot handle,
            // so conversion is skipped.
            if (values.Any(v => v == DependencyProperty.UnsetValue))
                return Binding.DoNothing;

            double flagX = (double)values[0];
            double mapWidthOrHeight = (double)values[1];
            double flagWidthOrHeight = (double)values[2];

            // Subtracting half the flag size puts the flag's middle on the converted position. For
            // example, a converted value of 300 and a flag width of 20 give 290.
            return (double)percentageConverter.Convert(flagX, targetType, mapWidthOrHeight, culture) - (flagWidthOrHeight / 2);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
