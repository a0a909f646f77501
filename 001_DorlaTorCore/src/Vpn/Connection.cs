/*
 * Abstract base for a VPN connection that is also the duplex callback target of a connection
 * service. The service calls back through the IVpnConnectionCallback methods, and each one logs,
 * updates the cached state where needed and raises the matching .NET event for subscribers. When
 * the service asks the client to resolve a host name, the request goes through the
 * GetHostAddresses delegate. Subclasses supply connecting, disconnecting, state refresh, adapter
 * lookup and registration in the service. EmptyCallback answers every callback with nothing, for
 * one-shot calls where no notifications are wanted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceModel;
using NLog;
using DorlaTor.Core.InterProcCommunication;

namespace DorlaTor.Core.Vpn
{
	/// <summary>
	/// Callbacks may run at the same time and are not marshalled to a UI synchronization context,
	/// so event handlers run on service callback threads.
	/// </summary>
	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	public abstract class Connection : IVpnConnectionCallback
	{
		static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		protected const int THROTTLINGDELAY = 2000;

		private bool disposed;

		/// <summary>
		/// Cached copy of the service-side state, written only by OnConnectionStateChanged; it
		/// stays Stopped until the service reports something else.
		/// </summary>
		protected VPNConnectionState vpnConnState = VPNConnectionState.Stopped;

		public IPAddress VpnServerIpAddress { get; private set; }

		/// <summary>
		/// Optional resolver; when it is null, CanResolveHostAddresses reports false.
		/// </summary>
		public virtual GetHostAddressesDelegate GetHostAddresses { get; set; }

		public string Name { get; protected set; }

		public VPNConnectionState State
		{
			get
			{
				return vpnConnState;
			}
		}

		public event EventHandler<StateChangedEventArgs> StateChanged;

		public event EventHandler VpnServerAddressResolving;

		public event EventHandler<VpnServerAddressResolvedArgs> VpnServerAddressResolved;

		/// <summary>
		/// Connection service informs plugin client about connection error
		/// </summary>
		public event EventHandler<ConnectionErrorArgs> ConnectionError;

		// IVpnConnectionCallback

		public bool CanResolveHostAddresses()
		{
			return GetHostAddresses != null;
		}

		/// <summary>
		/// Needs GetHostAddresses to be set; invoking a null delegate throws
		/// NullReferenceException. Each resolved address is sent back as raw bytes.
		/// </summary>
		public List<byte[]> ResolveHostAddresses(string hostname)
		{
			return GetHostAddresses(hostname)
				.Select(ip => ip.GetAddressBytes()).ToList();
		}

		public void OnConnectionStateChanged(VPNConnectionState newState)
		{
			Logger.Info($"{Name} WCF OnConnectionStateChanged {newState}");

			// The state is stored before the event is raised, so handlers that read State see the
			// new value.
			vpnConnState = newState;

			Event.RaiseEvent(this, StateChanged, new StateChangedEventArgs
			{
				NewState = newState
			});
		}

		public void OnVpnServerAddressResolving()
		{
			Logger.Info(Name + " WCF OnVpnServerAddressResolving");

			Event.RaiseEvent(this, VpnServerAddressResolving);
		}

		public void OnVpnServerAddressResolved(byte[] ipAddress)
		{
			// A 4-byte array gives an IPv4 address and a 16-byte array gives IPv6; the IPAddress
			// constructor throws for any other length.
			var ip = new IPAddress(ipAddress);
			Logger.Info(Name + " WCF OnVpnServerAddressResolved " + ip);

			Event.RaiseEvent(this, VpnServerAddressResolved, new VpnServerAddressResolvedArgs(ip));
		}

		public void OnConnectionError(ConnectionErrorType connErrorType)
		{
			Logger.Info(Name + " WCF OnConnectionError " + connErrorType.ToString());

			Event.RaiseEvent(this, ConnectionError, new ConnectionErrorArgs(connErrorType));
		}

		public abstract NetworkInterface GetNetworkInterface();

		public abstract void RefreshState();

		public abstract bool Connect();

		public abstract bool Disconnect();

		public abstract bool ExistsInService();

		public abstract void CreateInService();
	}

	public class VpnServerAddressResolvedArgs : EventArgs
	{
		public IPAddress IpAddress { get; private set; }

		public VpnServerAddressResolvedArgs(IPAddress ipAddress)
		{
			IpAddress = ipAddress;
		}
	}

	internal class EmptyCallback : IVpnConnectionCallback
	{
		public bool CanResolveHostAddresses()
		{
			return false;
		}

		public List<byte[]> ResolveHostAddresses(string hostname)
		{
			return null;
		}

		public void OnConnectionStateChanged(VPNConnectionState newState)
		{
		}

		public void OnVpnServerAddressResolving()
		{
		}

		public void OnVpnServerAddressResolved(byte[] ipAddress)
		{
		}

		public void OnConnectionError(ConnectionErrorType connErrorType)
		{
		}
	}


}
