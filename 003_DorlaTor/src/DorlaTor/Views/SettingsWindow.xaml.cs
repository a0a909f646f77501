/*
 * Code-behind of a modal settings window whose content binds to a SettingsPageVm, with the window
 * itself raising change notifications for a few view-only properties. The protocol tab is enabled
 * only while the VPN is disconnected. Its state comes from the main page's connection state at
 * construction and from VpnConnectionMessage broadcasts after that. The window sits beside the
 * main window on every render. Close requests from the view model and the messenger registration
 * are tied to the window's lifetime. Mouse and key handlers on the Wi-Fi tab move focus so that
 * SSID edits are committed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DorlaTor.Helpers;
using DorlaTor.Messages;
using ConnectionStates = DorlaTor.Core.Ipc.Model.ConnectionStates;
using DorlaTor.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using WpfApplication = DorlaTor.WpfApplication;

namespace DorlaTor.Views
{
    public partial class SettingsWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Click counter that ResetDevOptsClicks sets back to zero on a timer thread, which is why
        /// the reset uses Interlocked.
        /// </summary>
        private int numDevOptionsRequestCliks;
        private readonly Timer devOptsRequestClicksResetTimer;
        private System.Collections.ObjectModel.ObservableCollection<ProtocolDescription> protocols;
        private Visibility devOptsVisibility;
        private bool protocolsSelectionEnabled;
        private string protocolsTabContentTitle;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// List of available VPN protocols
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ProtocolDescription> Protocols
        {
            get { return protocols; }
            // Each of these setters returns early on an equal value, so PropertyChanged is raised
            // only on a real change.
            set { if (object.Equals(protocols, value)) return; protocols = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// View/Hide Developer Options tab
        /// </summary>
        public Visibility DevOptsVisibility
        {
            get { return devOptsVisibility; }
            set { if (devOptsVisibility == value) return; devOptsVisibility = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Enable or disable the Protocol selection tab.
        /// </summary>
        public bool ProtocolsSelectionEnabled
        {
            get { return protocolsSelectionEnabled; }
            set { if (protocolsSelectionEnabled == value) return; protocolsSelectionEnabled = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Bind the title of the Protocols tab content in case or different VPN status
        /// </summary>
        public string ProtocolsTabContentTitle
        {
            get { return protocolsTabContentTitle; }
            set { if (string.Equals(protocolsTabContentTitle, value, StringComparison.Ordinal)) return; protocolsTabContentTitle = value; OnPropertyChanged(); }
        }

        public SettingsWindow()
        {
            // Set before InitializeComponent so the tab is already Collapsed when the XAML content
            // is built.
            DevOptsVisibility = Visibility.Collapsed;
            this.InitializeComponent();

            var settingsVm = new SettingsPageVm();
            DataContext = settingsVm;
            Protocols = settingsVm.ProtocolDescriptions;
            // Apply and Cancel ask for the window to close.
            settingsVm.PropertyChanged += (sender, args) =>
            {
                // The view model can raise this notification with CloseRequested false. Only a
                // true value closes the window.
                if (args.PropertyName == nameof(SettingsPageVm.CloseRequested) && settingsVm.CloseRequested)
                    Close();
            };

            MouseLeftButtonUp += SettingsWnd_OnMouseLeftButtonUp;

            // Created disarmed, with both due time and period infinite. It fires only once
            // rescheduled through Change.
            devOptsRequestClicksResetTimer = new Timer(ResetDevOptsClicks, null, Timeout.Infinite, Timeout.Infinite);

            // connection state
            Messenger.Default.Register<VpnConnectionMessage>(this, OnVpnConnectionStatusChanged);
            // Messages arrive only on later state changes, so the current state is read once here
            // to set the initial tab title and enabled flag.
            SetProtocolsVisisbility(WpfApplication.Current.Context.MainPageVm.ConnectionState);
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first keeps it from turning null between the check and the call
            // if a handler unsubscribes meanwhile.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region group: *** SettingsWindow ***

        protected override void OnRender(DrawingContext drawingContext)
        {
            var mainWindow = WpfApplication.Current.MainWindow;
            // Vertically centres this window on the main window. Example: main height 600 and own
            // height 400 give Top = main Top + 100.
            var calculatedTop = (mainWindow.Height - ActualHeight) / 2;
            Top = mainWindow.Top + calculatedTop;

            // Prefers a spot 10 px left of the main window and falls back to 10 px right of it
            // when that goes off-screen. Example: main Left 200, Width 400, own width 300 gives
            // 200 - 300 - 10 = -110, which is below 0, so Left becomes 200 + 400 + 10 = 610.
            var calculatedLeft = mainWindow.Left - ActualWidth - 10;
            if (calculatedLeft < 0)
            {
                calculatedLeft = mainWindow.Left + mainWindow.Width + 10;
            }
            Left = calculatedLeft;

            base.OnRender(drawingContext);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Stops VpnConnectionMessage delivery to this window once it is closing.
            Messenger.Default.Unregister(this);
            base.OnClosing(e);
        }

        private void CloseWindow(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void SettingsWnd_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only the Wi-Fi tab needs this focus handling.
            if (!TabWifiSec.IsSelected)
                return;

            var textBox = FocusManager.GetFocusedElement(this) as System.Windows.Controls.TextBox;
            if (textBox != null && !textBox.IsMouseOver)
            {
                // Moving focus off a TextBox the mouse is not over makes it lose focus. A binding
                // that updates on lost focus then commits the typed SSID.
                FocusManager.SetFocusedElement(this, TabWifiSec);
            }
        }

        private void TextBoxSsid_KeyEnterUpdate(object sender, KeyEventArgs e)
        {
            // Only Enter commits early; any other key leaves the binding's normal update timing in
            // place.
            if (e.Key != Key.Return) return;

            var textBox = (System.Windows.Controls.TextBox)sender;
            var bindingExpression = textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);

            if (bindingExpression == null) return;

            // Pushes the text to the source right away, then moves focus away as a click outside
            // would.
            bindingExpression.UpdateSource();
            FocusManager.SetFocusedElement(this, TabWifiSec);
        }

        private void TextboxSsid_OnLoaded(object sender, RoutedEventArgs e)
        {
            var tb = (System.Windows.Controls.TextBox) sender;
            // Read-only SSID boxes are not focused on load.
            if (tb.IsReadOnly) return;
            tb.Focus();
        }

        private void SsidListboxItem_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var item = (System.Windows.Controls.ListBoxItem)sender;
            item.IsSelected = true;
            // Selection happens for every item, but focus handling applies only to editable SSID
            // entries.
            if (!(item.DataContext is EditableSsid)) return;

            var control = item.FindVisualChild<System.Windows.Controls.ContentPresenter>();
            var dt = (DataTemplate)ListboxSsids.FindResource(new DataTemplateKey(typeof(EditableSsid)));
            // Locates the template's element named "tbx" inside the item's ContentPresenter. The
            // cast assumes the template defines it and that it is a TextBox.
            var textbox = (System.Windows.Controls.TextBox)dt.FindName("tbx", control);
            // An entry that already has text keeps its current focus. Only an empty one gets the
            // cursor for typing.
            if (!string.IsNullOrEmpty(textbox.Text)) return;

            textbox.Focus();
        }

        #endregion group: *** SettingsWindow ***

        /// <summary>
        /// Open Protocols tab
        /// This function is used to simulate a click on VPN protocol item on the Main Page
        /// </summary>
        public void OpenProtocolsTab()
        {
            TabProtocols.IsSelected = true;
        }

        private void ResetDevOptsClicks(object state)
        {
            Interlocked.Exchange(ref numDevOptionsRequestCliks, 0);
        }

        #region group: *** Connection Status ***

        private void OnVpnConnectionStatusChanged(VpnConnectionMessage msg)
        {
            SetProtocolsVisisbility(msg.ConnectionState);
        }

        private void SetProtocolsVisisbility(ConnectionStates state)
        {
            // Any state other than Disconnected, including transitional ones, locks protocol
            // selection.
            if(state == ConnectionStates.Disconnected)
            {
                ProtocolsTabContentTitle = "Select a VPN Protocol:";
                ProtocolsSelectionEnabled = true;
            }
            else
            {
                ProtocolsTabContentTitle = "Protocol can be changed only when VPN is not connected.";
                ProtocolsSelectionEnabled = false;
            }
        }

        #endregion group: *** Connection Status ***

        private void TabGeneral_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // MinHeight only grows, so switching to a shorter tab never shrinks the control.
            // Example: heights 300 then 250 leave MinHeight at 300.
            TabControl.MinHeight = Math.Max(TabControl.MinHeight, TabControl.ActualHeight);
        }

        private void OnLicensesClick(object sender, RoutedEventArgs e)
        {
            // Opens the licence page shipped beside the application's binaries.
            Misc.Browser.OpenUrl(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licenses.html"));
        }

        private void OnTermsClick(object sender, RoutedEventArgs e)
        {
            Misc.Browser.OpenUrl("https://www.provider.example/legal/terms");
        }
    }
}
