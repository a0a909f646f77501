/*
 * Combines the VPN service calls with registration of a UI callback and a callback test.
 */
using System.Threading.Tasks;
using MagicOnion;
using DorlaTor.Core.Ipc.Client;

namespace DorlaTor.Core.Ipc.Service
{
    /// <summary>
    /// Full interactive service
    /// </summary>
    public interface IVpnHub : IStreamingHub<IVpnHub, IVpnSvcCallback>, IVpnSvc
    {
        Task SetUiCallback();
        Task TestCallback();
    }
}
