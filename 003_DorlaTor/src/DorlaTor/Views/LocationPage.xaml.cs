using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using DorlaTor.Messages;
using ConnectionStates = DorlaTor.Core.Ipc.Model.ConnectionStates;
using DorlaTor.ViewModel;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for LocationPage.xaml
    /// </summary>
    public partial class LocationPage : Page
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public LocationPage()
        {
            this.InitializeComponent();

            // The XAML bindings to Locations resolve against this shared view model, so both
            // collection views show the same location list.
            DataContext = WpfApplication.Current.Context.MainPageVm;
            // Loaded and Unloaded each detach themselves, so the messenger registrations below are
            // made at most once and removed at most once per page instance.
            PageRoot.Loaded += PageRootLoaded;
            PageRoot.Unloaded += PageRootUnloaded;
        }

        //---------------------------------------------------------------------------------------
        #region Page Events

        /// <summary>
        /// Refreshes the location views while keeping the selected tab.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void RefreshLocationsViews()
        {
            // Note: Here is the story behind these 3 lines.
            // Everytime we set the ItemSource, the items are recreated. Even
            // if we call refresh afterwards, selection is lost which causes
            // an unnecessary connection break. Remember the selected index
            // and restore it later so that connection isn't cut off.
            int selectedIndex = LocationsTab.SelectedIndex;

            // Refreshing re-runs the current filter and grouping on both views. The list filter
            // reads the live filter text, so it stays in effect after the refresh.
            GetLocationcCollectionViewSource().View.Refresh();
            GetTabLocationcCollectionViewSource().View.Refresh();

            // WPF doesn't have a function to refresh the items or rebind the ItemsSource.
            // We work-around this issue by getting the source binding, then setting it right
            // back to itself. We have to test for a null binding because some controls
            // don't have the ItemsSource bound to itself.

            Binding tabBinding = BindingOperations.GetBinding(LocationsTab, ItemsControl.ItemsSourceProperty);
            if (tabBinding != null)
            {
                // Applying the same binding object again re-attaches it, which regenerates the tab
                // items from the current Groups. This is why the selected index is saved above and
                // restored below.
                BindingOperations.SetBinding(LocationsTab, ItemsControl.ItemsSourceProperty, tabBinding);
            }

            // Reset selected index if it's changed.
            LocationsTab.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Updates the geographical location list that appears when the app is minimized.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void UpdateTrayMenuLocationList()
        {

            // The views are automatically updated due to ObservableCollection, but the
            // TrayIcon, since it is not part of the visual tree, needs to have the list
            // of comboboxes refreshed when there are are changes.
            var contextMenuItems = WpfApplication.Current.Icon?.ContextMenu?.ItemsSource;
            // With no tray icon or no context menu, there is nothing to update.
            if (contextMenuItems == null)
            {
                return;
            }

            // The grouped location list is the container whose collection holds
            // CollectionViewGroup entries. Other menu entries are left alone, and only the first
            // match is replaced.
            CollectionContainer collectionContainer = contextMenuItems.OfType<CollectionContainer>().FirstOrDefault(c => c.Collection.OfType<CollectionViewGroup>().Any());
            if (collectionContainer != null)
            {
                // The tray menu is pointed at the same groups the tabs show. This has to run after
                // RefreshLocationsViews has rebound the tabs.
                collectionContainer.Collection = LocationsTab.ItemsSource;
            }
        }

        /// <summary>
        /// Fires when the page is loaded
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void PageRootLoaded(object sender, RoutedEventArgs e)
        {
            PageRoot.Loaded -= PageRootLoaded;

            // Both registrations use this page as the recipient, so the single Unregister(this) on
            // unload removes them together.
            Messenger.Default.Register<LocationsChangingMessage>(this, OnLocationsChanging);
            Messenger.Default.Register<LocationsChangedMessage>(this, OnLocationsChanged);
        }

        /// <summary>
        /// Occurs when the content is removed from the window's visual tree.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void PageRootUnloaded(object sender, RoutedEventArgs e)
        {
            PageRoot.Unloaded -= PageRootUnloaded;

            Messenger.Default.Unregister(this);

            if (DataContext is INotifyPropertyChanged context)
            {
                context.PropertyChanged -= OnDataContextPropertyChanged;
            }
        }

        /// <summary>
        /// Handles when the location list starts changing.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void OnLocationsChanging(LocationsChangingMessage changing)
        {
            // Messages can arrive on any thread, and the controls may only be touched on the UI
            // thread. The handler re-posts itself there and returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<LocationsChangingMessage>(OnLocationsChanging), changing);
                return;
            }

            // The locations stay blurred and the label stays shown until LocationsChangedMessage
            // arrives.
            SetBlur(true);
            LabelRefreshing.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Handles when the location update process is complete.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void OnLocationsChanged(LocationsChangedMessage changed)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<LocationsChangedMessage>(OnLocationsChanged), changed);
                return;
            }

            // Order matters: the views are rebuilt and the tab selection restored, then the tray
            // menu takes the rebound groups, and only then is the blur lifted.
            RefreshLocationsViews();
            UpdateTrayMenuLocationList();
            SetBlur(false);
            LabelRefreshing.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Watches the datacontext for the connection state to change and updates the overlays whenever this occurs.
        /// </summary>
        private void OnDataContextPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Other properties are dropped here, before any dispatcher hop, so they never queue
            // work on the UI thread.
            if (args.PropertyName != nameof(MainPageVm.ConnectionState))
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action) (() => { OnDataContextPropertyChanged(sender, args); }));
                return;
            }

            // This cast throws if the DataContext is anything other than a MainPageVm. Only a
            // cleared DataContext reaches the null check.
            MainPageVm mainPageVm = (MainPageVm) DataContext;
            if (mainPageVm == null)
            {
                return;
            }

            SetOverlays(mainPageVm.ConnectionState);
        }

        #endregion

        /// <summary>
        /// Fires when the text changes in the LocationsFilterTextBox form and filters the Locations list.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void LocationsFilter_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = (TextBox) sender;

            // Empty text shows the grouped tabs, and any text, including whitespace, shows the
            // flat filtered list.
            if (string.IsNullOrEmpty(tb.Text))
            {
                LocationsList.Visibility = Visibility.Collapsed;
                LocationsTab.Visibility = Visibility.Visible;
            }
            else
            {
                LocationsTab.Visibility = Visibility.Collapsed;
                LocationsList.Visibility = Visibility.Visible;
            }

            CollectionViewSource LocationscollectionViewSource = GetLocationcCollectionViewSource();
            if (LocationscollectionViewSource == null)
            {
                return;
            }

            CultureInfo culture = CultureInfo.InvariantCulture;
            // Assigning Filter replaces any previous filter and refreshes the view. The lambda
            // reads tb.Text each time it runs, not the text at assignment.
            LocationscollectionViewSource.View.Filter = o =>
            {
                // Items that are not LocationVm, or have a null ListItemName, are hidden whenever
                // the filter is set.
                string listItemName = (o as LocationVm)?.ListItemName;
                if (listItemName == null)
                {
                    return false;
                }

                // This is a case-insensitive substring match under the invariant culture. "ber"
                // matches "Berlin" and "Nuremberg". Empty text gives IndexOf 0, so every non-null
                // name passes.
                return culture.CompareInfo.IndexOf(listItemName, tb.Text, CompareOptions.IgnoreCase) >= 0;
            };
        }

        /// <summary>
        /// Returns the CollectionViewSource to be used for filtering the LocationList.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private CollectionViewSource GetLocationcCollectionViewSource()
        {
            // This returns the first CollectionViewSource in the list's resources, or null if
            // there is none, so the list must hold only one.
            return LocationsList.Resources.Values.OfType<CollectionViewSource>().FirstOrDefault();
        }

        /// <summary>
        /// Returns the CollectionViewSource to be used for filtering the LocationTab.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private CollectionViewSource GetTabLocationcCollectionViewSource()
        {
            // This returns the first CollectionViewSource in the tab control's resources, or null
            // if there is none.
            return LocationsTab.Resources.Values.OfType<CollectionViewSource>().FirstOrDefault();
        }

        /// <summary>
        /// Visibly indicates if the VPN is connected or not, blurring out the locations.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void SetOverlays(ConnectionStates connectionState)
        {
            // Only Connected blurs the locations and shows the overlay. Connecting and every other
            // state leave them clear.
            bool connected = connectionState == ConnectionStates.Connected;
            SetBlur(connected);
            // Hidden keeps the overlay's layout space while it is invisible, whereas Collapsed
            // would not.
            connectedGrid.Visibility = connected ? Visibility.Visible : Visibility.Hidden;
        }

        private void SetBlur(bool enable)
        {

            if (enable)
            {
                // One effect instance with radius 30 is shared by all four elements.
                BlurEffect effect = new BlurEffect {Radius = 30};
                LocationsTab.Effect = effect;
                LocationsFilterTextbox.Effect = effect;
                LocationsList.Effect = effect;
                AutomaticLocation.Effect = effect;
            }
            else
            {
                LocationsTab.Effect = null;
                LocationsFilterTextbox.Effect = null;
                LocationsList.Effect = null;
                AutomaticLocation.Effect = null;
            }
        }

        /// <summary>
        /// Sets the related viewmodel IsExpanded property when the group is expanded in the UI.
        /// </summary>
        private void LocationsExpander_OnExpanded(object sender, RoutedEventArgs e)
        {
            SetExpandedLocationGroupVm(sender as Expander, true);
        }

        /// <summary>
        /// Sets the related viewmodel IsExpanded property when the group is collapsed in the UI.
        /// </summary>
        private void LocationsExpander_OnCollapsed(object sender, RoutedEventArgs e)
        {
            SetExpandedLocationGroupVm(sender as Expander, false);
        }

        /// <summary>
        /// Finds the related group viewmodel and updates the expanded property.
        /// </summary>
        private void SetExpandedLocationGroupVm(Expander expander, bool expanded)
        {
            // The Expander in a group template has the CollectionViewGroup as its DataContext.
            // Groups with no Name are ignored.
            if ((!(expander?.DataContext is CollectionViewGroup group)) || group.Name == null)
            {
                return;
            }

            var locationGroupVm = LocationGroups.FindByName(group.Name.ToString());
            // A group with no matching view model is left unchanged.
            if (locationGroupVm == null)
            {
                return;
            }
            locationGroupVm.IsExpanded = expanded;
        }

        /// <summary>
        /// If the textbox has content, focus it when we click the bottom part of it
        /// which is outside the interactive parts.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void LocationsFilter_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Whitespace-only text does not take focus.
            if (!string.IsNullOrWhiteSpace(LocationsFilterTextbox.Text))
            {
                LocationsFilterTextbox.Focus();
            }
        }

        /// <summary>
        /// Clears the location filter box when the user presses escape.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void LocationsFilter_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Clearing the text raises TextChanged, which switches the view back to the tabs.
                LocationsFilterTextbox.Text = null;
                PageRoot.Focus();
            }
        }

        /// <summary>
        /// Fires when the user wants to show the settings window.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal and owned by the main window.
            new SettingsWindow
            {
                Owner = WpfApplication.Current.MainWindow
            }.ShowDialog();
        }

        /// <summary>
        /// When the location tab is loaded, use the binding to set the viewmodel to the UI and call the functions needed to set it up.
        /// </summary>
        private void LocationsTab_Loaded(object sender, RoutedEventArgs e)
        {
            // The tab control can load more than once, so this setup is detached to run only on
            // the first Loaded.
            LocationsTab.Loaded -= LocationsTab_Loaded;

            // The subscription below only reports later changes, so the overlays are set from the
            // current state first.
            SetOverlays(WpfApplication.Current.Context.MainPageVm.ConnectionState);

            // Select the first item of the tabs, otherwise the list comboboxes won't drop down that locations in the tab.
            if (LocationsTab.Items.Count > 0)
            {
                LocationsTab.SelectedIndex = 0;
            }

            // Update the overlays whenever the connection state changes.
            if (DataContext is INotifyPropertyChanged context)
            {
                context.PropertyChanged += OnDataContextPropertyChanged;
            }
        }

        /// <summary>
        /// Fires when the user clicks on any tab in the TabControl, updates the overlays.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void TabItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // When we click on the tab itself, lets call the routine to make sure the overlays are correctly displayed on it (If connected.)
            SetOverlays(WpfApplication.Current.Context.MainPageVm.ConnectionState);
        }

        /// <summary>
        /// Navigates back to the previous page.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void GoBackBtnClick_Handler(object sender, RoutedEventArgs e)
        {
            WpfApplication.Current.NavigationService.GoBack();
        }

        /// <summary>
        /// Clears the location filter box when the user clicks its clear button.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void ClearFilterText_Click(object sender, RoutedEventArgs e)
        {
            LocationsFilterTextbox.Text = string.Empty;
        }
    }
}
