using System;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;


namespace DorlaTor.Core.NamedPipesIpc.Proxies
{
    /// <summary>
    /// Hand-written proxy for ILoginSvc; method names are passed as strings and must match the
    /// service handler's method names.
    /// </summary>
    public class LoginSvcClient : ILoginSvc
    {
        private readonly IClientCallInvoker _callInvoker;

        public LoginSvcClient(IClientCallInvoker callInvoker)
        {
            _callInvoker = callInvoker;
        }


        public Task<LoginCallResult> AutoLogin(AutoLoginArgs args)
        {
            return _callInvoker.ExecuteCallAsync<LoginCallResult>(typeof(ILoginSvc), "AutoLogin", args);
        }

        public Task<string> GetAccessToken()
        {
            return _callInvoker.ExecuteCallAsync<string>(typeof(ILoginSvc), "GetAccessToken");
        }


        public Task<LoginState> GetLoginStatus()
        {
            return _callInvoker.ExecuteCallAsync<LoginState>(typeof(ILoginSvc), "GetLoginStatus");
        }


        public Task<LoginCallResult> Login(LoginArgs args)
        {
            return _callInvoker.ExecuteCallAsync<LoginCallResult>(typeof(ILoginSvc), "Login", args);
        }


        public Task<LoginCallResult> LoginWithSSO(LoginArgs args)
        {
            return _callInvoker.ExecuteCallAsync<LoginCallResult>(typeof(ILoginSvc), "LoginWithSSO", args);
        }


        /// <summary>
        /// Always throws synchronously, before any call is sent, rather than returning a faulted
        /// task.
        /// </summary>
        public Task<LoginCallResult> ImplicitLogin(LoginArgs args)
        {
            // This method has been disabled.
            // Security concern: allowing the use of this flow will provide an access token to the user-facing layer
            // which could, in theory, share the access token with other software components.
            throw new System.UnauthorizedAccessException("Implicit login disabled for security");
        }

        public Task<LoginCallResult> LoginWithImplicitToken(LoginArgs args)
        {
            // This method has been disabled.
            // Security concern: allowing the use of this flow will provide an access token to the user-facing layer
            // which could, in theory, share the access token with other software components.
            throw new System.UnauthorizedAccessException("Implicit login disabled for security");
        }


        /// <summary>
        /// A null notification is still sent as the single argument.
        /// </summary>
        public Task Logout(LogoutNotification logoutNotification = null)
        {
            return _callInvoker.ExecuteCallAsync(typeof(ILoginSvc), "Logout", logoutNotification);
        }


        public Task<bool> IsSecurityCheckNotNeededForSpecificSignIn()
        {
            return _callInvoker.ExecuteCallAsync<bool>(typeof(ILoginSvc), "IsSecurityCheckNotNeededForSpecificSignIn");
        }

        public Task<TimeSpan> GetIdleTimeAsync()
        {
            return _callInvoker.ExecuteCallAsync<TimeSpan>(typeof(ILoginSvc), "GetIdleTimeAsync");
        }

        /// <summary>
        /// The TimeSpan is sent as the call's one argument.
        /// </summary>
        public Task UpdateIdleTimeAsync(TimeSpan idleTime)
        {
            return _callInvoker.ExecuteCallAsync(typeof(ILoginSvc), "UpdateIdleTimeAsync", idleTime);
        }
    }
}
