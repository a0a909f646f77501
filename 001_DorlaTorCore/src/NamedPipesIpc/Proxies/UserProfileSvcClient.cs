/*
 * Client proxy for the user profile service. Each method forwards to the client call invoker with
 * the interface type, the method name as a string and its single argument if it has one, and
 * returns the invoker's task.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor.Core.NamedPipesIpc.Proxies
{
    public class UserProfileSvcClient : IUserProfileSvc
    {
        private readonly IClientCallInvoker _callInvoker;

        public UserProfileSvcClient(IClientCallInvoker callInvoker)
        {
            _callInvoker = callInvoker;
        }

        public Task<UserProfile> GetUserProfile()
        {
            return _callInvoker.ExecuteCallAsync<UserProfile>(typeof(IUserProfileSvc), "GetUserProfile");
        }


        public Task<UserProfile> LoadProfile(LoadProfileArgs args)
        {
            return _callInvoker.ExecuteCallAsync<UserProfile>(typeof(IUserProfileSvc), "LoadProfile", args);
        }


        /// <summary>
        /// The name strings must match the handler's public method names, because the server
        /// resolves methods by name.
        /// </summary>
        public Task UpdateUserProfile(UserProfile profile)
        {
            return _callInvoker.ExecuteCallAsync(typeof(IUserProfileSvc), "UpdateUserProfile", profile);
        }
    }
}
