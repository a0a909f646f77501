/*
 * Service-to-UI hub contracts: async hub calls, plus a synchronous session-activation hook keyed
 * by the user's SID.
 */
using System.Security.Principal;

namespace DorlaTor.Core.Ipc.Service;

public interface ISvcToUiHub
{
    Task SetCallback();
    Task OnUiExit();
    Task BreakPipe();
    Task UpdateEnvironment(string environment);
}

public interface ISvcToUiHubEx
{
    void OnSessionActivated(SecurityIdentifier value);
}
