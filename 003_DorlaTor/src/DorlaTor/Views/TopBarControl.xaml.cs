/*
 * Code-behind of the top bar, which shows a settings icon and a drop-down menu built from
 * SettingsMenuItemVm items. Clicks on the icon count only inside a hit area computed on Loaded.
 * Depending on ShowGoBackArrow, a click either navigates the main window back or opens the menu
 * popup. The icon's Tag flags whether the menu is treated as open, and the popup's Closed event
 * clears it. A mouse-up on the list runs the selected item's command. The menu is built once per
 * instance and includes an Upgrade entry only when the account is in trial or expired.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Expression.Interactivity.Core;
using NLog;
using DorlaTor.Misc;
using DorlaTor.ViewModel;
using DorlaTor.Core.WebApiInterface;
using Application = System.Windows.Application;

namespace DorlaTor.Views
{
    public partial class TopBarControl
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static readonly DependencyProperty ShowGoBackArrowProperty = DependencyProperty.Register(
            "ShowGoBackArrow", typeof(bool), typeof(TopBarControl),
            new UIPropertyMetadata(false));

        public ObservableCollection<SettingsMenuItemVm> MenuItems { get { return _menuItems; } }

        public bool ShowGoBackArrow
        {
            get { return (bool)GetValue(ShowGoBackArrowProperty); }
            set { SetValue(ShowGoBackArrowProperty, value); }
        }
        /// <summary>
        /// The initializer runs when the control is created, so the trial or expired check uses the
        /// account status at that moment and is not repeated.
        /// </summary>
        private readonly ObservableCollection<SettingsMenuItemVm> _menuItems = CreateMenuItems();

        private Rect settingsIconClickRect;

        public TopBarControl()
        {
            InitializeComponent();

            Loaded += OnTopBarLoaded;
            Unloaded += OnTopBarUnloaded;

            // Hooked in the constructor and unhooked on Unloaded together with the placement
            // callback.
            SettingsPopup.Closed += OnSettingsPopupClosed;
            SettingsPopup.CustomPopupPlacementCallback = CustomPopupPlacementCallback;
        }

        private void OnTopBarUnloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnTopBarLoaded;
            Unloaded -= OnTopBarUnloaded;

            SettingsPopup.Closed -= OnSettingsPopupClosed;
            SettingsPopup.CustomPopupPlacementCallback = null;
        }

        private void OnTopBarLoaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // A Popup does not follow its owner window on its own. Nudging HorizontalOffset by
                // one and back makes it recompute its placement after the window moves or resizes.
                window.LocationChanged += (sender2, args) =>
                {
                    var horizontalOffset = SettingsPopup.HorizontalOffset;
                    SettingsPopup.HorizontalOffset = horizontalOffset + 1;
                    SettingsPopup.HorizontalOffset = horizontalOffset;
                };

                window.SizeChanged += (sender3, e2) =>
                {
                    var horizontalOffset = SettingsPopup.HorizontalOffset;
                    SettingsPopup.HorizontalOffset = horizontalOffset + 1;
                    SettingsPopup.HorizontalOffset = horizontalOffset;
                };
            }

            // The hit area is computed once on load, relative to TopBar. It spans the icon plus
            // one icon size on every side. Example: an icon at (100, 10) of size 20x20 gives the
            // rect (80, -10, 60, 60).
            var iconRelativePosition = SettingsIcon.TransformToVisual(TopBar).Transform(new Point(0, 0));
            var x = (int)(iconRelativePosition.X - SettingsIcon.ActualWidth);
            var y = (int)(iconRelativePosition.Y - SettingsIcon.ActualHeight);
            settingsIconClickRect = new Rect(x, y, (int)(3 * SettingsIcon.RenderSize.Width), (int)(3 * SettingsIcon.RenderSize.Height));
        }

        private void OnSettingsIconClicked(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(TopBar);
            // Clicks on TopBar outside the padded icon area are ignored.
            if (!settingsIconClickRect.Contains(pos)) return;

            // In back-arrow mode the icon only navigates back and never opens the menu.
            if (ShowGoBackArrow)
            {
                // Perform the back navigation
                var navWindow = (NavigationWindow)Application.Current.MainWindow;
                if (navWindow.CanGoBack)
                {
                    navWindow.GoBack();
                }
                return;
            }

            // Toggle popup
            if (SettingsIcon.Tag != null)
            {
                // With the flag already set, this click only clears it and does not close the
                // popup itself, so the next click opens it again.
                SettingsIcon.Tag = null;
            }
            else
            {
                SettingsIcon.Tag = new object();
                SettingsPopup.IsOpen = true;
            }
        }

        private void OnSettingsPopupClosed(object sender, EventArgs e)
        {
            // Clearing the flag when the popup closes by any route keeps the next icon click from
            // being taken as a close.
            SettingsIcon.Tag = null;
        }

        private CustomPopupPlacement[] CustomPopupPlacementCallback(
            Size popupSize, Size targetSize, Point point)
        {
            // Centres the popup under the target with a 5 px gap. Example: a popup 200 wide and a
            // target 40 wide give X = -100 + 20 = -80.
            point.Y = targetSize.Height + 5;
            point.X = -popupSize.Width / 2 + targetSize.Width / 2;

            return new[]
            {
                new CustomPopupPlacement(point, PopupPrimaryAxis.Horizontal)
            };
        }

        void Bd_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Nothing runs when the list is missing, nothing is selected, or the item has no
            // command.
            if (SettingsList == null || SettingsList.SelectedItem == null) return;
            var clickCommand = ((SettingsMenuItemVm)SettingsList.SelectedItem).ClickCommand;
            if (clickCommand == null) return;
            clickCommand.Execute(null);
        }

        private static ObservableCollection<SettingsMenuItemVm> CreateMenuItems()
        {
            var itemsCollection = new ObservableCollection<SettingsMenuItemVm>
            {
                new SettingsMenuItemVm
                {
                    Text = "Settings",
                    ImagePath = "/Skin/images/topbar-menu-settings.png",
                    ClickCommand = new ActionCommand(() =>
                    {
                        // Owned by the main window, which SettingsWindow also uses to place
                        // itself, and shown modally so the top bar waits until it closes.
                        var settingsWin = new SettingsWindow
                        {
                            Owner = WpfApplication.Current.MainWindow
                        };
                        settingsWin.ShowDialog();
                    })
                },
                new SettingsMenuItemVm
                {
                    Text = "Sign Out",
                    ImagePath = "/Skin/images/topbar-menu-logout.png",
                    ClickCommand = AppCommands.SignOutCommand
                }
            };

            if (WebApi.CurrentUser.AccountAndSessionStatus.IsInTrial ||
                WebApi.CurrentUser.AccountAndSessionStatus.IsExpired)
            {
                // Index 0 puts Upgrade above Settings and Sign Out.
                itemsCollection.Insert(0, new SettingsMenuItemVm
                {
                    Text = "Upgrade",
                    ImagePath = "/Skin/images/topbar-menu-upgrade.png",
                    ClickCommand = new ActionCommand(() =>
                    {
                        Browser.OpenUrl(WebApi.AppConfig.UpgradeUrl);
                    })
                });
            }

            return itemsCollection;
        }
    }
}
