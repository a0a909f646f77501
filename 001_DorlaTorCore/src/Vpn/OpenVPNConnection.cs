/*
 * OpenVPN connection that keeps a duplex named-pipe channel to the OpenVPN connection service,
 * with itself as the callback, so state and error notifications reach the base class events.
 * Connect creates that channel and ignores a repeat call made within two seconds. Disconnect and
 * RefreshState reuse the channel. ExistsInService and CreateInService open one-shot channels with
 * a callback that does nothing. When the service asks CanReconnect, the answer comes from the
 * delegate passed in by the owner.
 */
using NLog;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiInterface;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace DorlaTor.Core.Vpn
{
	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	public class OpenVPNConnection : Connection, IOpenVpnConnectionCallback
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly Func<bool> canReconnect;
		private readonly OpenVPNConfig config;
		/// <summary>
		/// Null until the first Connect; RefreshState and Disconnect use this channel, so Connect
		/// has to run before them.
		/// </summary>
		private IOpenVpnConnectionSvc vpnSvc;

		/// <summary>
		/// Time the channel was last created in Connect, used for the repeat-call check.
		/// </summary>
		private DateTime timeStamp;

		public Action<OpenVpnProcessInfo> OpenVpnProcStartingCallback;

		public OpenVPNConnection(OpenVPNConfig config, Func<bool> canReconnect)
		{
			Name = config.Name;
			this.config = config;
			this.canReconnect = canReconnect;
		}

		public override NetworkInterface GetNetworkInterface()
		{
			// Takes the first adapter that is up and whose description starts with the TAP prefix;
			// nothing ties it to this connection's Name.
			return NetworkInterface.GetAllNetworkInterfaces()
				.FirstOrDefault(ni=> ni.OperationalStatus == OperationalStatus.Up
					&& ni.Description != null && ni.Description.StartsWith("TAP-Windows Adapter", StringComparison.OrdinalIgnoreCase));
		}

		public override void RefreshState()
		{
			var svcState = Wcf.InvokeWcf(
				vpnSvc,
				s => s.GetConnectionState(Name)
			);

			if (svcState != vpnConnState)
			{
				Logger.Info("Refreshing client connection state");
				OnConnectionStateChanged(svcState);
			}
		}

		#region Connect/Disconnect

		public override bool Connect()
		{
			if(vpnSvc != null) {

				// Ticks are 100 ns, so 20,000,000 ticks is 2 s. For calls at t=0 and t=1.5 s, the
				// second one returns true without contacting the service.
				if (DateTime.Now.Ticks - timeStamp.Ticks < 20 * 1000 * 1000) {
					Logger.Warn("Connection was initialized twice. The second attempt was canceled");
					return true;
				}

				// The old channel is closed before it is replaced.
				Wcf.CloseWcfChannel(vpnSvc as IChannel);
			}
			vpnSvc = Wcf.CreateDuplexNamedPipesChannel<IOpenVpnConnectionSvc>(this);
			timeStamp = DateTime.Now;

			var connected = Wcf.InvokeWcf(vpnSvc, s => s.Connect(Name));
			if (!connected)
			{
				Logger.Warn("Service IS NOT connecting via {0}. Check service log for errors.", Name);
				return connected;
			}
			Logger.Info("Service began connecting via OpenVPNConnection");

			return connected;
		}

		public override bool Disconnect()
		{
			return Wcf.InvokeWcf(vpnSvc, s => s.Disonnect(Name));
		}

		#endregion

		#region Service management

		public override bool ExistsInService()
		{
			bool exists = false;

			// exists stays false if the lambda never runs.
			Wcf.InvokeWcfDuplexThenClose<IOpenVpnConnectionSvc>(
				new EmptyOvpnCallback(), s => { exists = s.Exists(Name); });

			return exists;
		}

		public override void CreateInService()
		{
			Wcf.InvokeWcfDuplexThenClose<IOpenVpnConnectionSvc>(
				new EmptyOvpnCallback(), s => s.AddConnection(config));
		}

		#endregion

		public bool CanReconnect()
		{
			return canReconnect();
		}

		/// <summary>
		/// Answers "no reconnect" for the one-shot channels.
		/// </summary>
		private class EmptyOvpnCallback : EmptyCallback, IOpenVpnConnectionCallback
		{
			public bool CanReconnect()
			{
				return false;
			}
		}
	}

	[Obfuscation(Exclude = true)]
	public class OpenVpnProcessInfo
	{
		public int ProcessId { get; set; }
	}
}
