/*
 * MagicOnion unary contract for reading and setting the trusted wired network definitions, passed
 * as one string, and their enabled flag.
 */
using MagicOnion;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor.Core.InterProcessCommunication
{
    public interface ITrustedWiredNetworksSvc : IService<ITrustedWiredNetworksSvc>
    {
        UnaryResult<string> GetDefinitions();
        UnaryResult<bool> GetEnabled();
        UnaryResult<bool> SetDefinitions(string entries);
        UnaryResult<bool> SetEnabled(bool trustedNetworksEnabled);
    }
}
