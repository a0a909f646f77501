/*
 * Server-side sender for the user profile callback: each OnUserProfileChanged call is handed to
 * the server call invoker as a broadcast named after the callback interface and the method.
 */
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;


namespace DorlaTor.Core.NamedPipesIpc.Proxies
{
    public class UserProfileCallbackSender : IUserProfileCallback
    {
        private readonly IServerCallInvoker _callInvoker;

        public UserProfileCallbackSender(IServerCallInvoker callInvoker)
        {
            _callInvoker = callInvoker;
        }


        public void OnUserProfileChanged(OnUserProfileChangedArgs args)
        {
            _callInvoker.BroadcastCallback(typeof(IUserProfileCallback), "OnUserProfileChanged", args);
        }
    }
}
