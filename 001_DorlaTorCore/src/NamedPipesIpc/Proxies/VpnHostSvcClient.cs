/*
 * Client proxy for the VPN host service: tunnel start and stop, shutdown and log severity changes
 * are forwarded to the client call invoker by interface type and method name. Each call carries at
 * most one argument, which matches the server's rule of zero or one parameter.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;


namespace DorlaTor.Core.NamedPipesIpc.Proxies
{
    public class VpnHostSvcClient : IVpnHostSvc
    {
        private readonly IClientCallInvoker _callInvoker;

        public VpnHostSvcClient(IClientCallInvoker callInvoker)
        {
            _callInvoker = callInvoker;
        }


        public Task StartTunnel(StartTunnelArgs args)
        {
            return _callInvoker.ExecuteCallAsync(typeof(IVpnHostSvc), "StartTunnel", args);
        }


        public Task StopTunnel()
        {
            return _callInvoker.ExecuteCallAsync(typeof(IVpnHostSvc), "StopTunnel");
        }


        public Task Shutdown()
        {
            return _callInvoker.ExecuteCallAsync(typeof(IVpnHostSvc), "Shutdown");
        }


        public Task SetLogSeverity(string severity)
        {
            return _callInvoker.ExecuteCallAsync(typeof(IVpnHostSvc), "SetLogSeverity", severity);
        }
    }
}
