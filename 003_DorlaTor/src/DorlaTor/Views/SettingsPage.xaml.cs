/*
 * Settings page whose five tab headers act as jump links into one scrolling list of sections.
 * Clicking a header marks it selected, scrolls the viewer to the bottom and then brings the
 * matching section into view. Scrolling by hand picks a header from the vertical offset instead.
 * SelectTabHeader is the one place that changes selection, so only one header holds a local
 * IsSelected value at a time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DorlaTor.Views {
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : Page {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SettingsPage() {
            // Switches the main window to manual sizing before the page is built, so the window
            // keeps its current size instead of resizing to fit this page's content.
            Application.Current.MainWindow.SizeToContent = SizeToContent.Manual;
            InitializeComponent();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void OnGeneralTabHeaderClicked(object sender, MouseButtonEventArgs e) {
            SelectTabHeader(GeneralTabHeader);
            // Starting from the bottom makes BringIntoView scroll upward, which leaves the section
            // at the top of the viewport; both scrolls also raise ScrollChanged, which picks a
            // header again from the final offset.
            SettingsScroll.ScrollToBottom();
            General.BringIntoView();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void OnSupportTabHeaderClicked(object sender, MouseButtonEventArgs e) {
            SelectTabHeader(SupportTabHeader);
            SettingsScroll.ScrollToBottom();
            Support.BringIntoView();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void OnVpnProtocolsTabHeaderClicked(object sender, MouseButtonEventArgs e) {
            SelectTabHeader(ProtocolsTabHeader);
            SettingsScroll.ScrollToBottom();
            VpnProtocols.BringIntoView();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void OnAutoWifiSecTabHeaderClicked(object sender, MouseButtonEventArgs e) {
            SelectTabHeader(AutoWifiSecTabHeader);
            SettingsScroll.ScrollToBottom();
            AutoWifiSec.BringIntoView();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void OnKillSwitchTabHeaderClicked(object sender, MouseButtonEventArgs e) {
            SelectTabHeader(KillSwitchTabHeader);
            SettingsScroll.ScrollToBottom();
            KillSwitch.BringIntoView();
        }

        /// <summary>
        /// Marks only the specified tab header as selected
        /// </summary>
        /// <param name="selectedTabHeader"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SelectTabHeader(UIElement selectedTabHeader) {
            // Clearing the local value, rather than setting false, lets each header fall back to
            // its style or default; the chosen header then gets the only local true.
            ProtocolsTabHeader.ClearValue(Selector.IsSelectedProperty);
            AutoWifiSecTabHeader.ClearValue(Selector.IsSelectedProperty);
            KillSwitchTabHeader.ClearValue(Selector.IsSelectedProperty);
            GeneralTabHeader.ClearValue(Selector.IsSelectedProperty);
            SupportTabHeader.ClearValue(Selector.IsSelectedProperty);
            selectedTabHeader.SetValue(Selector.IsSelectedProperty, true);
        }

        /// <summary>
        /// Maps the offset to a header by ascending thresholds, where the first match wins: below 3
        /// Protocols, below 6 AutoWifiSec, below 10 KillSwitch, below 13 General, otherwise
        /// Support. For example, an offset of 7.5 fails the first two tests and selects KillSwitch.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SettingsScroll_OnScrollChanged(object sender, ScrollChangedEventArgs e) {
            // vpn protocols
            if (e.VerticalOffset < 3) {
                SelectTabHeader(ProtocolsTabHeader);
                return;
            }

            if (e.VerticalOffset < 6) {
                SelectTabHeader(AutoWifiSecTabHeader);
                return;
            }

            if (e.VerticalOffset < 10) {
                SelectTabHeader(KillSwitchTabHeader);
                return;
            }

            if (e.VerticalOffset < 13) {
                SelectTabHeader(GeneralTabHeader);
                return;
            }

            SelectTabHeader(SupportTabHeader);
        }
    }
}
