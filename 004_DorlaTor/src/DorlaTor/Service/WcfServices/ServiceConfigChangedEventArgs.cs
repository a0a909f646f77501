/*
 * Carries service configuration values in an event; a null IKEv2NetworkOutageSeconds means no
 * value was given.
 */
using System;

namespace DorlaTor.Service.WcfServices
{
	public class ServiceConfigChangedEventArgs : EventArgs
	{
		public string DnsServerIp { get; set; }

		public bool KillSwitchEnabledDefault { get; set; }

		public string OpenVpnConfigTemplate { get; set; }

		public string J2OpenVpnConfigTemplate { get; set; }

		public int? IKEv2NetworkOutageSeconds { get; set; }
	}
}
