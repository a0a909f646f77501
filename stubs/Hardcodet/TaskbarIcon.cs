// Stand-in for Hardcodet.Wpf.TaskbarNotification (the WPF tray-icon library the client is written
// against; not served by any registry). Its served fork H.NotifyIcon.Wpf does the work: this
// TaskbarIcon is the fork's, plus the members the client calls under the older names.
using System;
using System.Drawing;
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
	public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
	{
		/// <summary>
		/// Shows a standard balloon tip with a custom icon.
		/// </summary>
		public void ShowBalloonTip(string title, string message, Icon customIcon, bool largeIcon = false)
		{
			ShowNotification(title, message, customIcon == null ? NotificationIcon.Info : NotificationIcon.None,
				customIcon?.Handle, largeIcon);
		}

		/// <summary>
		/// Hides a standard balloon tip that is shown.
		/// </summary>
		public void HideBalloonTip()
		{
			ClearNotifications();
		}
	}
}

namespace Hardcodet.Wpf.TaskbarNotification.Interop
{
	/// <summary>
	/// A screen position in pixels, as the custom popup position callback returns it.
	/// </summary>
	public struct Point
	{
		public int X;
		public int Y;

		public static implicit operator System.Drawing.Point(Point p) => new System.Drawing.Point(p.X, p.Y);
	}
}
