// Stand-in for the SimpleWifi library (a wrapper of Windows' Native Wifi API, wlanapi; not served
// by any registry). Only the members the service and the client call. This machine has no
// Wi-Fi adapter: the status stays Disconnected and no access points are seen.
using System;
using System.Collections.Generic;
using SimpleWifi.Win32.Interop;

namespace SimpleWifi
{
	public enum WifiStatus
	{
		Disconnected,
		Connected
	}

	public class WifiStatusEventArgs : EventArgs
	{
		public WifiStatusEventArgs(WifiStatus status)
		{
			NewStatus = status;
		}

		public WifiStatus NewStatus { get; }
	}

	public class AccessPoint
	{
		public string Name { get; set; }

		public bool IsConnected { get; set; }

		public bool IsSecure { get; set; }

		public bool HasProfile { get; set; }

		public WlanAvailableNetwork Network { get; set; }
	}

	public class Wifi
	{
		public WifiStatus ConnectionStatus { get; private set; } = WifiStatus.Disconnected;

		public event EventHandler<WifiStatusEventArgs> ConnectionStatusChanged;

		public List<AccessPoint> GetAccessPoints() => new List<AccessPoint>();
	}
}

namespace SimpleWifi.Win32.Interop
{
	/// <summary>Values of the Windows DOT11_AUTH_ALGORITHM enumeration.</summary>
	public enum Dot11AuthAlgorithm : uint
	{
		IEEE80211_Open = 1,
		IEEE80211_SharedKey = 2,
		WPA = 3,
		WPA_PSK = 4,
		WPA_None = 5,
		RSNA = 6,
		RSNA_PSK = 7
	}

	public struct WlanAvailableNetwork
	{
		public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
	}
}
