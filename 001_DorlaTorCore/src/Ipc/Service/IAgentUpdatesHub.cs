/*
 * Streaming hub that combines the agent update calls with registration of a UI callback.
 */
using System.Threading.Tasks;
using MagicOnion;

namespace DorlaTor.Core.Ipc.Service
{
    public interface IAgentUpdatesHub : IStreamingHub<IAgentUpdatesHub, IAgentUpdatesCallback>, IAgentUpdatesSvc
    {
        Task SetUiCallback();
    }
}
