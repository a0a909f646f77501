/*
 * Adds a pop-up message to a user control that opens and closes with each click. The Popup lives
 * in the control's resources and is fetched on Loaded. On Loaded the control also installs a
 * placement callback that puts the popup below the control and mostly to its left. Each click
 * toggles the popup and starts a one-shot 10-second DispatcherTimer, which then closes it.
 * Clicking the popup itself also closes it.
 */
namespace DorlaTor.Views
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for PopupButton.xaml
    /// </summary>
    public partial class PopupButton : UserControl
    {
        /// <summary>
        /// FindResource throws if no resource with this key can be reached from the control, so the
        /// XAML must declare the Popup under exactly this key.
        /// </summary>
        public const string PopupResKey = "PopupResKey";

        public static readonly DependencyProperty PopupTitleProperty =
            DependencyProperty.Register("PopupTitle", typeof (string), typeof (PopupButton),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty PopupTextProperty =
            DependencyProperty.Register("PopupText", typeof (string), typeof (PopupButton),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Assigned only in the Loaded handler; the click, timer and hide handlers all read it, so
        /// they rely on the control having loaded first.
        /// </summary>
        private Popup popup;

        public string PopupTitle
        {
            get { return (string) GetValue(PopupTitleProperty); }
            set { SetValue(PopupTitleProperty, value); }
        }

        public string PopupText
        {
            get { return (string) GetValue(PopupTextProperty); }
            set { SetValue(PopupTextProperty, value); }
        }

        public PopupButton()
        {
            InitializeComponent();

            Loaded += PopupButton_Loaded;
            Unloaded += PopupButton_Unloaded;
        }

        private void PopupButton_Loaded(object sender, RoutedEventArgs e)
        {
            popup = (Popup) FindResource(PopupResKey);
            popup.CustomPopupPlacementCallback = CustomPopupPlacementCallback;
        }

        private void PopupButton_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removing the Loaded handler here means a later reload of the same instance does not
            // fetch the popup again. Clearing the callback stops the popup from calling back into
            // this control.
            Loaded -= PopupButton_Loaded;
            Unloaded -= PopupButton_Unloaded;
            popup.CustomPopupPlacementCallback = null;
        }

        private CustomPopupPlacement[] CustomPopupPlacementCallback(Size popupSize, Size targetSize, Point point)
        {
            // Example: for a popup 200 wide and a target 40 wide and 30 high, Y = 40 and X = -180
            // + 20 = -160. The popup sits 10 px below the target and reaches only 20 px right of
            // its centre.
            point.Y = targetSize.Height + 10;
            point.X = -popupSize.Width*0.9 + targetSize.Width/2;
            return new[]
            {
                new CustomPopupPlacement(point, PopupPrimaryAxis.Horizontal)
            };
        }

        private void PopupButton_OnClick(object sender, RoutedEventArgs e)
        {
            var popupButton = sender as PopupButton;
            popup.PlacementTarget = popupButton;
            // Every click starts its own timer, including a click that closes the popup. Each such
            // timer later forces the popup closed whatever state it is in by then.
            popup.IsOpen = !popup.IsOpen;

            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10),
            };

            // The tick handler stops the timer and unhooks itself, so each timer fires exactly
            // once.
            timer.Tick += Timer_Tick;
            timer.Start();
            e.Handled = true;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            var timer = (DispatcherTimer) sender;
            timer.Stop();
            timer.Tick -= Timer_Tick;
            HidePopup(popup);
        }

        private void HidePopup(Popup pUp)
        {
            // Closing the popup must happen on the UI thread. From any other thread the call is
            // re-sent through the dispatcher and runs this method again there.
            if (!popup.Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action<Popup>(HidePopup), pUp);
                return;
            }

            pUp.IsOpen = false;
        }

        /// <summary>
        /// A click anywhere on the popup dismisses it before the timer does.
        /// </summary>
        private void SpliTunPopup_Clicked(object sender, MouseButtonEventArgs e)
        {
            ((Popup) sender).IsOpen = false;
        }
    }
}
