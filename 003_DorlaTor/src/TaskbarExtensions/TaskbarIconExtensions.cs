/*
 * Shows custom balloons at the top-right corner of the work area and tracks one prioritized
 * balloon, whose DataContext implements IPriorityBaloon, in static state guarded by a lock. While
 * that balloon is tracked, it blocks balloons of lower or no priority and it blocks blanket
 * closes. Tracking ends when the balloon unloads or is closed by type.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using Hardcodet.Wpf.TaskbarNotification;
namespace DorlaTor.Helpers
{
    public static class TaskbarIconExtensions
    {
        static readonly object sync = new object();
        static FrameworkElement currentElement;

        public static void CloseNonPriorityBaloons(this TaskbarIcon icon)
        {
            lock (sync)
            {
                // A tracked priority balloon stays open; this closes only an unprioritized one.
                if (GetCurrentNotification() != null)
                    return;
                icon.CloseBalloon();
            }
        }

        internal static void ClosePopupOfType<TNotification>(this TaskbarIcon icon)
            where TNotification : IPriorityBaloon
        {
            lock (sync)
            {
                // The tracked element's parent must be a Popup, since the cast throws otherwise.
                if (GetCurrentNotification() is TNotification)
                {
                    ((Popup) currentElement.Parent).IsOpen = false;
                    currentElement = null;
                }
            }
        }

        public static void ShowCustomBaloonAtTopRightCorner(this TaskbarIcon icon, UIElement element, PopupAnimation animation,
            int? timeout = null, int topOffset = 20, int rightOffset = 20)
        {
            lock (sync)
            {
                IPriorityBaloon priority = null;
                var widget = element as FrameworkElement;
                if (widget != null)
                {
                    priority = widget.DataContext as IPriorityBaloon;
                }
                var current = GetCurrentNotification();
                if (current != null)
                {
                    // A balloon of equal priority replaces the current one. For example, with
                    // Normal showing, a Low balloon is dropped and a Normal or High balloon is
                    // shown.
                    if (priority == null || priority.BaloonPriority < current.BaloonPriority) return;
                }
                TaskbarIcon.GetCustomPopupPosition getPos = null;
                // The callback detaches itself on first use, so later balloons get default
                // placement. It returns the work area's top-right corner inset by the offsets; a
                // right edge at 1920 with default offsets gives X 1900.
                getPos = () =>
                {
                    if (icon.CustomPopupPosition == getPos)
                        icon.CustomPopupPosition = null;
                    return new Hardcodet.Wpf.TaskbarNotification.Interop.Point
                    {
                        Y = (int)(SystemParameters.WorkArea.Top + topOffset),
                        X = (int)(SystemParameters.WorkArea.Right - rightOffset)
                    };
                };
                icon.CustomPopupPosition = getPos;
                icon.ShowCustomBalloon(element, animation, timeout);
                if (priority != null)
                {
                    // Only prioritized balloons are tracked, and Unloaded ends that tracking.
                    widget.Unloaded += w_Unloaded;
                    currentElement = widget;
                }
            }
        }

        static IPriorityBaloon GetCurrentNotification()
        {
            if (currentElement == null)
                return null;
            return currentElement.DataContext as IPriorityBaloon;
        }

        static void w_Unloaded(object sender, RoutedEventArgs e)
        {
            var widget = (FrameworkElement) sender;
            // Unsubscribing first makes this handler run once per balloon. The identity check
            // stops an older balloon's unload from clearing a newer tracked balloon.
            widget.Unloaded -= w_Unloaded;
            lock (sync)
            {
                if (sender == currentElement)
                {
                    currentElement = null;
                }
            }
        }
    }
}
