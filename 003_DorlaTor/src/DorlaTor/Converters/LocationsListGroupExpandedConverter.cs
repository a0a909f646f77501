/*
 * Decides whether a location group header starts expanded. It takes two bound values: the
 * CollectionViewGroup and the search TextBox.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Globalization;
using DorlaTor.ViewModel;
using System.Windows.Controls;

namespace DorlaTor.Converters
{
    public class LocationsListGroupExpandedConverter : IMultiValueConverter
    {
        #region Implementation of IMultiValueConverter

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other number of values, or a first value that is not a group, gives false, which
            // keeps the group collapsed.
            if (values.Length != 2)
                return false;

            CollectionViewGroup collectionViewGroup = values[0] as CollectionViewGroup;
            if(collectionViewGroup == null)
                return false;

            TextBox tbSearch = values[1] as TextBox;
            // While search text is present, a group is expanded whenever it holds at least one
            // LocationVm with a non-null Name, so matching results are visible.
            if (!string.IsNullOrEmpty(tbSearch?.Text))
            {
                return collectionViewGroup.Items.OfType<LocationVm>().Count(i => i.Name != null) > 0;
            }
            else
            {
                if (collectionViewGroup.Name == null)
                    return false;

                // Without a search, the stored IsExpanded of the LocationGroups entry with the
                // same name is used. An unknown name gives false.
                return LocationGroups.FindByName(collectionViewGroup.Name.ToString())?.IsExpanded ?? false;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
