/*
 * Code-behind for a borderless window that sits beside the main window, follows it when it moves,
 * filters a grouped location list and covers that list with an overlay during connection activity.
 * The first render places the window with fixed offsets and records the gap to the main window in
 * dragOffset. Later main-window moves reapply that gap, and the end of each title-bar drag records
 * a new one. Once the list loads, the overlay is set from the main view model's connection state
 * and then kept in step through DataContext property changes, marshalled to the UI thread.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using DorlaTor.Messages;
using DorlaTor.ViewModel;
using ConnectionState = DorlaTor.Core.Ipc.Model.ConnectionStates;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for LocationsWindow.xaml
    /// </summary>
    public partial class LocationWindow : Window
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gap to the main window: X is the horizontal gap (main Left minus this window's right
        /// edge) and Y is main Top minus this Top; MainWindowOnLocationChanged replays it through
        /// SetLocation.
        /// </summary>
        private Point dragOffset;

        /// <summary>
        /// Set once the window has been placed beside the main window for the first time.
        /// </summary>
        private bool initialLocationSet;

        public LocationWindow()
        {
            InitializeComponent();

            // A refresh message re-runs the list view's filter and grouping through
            // OnLocationsRefreshMessage.
            Messenger.Default.Register<LocationsRefreshMessage>(this, OnLocationsRefreshMessage);

            PageRoot.Loaded += PageRootLoaded;
            PageRoot.Unloaded += PageRootUnloaded;
            LocationsList.Loaded += LocationListLoaded;
            LocationsList.Unloaded += LocationListUnloaded;
        }

        private void PageRootLoaded(object sender, RoutedEventArgs e)
        {
            // Detaching itself keeps a repeated Loaded event from adding a second LocationChanged
            // handler on the main window.
            PageRoot.Loaded -= PageRootLoaded;
            Application.Current.MainWindow.LocationChanged += MainWindowOnLocationChanged;
        }

        private void MainWindowOnLocationChanged(object sender, EventArgs eventArgs)
        {
            // Y is passed as the top offset and X as the side offset, which reproduces the
            // recorded position. Example: main Left 500, this Left 180, width 300 gives X 20; if
            // main moves to Left 600, the new Left is 600 - 300 - 20 = 280.
            SetLocation(WpfApplication.Current.MainWindow, dragOffset.Y, dragOffset.X);
        }

        private void PageRootUnloaded(object sender, RoutedEventArgs e)
        {
            // Without this the main window would keep moving this window, and keep a reference to
            // it, after it unloads.
            Application.Current.MainWindow.LocationChanged -= MainWindowOnLocationChanged;
        }

        private void LocationListLoaded(object sender, RoutedEventArgs e)
        {
            LocationsList.Loaded -= LocationListLoaded;
            // Sets the overlay for the state at load time, because the PropertyChanged
            // subscription below reports only later changes.
            SetOverlays(WpfApplication.Current.MainVm().MainPageVm.ConnectionState);

            // A DataContext that does not raise PropertyChanged still gets the initial overlay but
            // no later updates.
            var notifyPropertyChanged = DataContext as INotifyPropertyChanged;
            if (notifyPropertyChanged != null)
            {
                notifyPropertyChanged.PropertyChanged += OnDataContextPropertyChanged;
            }
        }
        private void LocationListUnloaded(object sender, RoutedEventArgs e)
        {
            var notifyPropertyChanged = DataContext as INotifyPropertyChanged;
            if (notifyPropertyChanged != null)
            {
                notifyPropertyChanged.PropertyChanged -= OnDataContextPropertyChanged;
            }
        }

        private void OnDataContextPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != "ConnectionState")
                return;

            // PropertyChanged may be raised off the UI thread; the call is re-posted to the
            // dispatcher and the current call returns, since adorners must be touched on the UI
            // thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action)(() => OnDataContextPropertyChanged(sender, args)));
                return;
            }
            // The null check covers a DataContext that was cleared before the queued call ran.
            var mainPageVm = (MainPageVm)DataContext;
            if (mainPageVm == null)
                return;

            SetOverlays(mainPageVm.ConnectionState);
        }

        /// <summary>
        /// When searchbox changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LocationsFilter_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var searchbox = (TextBox)sender;
            var locationcCollection = GetLocationcCollectionViewSource();
            if (locationcCollection == null) return;
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // The filter is replaced on every keystroke and reads searchbox.Text when each item is
            // tested. Matching is a case-insensitive substring search, so "ger" keeps "Germany".
            // Empty text keeps every item, because IndexOf of an empty string returns 0. Items
            // that are not LocationVm, or that have a null name, always pass.
            locationcCollection.View.Filter = o =>
            {
                var property = (o as LocationVm);
                if (property == null)
                    return true;

                var propertyValue = property.ListItemName;
                if (propertyValue == null)
                    return true;

                return culture.CompareInfo.IndexOf(propertyValue, searchbox.Text, CompareOptions.IgnoreCase) >= 0;
            };
        }

        /// <summary>
        /// Positions the window beside the main window when it is rendered
        /// </summary>
        /// <param name="drawingContext"></param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // Only the first render places the window beside the main window with fixed offsets
            // and captures the drag offset; later redraws keep the current position.
            if (!initialLocationSet)
            {
                // A top offset of -20 puts Top 20 below the main window's Top, and the side offset
                // leaves a 10-unit gap to its left. This runs on first render, when ActualWidth is
                // known.
                SetLocation(WpfApplication.Current.MainWindow, -20, 10);
                // Records the gap just set, so main-window moves before any drag keep this
                // placement.
                SetDragOffset();
                initialLocationSet = true;
            }
            base.OnRender(drawingContext);
        }

        private CollectionViewSource GetLocationcCollectionViewSource()
        {
            // Null when the list's resources hold no CollectionViewSource; otherwise the first one
            // found.
            return LocationsList.Resources.Values.OfType<CollectionViewSource>().FirstOrDefault();
        }

        /// <summary>
        /// Shows or removes the list overlay when appropriate
        /// </summary>
        /// <param name="connectionState"></param>
        private void SetOverlays(ConnectionState connectionState)
        {
            // Null if the template has not been applied yet or has no part with this name; the
            // warning is logged and nothing changes.
            var listBoxItemsConnectOverlay = LocationsList.Template.FindName("LocationsListItemsPresenter", LocationsList) as UIElement;
            if (listBoxItemsConnectOverlay == null)
            {
                Logger.Warn("Could not find UI element to set overlays on.");
                return;
            }

            SetOverlay(connectionState, listBoxItemsConnectOverlay);
        }

        private static void SetOverlay(ConnectionState connectionState, UIElement listBoxItemsConnectOverlay)
        {
            // Null when the element has no adorner layer above it in the tree; the state is then
            // only traced.
            var adornerLayer = AdornerLayer.GetAdornerLayer(listBoxItemsConnectOverlay);
            if (adornerLayer == null)
            {
                Logger.Trace("AdornerLayer is null. ConnectionState: " + connectionState);
                return;
            }

            switch (connectionState)
            {
                case ConnectionState.Connecting:
                case ConnectionState.Reconnecting:
                case ConnectionState.Connected:
                case ConnectionState.Disconnecting:
                    // An overlay is added only when the element has no adorners yet, so repeated
                    // active states do not stack overlays.
                    if (adornerLayer.GetAdorners(listBoxItemsConnectOverlay) == null || !adornerLayer.GetAdorners(listBoxItemsConnectOverlay).Any())
                    {
                        adornerLayer.Add(new ConnectionOverlayAdorner(listBoxItemsConnectOverlay));
                    }
                    break;
                case ConnectionState.Disconnected:
                    // Removes every adorner on the element, not only connection overlays; a null
                    // result counts as none. Any state not listed leaves the layer as it is.
                    foreach (var adorner in adornerLayer.GetAdorners(listBoxItemsConnectOverlay) ?? new Adorner[0])
                    {
                        adornerLayer.Remove(adorner);
                    }
                    break;
            }
        }

        /// <summary>
        /// close the window
        /// </summary>
        private void CloseWindow(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Drag window
        /// </summary>
        private void TitleOnLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press on the close button must not start DragMove, which runs until the button is
            // released and would swallow the click.
            if (Mouse.DirectlyOver == this.btnCloseWnd)
                return;
            this.DragMove();
        }

        private void TitleOnLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Records the dragged position as the new gap, so later main-window moves keep where
            // the user left the window.
            SetDragOffset();
        }
        
        /// <summary>
        /// Positions tooltips correctly for a closed expander
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TooltipButton_OnLoaded(object sender, RoutedEventArgs e)
        {
            ((ToolTip)ToolTipService.GetToolTip((DependencyObject)sender)).CustomPopupPlacementCallback = TooltipPlacementCallback;
        }

        private static CustomPopupPlacement[] TooltipPlacementCallback(Size popupSize, Size targetSize, Point point)
        {
            // Puts the tooltip 10 units below the target, with its right edge 25 units from the
            // target's left. Example: a popup 200 wide gets X = -175, so it spans -175 to 25.
            point.Y = targetSize.Height + 10;
            point.X = 25 - popupSize.Width;
            return new[]
            {
                new CustomPopupPlacement(point, PopupPrimaryAxis.Horizontal)
            };
        }

        /// <summary>
        /// Sets the locations of this window
        /// </summary>
        /// <param name="locationProvider">The target from which to calculate the window's location from</param>
        /// <param name="topOffset">The window's window's top offset</param>
        /// <param name="sideOffset">The window's window's side offset to use if movement to left is possible</param>
        /// <remarks>Side offset may be changed if window is on the left edge of the screen</remarks>
        private void SetLocation(Window locationProvider, double topOffset, double sideOffset)
        {
            // A negative topOffset moves the window below the provider's Top.
            this.Top = locationProvider.Top - topOffset;

            // The window goes to the left of the provider first. Example: provider Left 100, width
            // 300, offset 10 gives -210, which is below 0, so it switches to the provider's right
            // side at Left + ActualWidth + 10.
            var newLeft = locationProvider.Left - this.ActualWidth - sideOffset;
            if (newLeft < 0 || newLeft + this.ActualWidth > SystemParameters.WorkArea.Right)
            {
                newLeft = locationProvider.Left + locationProvider.ActualWidth + sideOffset;
            }
            this.Left = newLeft;
        }

        private void SetDragOffset()
        {
            // The side offset is the horizontal gap: main window left minus this window's right
            // edge.
            var updatedSideOffset = WpfApplication.Current.MainWindow.Left - this.Left - this.ActualWidth;
            var updatedTopOffset = WpfApplication.Current.MainWindow.Top - this.Top;

            // X is the side offset and Y the top offset, in the order MainWindowOnLocationChanged
            // reads them.
            dragOffset = new Point(updatedSideOffset, updatedTopOffset);
        }

        private void LocationsExpander_OnExpanded(object sender, RoutedEventArgs e)
        {
            SetExpandedLocationGroupVm(sender as Expander, true);
        }

        private void LocationsExpander_OnCollapsed(object sender, RoutedEventArgs e)
        {
            SetExpandedLocationGroupVm(sender as Expander, false);
        }

        private void SetExpandedLocationGroupVm(Expander expander, bool expanded)
        {
            // A group header's DataContext is the CollectionViewGroup, whose Name is the key used
            // to find the matching group view model that stores the expanded state.
            var collectionViewGroup = expander?.DataContext as CollectionViewGroup;
            if (collectionViewGroup?.Name == null)
                return;

            var locationGroupVm = LocationGroups.FindByName(collectionViewGroup.Name.ToString());
            // Nothing is stored when no group view model carries that name.
            if (locationGroupVm == null)
                return;

            locationGroupVm.IsExpanded = expanded;
        }

        private void LocationsFilter_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // If search text, don't collapse locations list when clicking on searchbox.
            if (!string.IsNullOrWhiteSpace(LocationsFilterTextbox.Text))
            {
                // Keeping focus on the search box keeps the list expanded while there is search
                // text.
                LocationsFilterTextbox.Focus();
            }
        }

        private void OnLocationsRefreshMessage(LocationsRefreshMessage message)
        {
            // Refresh re-applies the current filter and grouping to the list view.
            GetLocationcCollectionViewSource().View.Refresh();
        }
    }
}
