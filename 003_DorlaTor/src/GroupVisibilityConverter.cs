/*
 * Converts a CollectionViewGroup into a Visibility by parsing the group's name as a LocationGroups
 * value. It collapses the group for the enum's default value and shows it for any other value.
 * Input that is not a named group, or whose name does not parse, returns Binding.DoNothing, so the
 * target keeps its current value. Conversion is one-way only.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using DorlaTor;
using DorlaTor.ViewModel;
using LocationGroups = DorlaTor.ViewModel.Groups.LocationGroups;

public class GroupVisibilityConverter : IValueConverter
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value == null)
		{
			return Binding.DoNothing;
		}

		CollectionViewGroup group = value as CollectionViewGroup;
		if (group == null || group.Name == null)
		{
			return Binding.DoNothing;
		}

		LocationGroups locationGroup;
		if (!Enum.TryParse(group.Name.ToString(), out locationGroup))
		{
			return Binding.DoNothing;
		}

		// default(LocationGroups) is the zero value. Enum.TryParse also accepts numeric text, so a
		// group named "0" is collapsed as well.
		return (locationGroup == default(LocationGroups)) ? Visibility.Collapsed : Visibility.Visible;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
