/*
 * An async per-user flag recording whether the DPC check has been performed.
 */
namespace DorlaTor.Core.InterProcCommunication;

public interface IDpcInformerSvc
{
    Task<bool> IsDpcCheckPerformedForUser();
    Task SetDpcCheckPerformedForUser(bool isPerformed);
}
