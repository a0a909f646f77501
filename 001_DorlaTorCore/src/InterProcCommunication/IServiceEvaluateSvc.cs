/*
 * MagicOnion unary contract: run an installer from given paths, returning success.
 */
using MagicOnion;

namespace DorlaTor.Core.InterProcCommunication
{
    public interface IServiceEvaluateSvc : IService<IServiceEvaluateSvc>
    {
        UnaryResult<bool> ExecuteInstaller(string updatesPath, string helperUiFilePath);
    }
}
