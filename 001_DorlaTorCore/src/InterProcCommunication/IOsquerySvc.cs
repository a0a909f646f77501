/*
 * Declares async operations that turn a JSON bundle string into a DpcResult and read or set a
 * boolean flag.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Osquery;

namespace DorlaTor.Core.InterProcCommunication
{
    public interface IOsquerySvc
    {

        Task<DpcResult> ProcessDpcBundle(string bundleJson);

        Task<bool> IsDpcCheckPerformedForUser();

        Task SetDpcCheckPerformedForUser(bool isPerformed);
    }
}
