/*
 * Declares an asynchronous contract for fetching the cached global configuration.
 */
using System.Threading.Tasks;
using DorlaTor.Core.SwgAlwaysOnCache;

namespace DorlaTor.Core.Ipc.Service
{
    public interface ICacheSvc
    {
        Task<GlobalConfigCache> GetGlobalConfigCache();
    }
}
