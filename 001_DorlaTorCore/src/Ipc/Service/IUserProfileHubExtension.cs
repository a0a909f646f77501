/*
 * Convenience overload of SetCallback that fills in the current process id and the app data
 * directory from DorlaTorProcess, so callers need not gather them.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;

namespace DorlaTor.Core.Ipc.Service
{
    public static class IUserProfileHubExtension
    {
        public static Task SetCallback(this IUserProfileHub hub)
        {
            string userProfileDir = DorlaTorProcess.GetAppDataDirectory();
            return hub.SetCallback(Process.GetCurrentProcess().Id, userProfileDir);
        }
    }
}
