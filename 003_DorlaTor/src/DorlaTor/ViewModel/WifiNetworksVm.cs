/*
 * View model that exposes the wireless network names reported by WifiListener.Instance, captured
 * once at construction, together with the name the user picked. Both properties raise
 * PropertyChanged only when the value actually changes, which avoids redundant binding updates.
 * The list is not refreshed after construction, and only code inside the class can replace it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Misc;

namespace DorlaTor.ViewModel
{
    public class WifiNetworksVm : INotifyPropertyChanged
    {
        private ObservableCollection<string> _wifiNetworks;
        private string _selectedWifiName;


        public WifiNetworksVm()
        {
            WifiNetworks = new ObservableCollection<string>(
                WifiListener.Instance.GetAvailableNetworks());
        }

        /// <summary>
        /// Property of collection available wi-fi networks to show on the page
        /// </summary>
        public ObservableCollection<string> WifiNetworks
        {
            get { return this._wifiNetworks; }
            private set
            {
                // Equals compares collection references here, so assigning a new collection with
                // the same names still raises a notification.
                if (Equals(_wifiNetworks, value))
                {
                    return;
                }

                this._wifiNetworks = value;
                this.OnPropertyChanged(nameof(this.WifiNetworks));
            }
        }

        /// <summary>
        /// The Wi-fi network the user has selected.
        /// </summary>
        public string SelectedWifiName
        {
            get { return this._selectedWifiName; }
            set
            {
                // The ordinal comparison is case-sensitive, so changing "Home" to "home" counts as
                // a change and notifies.
                if (string.Equals(_selectedWifiName, value, StringComparison.Ordinal))
                {
                    return;
                }

                this._selectedWifiName = value;
                this.OnPropertyChanged(nameof(this.SelectedWifiName));
            }
        }

        /// <summary>
        /// Event handler when the property of the model was changed
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call reads the event once and raises nothing when no handler is
            // attached.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
