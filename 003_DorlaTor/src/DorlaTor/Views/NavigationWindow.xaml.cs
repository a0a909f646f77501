/*
 * Main navigation window. If the app profile asks for a minimized start, or the app was launched
 * because of an unsecured Wi-Fi connection, it starts hidden and minimized, then navigates to the
 * context's initial page. Closing the window is cancelled and turned into the same minimize step.
 * After the native handle exists, a window-procedure hook picks up WM_POWERBROADCAST messages and
 * sends each recognised power event code as a PowerEventMessage through the default messenger on a
 * thread-pool thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using DorlaTor.Helpers;
using DorlaTor.Messages;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for NavigationWindow.xaml
    /// </summary>
    public partial class NavigationWindow
    {
        public NavigationWindow()
        {
            if (Settings.current.GetAppProfile().StartMinimized || CmdArgs.StartedDueToUnsecuredWifiConnection)
            {
                Visibility = Visibility.Hidden;
                MinimizeToTray();
            }
            Source = WpfApplication.Current.Context.InitialPage;

            Closing += OnClosing;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        }

        /// <summary>
        /// Prevents the App from quitting when the user closes the window and instead minimizes it to the tray.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void OnClosing(object sender, CancelEventArgs cancelEventArgs)
        {
            // don't close: put the app in the background
            cancelEventArgs.Cancel = true;
            MinimizeToTray();
        }

        //---------------------------------------------------------------------------------------
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // OnSourceInitialized is the earliest point where the window's HwndSource exists, so
            // the hook is attached here rather than in the constructor.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(this.WndProc);
        }

        //---------------------------------------------------------------------------------------
        private const int WM_POWERBROADCAST = 0x0218;

        //---------------------------------------------------------------------------------------
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == NavigationWindow.WM_POWERBROADCAST)
            {
                var pec = (PowerEventCode)wParam.ToInt32();
                // wParam values that are not members of PowerEventCode are dropped without sending
                // a message.
                if (!Enum.IsDefined(typeof(PowerEventCode), pec))
                {
                    return IntPtr.Zero;
                }

                // Sending from the thread pool keeps messenger recipients off the window's message
                // loop; recipients that touch the UI must marshal back themselves.
                ThreadPool.QueueUserWorkItem(st =>
                {
                    Messenger.Default.Send(new PowerEventMessage(pec));
                });
            }

            // Returns zero and leaves handled false, so every message also goes through default
            // processing.
            return IntPtr.Zero;
        }

        private void MinimizeToTray()
        {
            // The window is minimized while it still has a taskbar button, and the button is
            // removed afterwards.
            ShowInTaskbar = true;
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
        }
    }
}
