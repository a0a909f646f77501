using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Service;
using Xunit;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// The whole service, started and (on Dispose) stopped through its Service class; its jobs are
    /// reached in process.
    /// </summary>
    internal sealed class RunningService : IDisposable
    {
        private readonly DorlaTor.Service.Service service = new DorlaTor.Service.Service();

        public RunningService()
        {
            var hosts = Field<List<ServiceHost>>("runningSvcHosts");
            service.Start();
            Assert.True(SpinWait.SpinUntil(() => hosts.Count == 5, TimeSpan.FromSeconds(30)));
            ConfigSvc = (IServiceConfigSvc)hosts.Single(h => h.SingletonInstance is IServiceConfigSvc).SingletonInstance;
        }

        public IServiceConfigSvc ConfigSvc { get; }

        public T Field<T>(string name) =>
            (T)typeof(DorlaTor.Service.Service).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);

        public void Dispose() => service.Stop();
    }

    /// <summary>
    /// A VPN connection whose server address and state the test drives, raising the connection's
    /// own events; its adapter is the given interface.
    /// </summary>
    internal sealed class DrivenConnection : DorlaTor.Service.Vpn.Connection
    {
        private readonly NetworkInterface adapter;

        public DrivenConnection(NetworkInterface adapter)
        {
            this.adapter = adapter;
            m_name = "driven";
            Init();
        }

        public override void Connect() { }

        public override void Disconnect() { }

        public override NetworkInterface GetNetworkInterface() => adapter;

        public void ResolveServer(IPAddress address)
        {
            RaiseVpnServerAddressResolving();
            RaiseVpnServerAddressResolved(address);
        }
    }

    /// <summary>
    /// Puts back the service settings file and the settings a test changes in memory.
    /// </summary>
    internal sealed class SettingsRestorer : IDisposable
    {
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "serviceSettings.json");
        private readonly string fileText = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
        private readonly bool? killSwitch = ServiceSettings.Instance.IsNetworkKillSwitchEnabled;
        private readonly bool? printer = ServiceSettings.Instance.IsLocalPrinterConnectionAllowed;
        private readonly bool? dnsLeakFix = ServiceSettings.Instance.DnsLeakFixEnabled;

        public void Dispose()
        {
            ServiceSettings.Instance.IsNetworkKillSwitchEnabled = killSwitch;
            ServiceSettings.Instance.IsLocalPrinterConnectionAllowed = printer;
            ServiceSettings.Instance.DnsLeakFixEnabled = dnsLeakFix;
            if (fileText == null)
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            else
                File.WriteAllText(FilePath, fileText);
        }
    }
}
