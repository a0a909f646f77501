/*
 * Manages OpenVPN connections for the client over WCF. It builds each connection's config text
 * from a template and registers it. Whenever a connection starts connecting or disconnecting, it
 * wires the client callback, DnsLeakFix, DNS service callbacks and KillSwitch to that connection's
 * events. Resuming a connection waits up to two minutes for the DNS server to answer a ping, then
 * connects. One instance serves every call and calls may run concurrently, so the shared
 * connections map is read under a lock.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.Vpn;
using DorlaTor.Service.Vpn.OpenVPN;

namespace DorlaTor.Service.WcfServices
{
    [ServiceBehavior(IncludeExceptionDetailInFaults = true,
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class OpenVpnConnectionSvc : VpnConnectionSvc<OpenVPNConnection>, IOpenVpnConnectionSvc
    {
        private readonly KillSwitch killSwitch;
        private readonly Dns dns;
        private readonly DnsLeakFix dnsLeakFix;
        private readonly OpenVpnConfigsCache openVpnConfigsCache;

        /// <summary>
        /// Valid only during a WCF operation, because OperationContext.Current is null outside one.
        /// </summary>
        private IOpenVpnConnectionCallback Callback =>
            OperationContext.Current.GetCallbackChannel<IOpenVpnConnectionCallback>();

        public string OpenVpnConfigTemplate { get; set; }

        public string J2OpenVpnConfigTemplate { get; set; }

        public OpenVpnConnectionSvc(KillSwitch killSwitch, Dns dns, DnsLeakFix dnsLeakFix, OpenVpnConfigsCache openVpnConfigsCache)
        {
            this.killSwitch = killSwitch;
            this.dns = dns;
            this.dnsLeakFix = dnsLeakFix;
            this.openVpnConfigsCache = openVpnConfigsCache;
        }

        /// <summary>
        /// A name with no registered connection reports Stopped instead of failing.
        /// </summary>
        public override VPNConnectionState GetConnectionState(string connectionName)
        {
            lock (connections)
            {
                if (!connections.TryGetValue(connectionName, out OpenVPNConnection conn))
                    return VPNConnectionState.Stopped;

                return conn.State.ConnectionState;
            }
        }

        protected override void OnConnecting(OpenVPNConnection conn)
        {
            base.OnConnecting(conn);
            BindCallbacks(conn);
        }

        protected override void OnDisconnecting(OpenVPNConnection conn)
        {
            base.OnDisconnecting(conn);
            BindCallbacks(conn);
        }

        private void BindCallbacks(OpenVPNConnection conn)
        {
            BindClientCallbacks(conn);
            dnsLeakFix.BindCallbacks(conn);
            BindServiceCallbacks(conn, dns);
            killSwitch.BindCallbacks(conn);
        }

        public void AddConnection(OpenVPNConfig config)
        {
            // A null template is only logged; the connection is still passed to
            // AddOrReplaceConnection.
            var ovpnFileTemplate = CreateOvpnFileTemplate(config);
            
            if (ovpnFileTemplate == null)
                Logger.Warn("Failed to add (or replace) OpenVpnConnection $" + config.Name +" - no config file content");
            
            AddOrReplaceConnection(new OpenVPNConnection(config, ovpnFileTemplate));
        }

        public void BindClientCallbacks(OpenVPNConnection conn)
        {
            // The channel is captured now, inside the operation, so CanReconnect can query the
            // client later from event threads where OperationContext.Current is not set.
            var callback = Callback;
            conn.CanReconnect = () => { return callback.InvokeWcf(c => c.CanReconnect()); };
            BindClientCallbacks(conn, Callback);
        }

        protected override void ResumeConnection(OpenVPNConnection connToResume)
        {
            var timeStart = DateTime.Now;
            // Each round takes about 5 to 6 seconds: a ping with a 1-second timeout plus a
            // 5-second sleep. Within the 2-minute limit that gives roughly 20 to 24 tries. The
            // connect happens whether or not a ping succeeded.
            while (DateTime.Now - timeStart < TimeSpan.FromMinutes(2))
            {
                if (Ping(dns.DnsServerIp))
                    break;

                Thread.Sleep(5000);
            }
            
            connToResume.Connect();
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private bool Ping(IPAddress address)
        {
            try
            {
                // Any exception, such as one thrown by Ping.Send, is reported as unreachable, so
                // the resume loop keeps waiting.
                var reply = new Ping().Send(address, 1000);
                Logger.Info("Ping result {0} - status: {1}, time: {2}", address, reply.Status, reply.RoundtripTime);
                return reply.Status == IPStatus.Success;
            }
            catch (Exception e)
            {
                Logger.TraceException("Unexpected exception hapened while pinging " + address, e);
                return false;
            }
        }

        /// <summary>
        /// Picks the config text in this order: the J2 template for J2 servers, then the cached
        /// config for this user and connection name, then the general template if it is not blank,
        /// and otherwise null. Whichever text is picked has {$DNS} replaced by config.DomainName.
        /// </summary>
        private string CreateOvpnFileTemplate(OpenVPNConfig config)
        {
            if (config.IsJ2Servers)
            {
                return J2OpenVpnConfigTemplate.Replace("{$DNS}", config.DomainName);
            }

            var cachedConfigs = openVpnConfigsCache.GetConfigs(config.Username);
            if (cachedConfigs != null 
                && cachedConfigs.Configs != null 
                && cachedConfigs.Configs.TryGetValue(config.Name, out string cachedConfig) 
                && cachedConfig != null)
            {
                return cachedConfig.Replace("{$DNS}", config.DomainName);
            }
            
            if (!string.IsNullOrWhiteSpace(OpenVpnConfigTemplate))
            {
                return OpenVpnConfigTemplate.Replace("{$DNS}", config.DomainName);
            }

            return null;
        }
    }
}
