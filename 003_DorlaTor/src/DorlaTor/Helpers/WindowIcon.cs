using System.Windows;

namespace DorlaTor.Helpers
{
	public static class WindowIcon
	{
		/// <summary>
		/// Gives the main window back the application's own icon (that of the executable).
		/// </summary>
		public static void SetDefaultIcon()
		{
			var window = Application.Current.MainWindow;
			if (window != null)
				window.Icon = null;
		}
	}
}
