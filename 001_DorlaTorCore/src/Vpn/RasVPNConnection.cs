/*
 * Base for connections that the RAS connection service manages; the IKEv2, L2TP and PPTP
 * subclasses differ only in how CreateInService registers config. Connect, Disconnect and
 * SetAlreadyConnected each close any existing long-lived duplex channel and open a new one with
 * this instance as the callback, so state notifications raise this connection's events. Most
 * one-off queries open a one-shot channel with EmptyCallback, so any callbacks during them are
 * dropped. GetConnectionDuration is different: it passes this instance as the callback.
 * GetNetworkInterface looks for an up adapter whose description starts with Name and which has a
 * gateway.
 */
using NLog;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace DorlaTor.Core.Vpn
{
	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	public abstract class RasVPNConnection : Connection
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Replaced, with the old one closed first, by SetAlreadyConnected, by each Disconnect, and
		/// by Connect outside the two-second window.
		/// </summary>
		private IRasVpnConnectionSvc vpnSvc;
		protected readonly RasVPNConfig config;

		private DateTime timeStamp;

		public RasVPNConnection(RasVPNConfig config)
		{
			Name = config.Name;
			this.config = config;
		}

		public bool IsConnected()
		{
			// Compares names case-insensitively with the service's list; a null list from the
			// service counts as empty.
			return GetActiveRasConnections().Any(c => string.Equals(c, Name, StringComparison.OrdinalIgnoreCase));
		}

		public bool IsReconnecting { get; set; }

		public static string[] GetActiveRasConnections()
		{
			// A null result becomes an empty array, so callers never get null.
			return Wcf.InvokeWcfDuplexThenClose<IRasVpnConnectionSvc, string[]>(
				new EmptyCallback(), s => s.GetActiveRasConnections()) ?? new string[] { };
		}

		public override void RefreshState()
		{
			// Uses a throwaway callback; the change is announced only through the
			// OnConnectionStateChanged call below.
			VPNConnectionState svcState = Wcf.InvokeWcfDuplexThenClose<IRasVpnConnectionSvc, VPNConnectionState>(
				new EmptyCallback(), s => s.GetConnectionState(Name));

			//Set connection state if it has been changed in service
			if (svcState != vpnConnState)
			{
				Logger.Info("Refreshing client connection state");

				OnConnectionStateChanged(svcState);
			}
		}

		/// <summary>
		/// Sets this connections as already connected only
		/// if there is a matching connection in ras service
		/// </summary>
		public bool SetAlreadyConnected()
		{
			if (vpnSvc != null)
			{
				Wcf.CloseWcfChannel(vpnSvc as IChannel);
			}
			// A new channel with this instance as the callback lets later notifications for an
			// already-running connection reach this object.
			vpnSvc = Wcf.CreateDuplexNamedPipesChannel<IRasVpnConnectionSvc>(this);

			return Wcf.InvokeWcf(vpnSvc, s => s.SetAlreadyConnected(Name));
		}

		public override NetworkInterface GetNetworkInterface()
		{
			// An adapter that is up but has no gateway is skipped.
			return NetworkInterface.GetAllNetworkInterfaces()
				.FirstOrDefault(ni => ni.OperationalStatus == OperationalStatus.Up
				&& ni.Description != null
				&& ni.Description.StartsWith(Name, StringComparison.OrdinalIgnoreCase)
				&& ni.GetIPProperties().GatewayAddresses.Count > 0
				);
		}

		#region Connect/Disconnect

		public override bool Connect()
		{
			if (vpnSvc != null)
			{
				// 20,000,000 ticks of 100 ns is 2 s. A call within that time of the previous
				// channel creation returns true without contacting the service.
				if(DateTime.Now.Ticks - timeStamp.Ticks < 20 * 1000 * 1000) {
					Logger.Log(LogLevel.Info, "Connection was initialized twice. The second attempt was canceled");
					return true;
				}

				Wcf.CloseWcfChannel(vpnSvc as IChannel);
			}
			vpnSvc = Wcf.CreateDuplexNamedPipesChannel<IRasVpnConnectionSvc>(this);
			timeStamp = DateTime.Now;
			var connected = Wcf.InvokeWcf(vpnSvc, s => s.Connect(Name));
			if (!connected)
			{
				Logger.Warn("Service IS NOT connecting via {0}. Check service log for errors.", Name);
				return connected;
			}
			Logger.Info("Service began connecting via RasVPNConnection");

			return connected;
		}

		public override bool Disconnect()
		{
			if(vpnSvc != null) {
				Wcf.CloseWcfChannel(vpnSvc as IChannel);
			}
			// Always opens a fresh channel, so this works even if Connect never ran. timeStamp is
			// not reset, so a Connect within 2 s of the last Connect still returns true without
			// connecting.
			vpnSvc = Wcf.CreateDuplexNamedPipesChannel<IRasVpnConnectionSvc>(this);

			return Wcf.InvokeWcf(vpnSvc, s => s.Disonnect(Name));
		}

		#endregion

		#region Service management

		public TimeSpan GetConnectionDuration()
		{
			// Passes this instance, so callbacks during the query go to this connection's events.
			return Wcf.InvokeWcfDuplexThenClose<IRasVpnConnectionSvc, TimeSpan>(
				this, s => s.GetConnectionDuration(Name));
		}

		public static List<string> GetPhonebookEntries()
		{
			// A null result becomes an empty list.
			return Wcf.InvokeWcfDuplexThenClose<IRasVpnConnectionSvc, List<string>>(
				new EmptyCallback(), s => s.GetPhonebookEntries()) ?? new List<string>();
		}

		public static void RemovePhonebookEntries(List<string> entriesToRemove)
		{
			Wcf.InvokeWcfDuplexThenClose<IRasVpnConnectionSvc>(
				new EmptyCallback(), s => s.RemovePhonebookEntries(entriesToRemove));
		}

		public override bool ExistsInService()
		{
			bool exists = false;

			// exists stays false if the lambda never runs.
			Wcf.InvokeWcfDuplexThenClose<IRasVpnConnectionSvc>(
				new EmptyCallback(), s => { exists = s.Exists(Name); });

			return exists;
		}

		#endregion
	}
}
