/*
 * Tells whether a page indicator belongs to the current welcome page. It compares the indicator's
 * position inside its parent Panel with the bound page index.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Converters
{
    public class WelcomePageSliderIndicatorConverter : IMultiValueConverter
    {
        #region Implementation of IMultiValueConverter

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length != 2)
                return Binding.DoNothing;

            // The page index must arrive as a boxed int. Any other value leaves the target
            // unchanged.
            if (!(values[0] is int))
                return Binding.DoNothing;

            int currentPageIndex = (int)values[0];

            FrameworkElement indicatorItem = values[1] as FrameworkElement;
            if (indicatorItem == null)
                return Binding.DoNothing;

            // The index comes from the parent's Children, so the indicator must sit directly in a
            // Panel.
            Panel indicatorParent = indicatorItem.Parent as Panel;
            if (indicatorParent == null)
                return Binding.DoNothing;

            // For example, the third child of the panel has index 2, so it is true only when the
            // current page index is 2.
            return indicatorParent.Children.IndexOf(indicatorItem) == currentPageIndex;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
