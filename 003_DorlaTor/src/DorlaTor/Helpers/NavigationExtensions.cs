using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Navigation;

namespace DorlaTor.Helpers
{
	public static class NavigationExtensions
	{
		/// <summary>
		/// Navigates to the page's XAML, "/Views/{type name}.xaml", as the views are named.
		/// </summary>
		public static bool Navigate<TPage>(this NavigationService navigationService)
		{
			return navigationService.NavigateByType(typeof(TPage));
		}

		public static bool NavigateByType(this NavigationService navigationService, Type pageType)
		{
			return navigationService.Navigate(new Uri($"/Views/{pageType.Name}.xaml", UriKind.Relative));
		}

		/// <summary>
		/// The first descendant of the given type, depth first, or null.
		/// </summary>
		public static T FindVisualChild<T>(this DependencyObject parent) where T : DependencyObject
		{
			for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				var found = child as T ?? child.FindVisualChild<T>();
				if (found != null)
					return found;
			}

			return null;
		}
	}
}
