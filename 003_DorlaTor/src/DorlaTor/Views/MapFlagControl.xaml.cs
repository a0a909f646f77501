/*
 * Switches the flag canvas between two storyboards based on the data context's connection state:
 * the connecting animation while connecting, and the normal animation in every other state. When
 * the canvas loads, both storyboards are looked up from resources, the normal one is started, and
 * the control subscribes to the data context's PropertyChanged; unloading removes that
 * subscription. Connection-state changes are moved onto the dispatcher thread before any
 * storyboard is touched. A flag records whether the normal animation is stopped, so the normal
 * animation is not restarted on every non-connecting change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ConnectionStates = DorlaTor.Core.Ipc.Model.ConnectionStates;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for MapFlagControl.xaml
    /// </summary>
    public partial class MapFlagControl : UserControl
    {
        public const string ConnectingAnimation = "ConnectingAnimation";

        public const string NormalAnimation = "NormalAnimation";

        private Storyboard connectingAnimation;

        private Storyboard normalAnimation;

        /// <summary>
        /// Starts true, and OnLoaded begins the normal animation without clearing it, so the first
        /// non-connecting state change begins the normal storyboard once more and then sets this to
        /// false.
        /// </summary>
        private bool normalAnimationStopped = true;

        public MapFlagControl()
        {
            this.InitializeComponent();
            flagCanvas.Loaded += this.OnLoaded;
            flagCanvas.Unloaded += this.OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.connectingAnimation = this.FindResource(ConnectingAnimation) as Storyboard;
            this.normalAnimation = this.FindResource(NormalAnimation) as Storyboard;
            this.normalAnimation.Begin();

            // Only a data context present at canvas load is subscribed, so state changes raised
            // before load are not seen here.
            var ndpc = this.DataContext as System.ComponentModel.INotifyPropertyChanged;
            if (ndpc != null)
            {
                ndpc.PropertyChanged += this.OnDataContextPropertyChanged;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var ndpc = this.DataContext as System.ComponentModel.INotifyPropertyChanged;
            if (ndpc != null)
            {
                ndpc.PropertyChanged -= this.OnDataContextPropertyChanged;
            }
        }

        private void OnDataContextPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ViewModel.MainPageVm.ConnectionState))
            {
                return;
            }

            // PropertyChanged can arrive on a worker thread, but storyboards must be driven from
            // the dispatcher thread, so the handler re-queues itself there with the same
            // arguments.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    OnDataContextPropertyChanged(sender, e);
                }));
                return;
            }

            var mainPageVm = (ViewModel.MainPageVm)this.DataContext;
            if (mainPageVm == null)
            {
                return;
            }

            if (mainPageVm.ConnectionState == ConnectionStates.Connecting)
            {
                this.normalAnimation.Stop();
                this.normalAnimationStopped = true;
                this.connectingAnimation.Begin();
            }
            else
            {
                this.connectingAnimation.Stop();
                // Example: Connecting, then Connected, then Disconnected; Connected restarts the
                // normal animation and clears the flag, so Disconnected only stops the already
                // stopped connecting animation.
                if (this.normalAnimationStopped)
                {
                    this.normalAnimation.Begin();
                    this.normalAnimationStopped = false;
                }
            }
        }
    }
}
