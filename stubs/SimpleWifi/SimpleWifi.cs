// Stand-in for the SimpleWifi library (a wrapper of Windows' Native Wifi API, wlanapi; not served
// by any registry). Only the members the service and the client call. Every Wifi object reports
// the machine's one adapter; this machine has none, so it is Disconnected and sees no access
// points until a test sets what it sees (Wifi.SetAdapter).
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
		private static WifiStatus adapterStatus = WifiStatus.Disconnected;
		private static AccessPoint[] adapterAccessPoints = new AccessPoint[0];
		private static event EventHandler<WifiStatusEventArgs> AdapterStatusChanged;

		public Wifi()
		{
			AdapterStatusChanged += (s, e) => ConnectionStatusChanged?.Invoke(this, e);
		}

		public WifiStatus ConnectionStatus => adapterStatus;

		public event EventHandler<WifiStatusEventArgs> ConnectionStatusChanged;

		public List<AccessPoint> GetAccessPoints() => new List<AccessPoint>(adapterAccessPoints);

		/// <summary>
		/// Sets the adapter's status and the access points it sees, and notifies every Wifi object
		/// of the status, as Windows notifies each client of a connection or disconnection.
		/// </summary>
		public static void SetAdapter(WifiStatus status, params AccessPoint[] accessPoints)
		{
			adapterAccessPoints = accessPoints;
			adapterStatus = status;
			AdapterStatusChanged?.Invoke(null, new WifiStatusEventArgs(status));
		}
	}
}

namespace SimpleWifi.Win32.Interop
{
	/// <summary>Values of the Windows DOT11_AUTH_ALGORITHM enumeration.</summary>
	public enum Dot11AuthAlgorithm : uint
	{
		IEEE80211_Open = 1,
		IEEE80211_SharedKey = 2
	}

	public struct WlanAvailableNetwork
	{
		public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
	}
}
