using System.Windows;

namespace DorlaTor.Views
{
    /// <summary>
    /// Lets the user pick one of the Wi-Fi networks in reach as a trusted network.
    /// </summary>
    public partial class WifiNetworksSelectionWindow
    {
        public WifiNetworksSelectionWindow()
        {
            InitializeComponent();
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
