/*
 * Drives the login page: the constructor wires the commands and a background worker, fills in the
 * email from the stored login profile and may start an automatic login. Login checks the input,
 * disables the UI and starts bw_DoWork on the worker thread. That method waits for remote settings
 * and for the login-allowed event, then either reuses the stored session token (quick login) or
 * sends the typed credentials, and it saves the returned keys when the status is Success or
 * Expierd. bw_RunWorkerCompleted then goes to MainPage, turns the UI back on after a cancellation,
 * or maps the thrown error code to a title and message. Every instance reads and writes one static
 * settings profile.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using NLog;
using DorlaTor.Helpers;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.WebApiForLorrevex;
using DorlaTor.Core.Misc;
using DorlaTor.Core.ParseApi;
using DorlaTor.Misc;
using DorlaTor.Views;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DorlaTor.Messages;
using DorlaTor.Properties;
using DorlaTor.SkinManagement;

namespace DorlaTor.ViewModel
{
    public class LoginPageVm : GalaSoft.MvvmLight.ViewModelBase
    {
        // ReSharper disable once InconsistentNaming
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This is loaded once for the type. Every instance reads and writes this same profile
        /// object.
        /// </summary>
        private static readonly Profile settings = Settings.current.GetLoginProfile();

        /// <summary>
        /// This is static, so the start-minimized shortcut in the constructor applies only to the
        /// first instance created in the process.
        /// </summary>
        private static bool firstLoginShowAttempt = true;
        /// <summary>
        /// This placeholder is shown in the password box while a quick login runs from a stored
        /// session token. OnIsUiInteractiveChanged removes it when the UI is enabled again.
        /// </summary>
        private const string PasswordToDisplayDuringQuickLogin = "********";
        /// <summary>
        /// The default branch of bw_RunWorkerCompleted compares against this text to choose the
        /// check-credentials message over the cannot-connect one.
        /// </summary>
        private const string FAILED_LOGIN_EXCEPTION_MSG = "Failed To Login";

        /// <summary>
        /// Login sets this and bw_RunWorkerCompleted reads it to decide whether an unsecured-Wi-Fi
        /// start quits or shows the window.
        /// </summary>
        private bool userTriggeredLogin = false;
        /// <summary>
        /// This flag is set while the forgot-password URL opens on a pool thread, so repeated
        /// clicks don't queue more browser launches.
        /// </summary>
        private bool openingForgotUrl = false;

        //-----------------------------------------------------------------------------
        private bool _isUiInteractive = false;
        /// <summary>
        /// Setting this also sets IsLoginButtonInteractive, through OnIsUiInteractiveChanged,
        /// before the change is raised.
        /// </summary>
        public bool IsUiInteractive
        {
            get { return _isUiInteractive; }
            set
            {
                if(_isUiInteractive == value) return;
                _isUiInteractive = value;
                OnIsUiInteractiveChanged();

                this.RaisePropertyChanged("IsUiInteractive");
            }
        }


        private bool _isLoginButtonInteractive = false;
        /// <summary>
        /// This is kept separate from IsUiInteractive so the no-internet path can turn on only the
        /// button while the rest of the UI stays disabled.
        /// </summary>
        public bool IsLoginButtonInteractive
        {
            get { return _isLoginButtonInteractive; }
            set
            {
                if(_isLoginButtonInteractive == value) return;
                _isLoginButtonInteractive = value;

                this.RaisePropertyChanged("IsLoginButtonInteractive");
            }
        }


        private string _errorTitle;
        public string ErrorTitle
        {
            get { return _errorTitle; }
            set
            {
                if(string.Equals(_errorTitle, value, StringComparison.Ordinal ) ) return;
                _errorTitle = value;
                this.RaisePropertyChanged("ErrorTitle");
            }
        }


        private string _errorMessage;
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                if(string.Equals(_errorMessage, value, StringComparison.Ordinal ) ) return;
                _errorMessage = value;
                this.RaisePropertyChanged("ErrorMessage");
            }
        }


        /// <summary>
        /// This runs bw_DoWork off the calling thread. Login checks IsBusy to refuse a second
        /// attempt while one is running.
        /// </summary>
        private BackgroundWorker bw = new BackgroundWorker();
          

        //-----------------------------------------------------------------------------
        private string _emailText;
        public string EmailText
        {
            get { return _emailText; }
            set
            {
                if(string.Equals(_emailText, value, StringComparison.Ordinal ) ) return;
                _emailText = value;
                this.RaisePropertyChanged("EmailText");
            }
        }

        private string _password;
        public string Password
        {
            get { return _password; }
            set
            {
                if(string.Equals(_password, value, StringComparison.Ordinal ) ) return;
                _password = value;
                this.RaisePropertyChanged("Password");
            }
        }

        private bool _canLogin;
        /// <summary>
        /// A change makes LoginCommand raise CanExecuteChanged, through OnCanLoginChanged.
        /// </summary>
        public bool CanLogin
        {
            get { return _canLogin; }
            set
            {
                if( _canLogin== value ) return;
                _canLogin = value;
                OnCanLoginChanged();
                this.RaisePropertyChanged("CanLogin");
            }
        }

        public RelayCommand LoginCommand { get; private set; }
        public ICommand OpenForgotUrlCommand { get; private set; }
        public ICommand SignUpCommand { get; private set; }
        public ICommand NeedHelpCommand { get; private set; }
        public ICommand ClearErrorCommand { get; private set; }

        //-----------------------------------------------------------------------------
        public LoginPageVm()
        {
            bw.WorkerSupportsCancellation = true;

            bw.DoWork += bw_DoWork;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;

            // A click passes true so the attempt counts as user-triggered. Logins started by the
            // constructor pass false.
            LoginCommand = new RelayCommand( () => Login(true) );
            OpenForgotUrlCommand = new RelayCommand(ForgotPasswordCommandImpl);
            SignUpCommand = new RelayCommand(SignupCommandImpl);
            NeedHelpCommand = new RelayCommand(NeedHelpCommandImpl);
            ClearErrorCommand = new RelayCommand(ClearErrorImpl);

            IsUiInteractive = true;

            if (string.IsNullOrEmpty(EmailText))
            {
                EmailText = settings.userName;
            }

            // When the app starts minimized, the first instance only sends the welcome balloon
            // message from a pool thread and returns without trying any login.
            if (Settings.current.GetAppProfile().StartMinimized && firstLoginShowAttempt)
            {
                ThreadPool.QueueUserWorkItem(obj =>{
                    MessengerInstance.Send( new ShowWelcomeBaloonMessage() );
                });

                firstLoginShowAttempt = false;
                return;
            }

            var ctx = WpfApplication.Current.Context;
            var autoLoginParam = ctx.CommandLineLogin;
            // Credentials from the command line replace the filled-in email and force a login
            // attempt below.
            if (autoLoginParam != null)
            {
                Logger.Info("Autologin from commandline. User: " + autoLoginParam.Username);
                EmailText = autoLoginParam.Username;
                Password = autoLoginParam.Password;
            }

            // Cancelling auto sign-in clears and saves the stored auth data, then resets the flag
            // so the cancellation is handled only once.
            if (ctx.CancelAutoSignIn)
            {
                Password = null;

                settings.ClearAuthData();
                Settings.current.Save();

                ctx.CancelAutoSignIn = false;
            }

            // Example: with a saved email, an empty password and a stored token, user name and
            // both VPN keys, this is true and a quick login starts without any input.
            bool anythingEnteredOrQuickLoginIsPossible =
                !string.IsNullOrWhiteSpace(Password) ||
                IsQuickLoginPossible(settings.SessionToken);

            if ((!ctx.CancelAutoSignIn && anythingEnteredOrQuickLoginIsPossible && !string.IsNullOrWhiteSpace(EmailText)) || autoLoginParam != null)
            {
                Login(false);
            }
        }

        private void OnIsUiInteractiveChanged()
        {
            IsLoginButtonInteractive = IsUiInteractive;

            // The placeholder is not a real password, so it is removed once the UI is usable
            // again, leaving the field empty for typing.
            if (IsUiInteractive && Password == PasswordToDisplayDuringQuickLogin)
            {
                Password = null;
            }
        }

        public void Login(bool userTriggered = false)
        {
            // The call is ignored while an earlier attempt is still running.
            if (bw.IsBusy) return;
            userTriggeredLogin = userTriggered;

            SetError(null, null);
            IsLoginButtonInteractive = false;

            // Disabling the login UI to guard from repeated login attempts until the login
            // method returns.
            IsUiInteractive = false;
            // When the check fails, the error set by IsEmailAndPasswordValid stays, and turning
            // the UI back on also turns the button back on.
            if ( ! IsEmailAndPasswordValid())
            {
                IsUiInteractive = true;
                return;
            }

            // The placeholder keeps the box from looking empty during a quick login. The
            // quick-login call uses the stored token, not this value.
            if (IsQuickLoginPossible(settings.SessionToken) && string.IsNullOrEmpty(Password))
            {
                Password = PasswordToDisplayDuringQuickLogin;
            }

            bw.RunWorkerAsync();
        }

        public void OnCanLoginChanged()
        {
            LoginCommand.RaiseCanExecuteChanged();
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // This runs on the worker thread. It blocks until the remote settings are loaded,
            // fetches them again if they are invalid, and waits for the login-allowed event before
            // any API call.
            AppContext ctx = WpfApplication.Current.Context;

            ctx.WaitForRemoteSettings();
            if (!ctx.RemoteSettingsValid)
            {
                ctx.FetchRemoteSettings();
            }

            ctx.LoginAllowedEvent.Wait();

            // Calling the web api
            var webApiClient = WebApi.NewLorrevexWebApiClient();
            
            // The installation id goes to the credential login. On a 403 with error code 1, it is
            // also used to register the installation.
            string webInstallationId = ctx.GetOrCreateInstallationId(webApiClient);

            // Storing the supplied credentials after removing blanks caused by copy-pasting the string
            string email = EmailText.Trim();
            // The ?. operator keeps Trim from throwing when the password field is null.
            string password = Password?.Trim();

            WebApi.CurrentUser = new UnauthenticatedUser { Username = email, Password = password };

            // This waits up to five seconds for the app configuration and goes on even if it is
            // still null.
            SpinWait.SpinUntil(() => WebApi.AppConfig != null, TimeSpan.FromSeconds(5));

            var webApiAuth = (LorrevexWebApiAuth)null;
            var loginResult = (LorrevexLoginResult)null;

            string sessionToken = settings.SessionToken;
            // A complete stored session sends the saved user name and VPN keys. The typed email
            // and password are not used for this call.
            if (IsQuickLoginPossible(sessionToken))
            {
                // ReSharper disable once PossibleInvalidOperationException
                webApiAuth = new LorrevexWebApiAuth(sessionToken, settings.userName, null);
                loginResult = webApiClient.QuickLogin(webApiAuth, settings.VpnAccessKey, settings.VpnSecretKey);
            }
            else
            {
                webApiAuth = new LorrevexWebApiAuth(null, email, password);
                loginResult = Login(webApiClient, webApiAuth, webInstallationId);

                // Since we want to remain logged in on failure (caused by firewalled api access e.g.) we save the
                // login data if the login is successful and if the subscription is just expired.
                if (loginResult.Status == AuthenticationStatus.Success || loginResult.Status == AuthenticationStatus.Expierd)
                {
                    // Remembering the supplied password and credentials
                    settings.ProtectedVpnAccessKey = loginResult.User.VpnUsername.Protect();
                    settings.ProtectedVpnSecretKey = loginResult.User.VpnPassword.Protect();
                    settings.userName = loginResult.User.Username;
                    settings.ProtectedSessionToken = webApiAuth.SessionToken.Protect();
                    settings.QuickLoginEnabled = true;

                    // The settings are saved at once, together with QuickLoginEnabled, before the
                    // outcome is checked below.
                    Settings.current.Save();
                }
            }

            // Any status other than Success or Expierd, including a failed quick login, cancels
            // the work, clears and saves the auth data and shows a generic error. An exception
            // thrown by the API skips this block and arrives as e.Error.
            if (loginResult == null || (loginResult.Status != AuthenticationStatus.Success && loginResult.Status != AuthenticationStatus.Expierd))
            {
                e.Cancel = true;

                settings.ClearAuthData();
                Settings.current.Save();

                SetError(Resources.Login_SomethingWrong_Title, Resources.Login_SomethingWrong_Text);
            }
            else
            {
                // On success the main page context is built here on the worker thread. Navigation
                // to it happens later, in bw_RunWorkerCompleted.
                ctx.CreateMainPageVmAndItsContext(loginResult.User, webApiClient);
            }
        }

        private static bool IsQuickLoginPossible(string sessionToken)
        {
            // A token, the stored user name and both VPN keys are all needed. If any of them is
            // null, the credential login path runs instead.
            return sessionToken != null && settings.userName != null && settings.VpnAccessKey != null && settings.VpnSecretKey != null;
        }

        /// <summary>
        /// On a 403 with error code 1, this registers the installation and tries the login once
        /// more. Any other web error, or a failure of that retry, is passed up to bw_DoWork and so
        /// reaches e.Error.
        /// </summary>
        private static LorrevexLoginResult Login(LorrevexWebApiClient webApiClient, LorrevexWebApiAuth auth, string webInstallationId)
        {
            var ctx = WpfApplication.Current.Context;
            try
            {
                return webApiClient.Login(auth, webInstallationId);
            }
            catch (CaughtWebException ex)
            {
                if (ex.HttpStatus == HttpStatusCode.Forbidden && ex?.ExceptionDetails?.ErrorCode == 1)
                {
                    webApiClient.CreateInstallation(webInstallationId, ctx.GeoIpInfo, ctx.CurrentAppVersion.ToString(),
                        SkinManager.Default.AppDispNameShort);

                    return webApiClient.Login(auth, webInstallationId);
                }

                throw;
            }
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    Logger.Warn(e.Error, "Login failed");

                    // When the app was started for an unsecured Wi-Fi connection, a failed
                    // automatic login quits the app instead of showing an error.
                    if (CmdArgs.StartedDueToUnsecuredWifiConnection && !userTriggeredLogin)
                    {
                        AppCommands.Quit();
                        return;
                    }

                    CaughtWebException webEx = e.Error as CaughtWebException;
                    // When no internet is suspected, only the login button is turned back on;
                    // IsUiInteractive stays false.
                    if (webEx.NoInternetSuspected())
                    {
                        SetError(Resources.Login_NoInternet_Title, Resources.Login_NoInternet_Text);
                        IsLoginButtonInteractive = true;
                    }
                    else
                    {
                        // Missing ExceptionDetails count as code 0. Codes 0, 1 and 4 all show the
                        // check-credentials message and clear the password.
                        switch(webEx?.ExceptionDetails?.ErrorCode ?? 0)
                        {
                            case -1:
                                SetError(Resources.Login_SomethingWrong_Title, webEx.Message ?? Resources.Login_SomethingWrong_Text);
                                break;

                            case 0:
                                SetError(Resources.Login_CheckCredentials_Title, Resources.Login_CheckCredentials_Text, true);
                                break;

                            case 1:
                                SetError(Resources.Login_CheckCredentials_Title, Resources.Login_CheckCredentials_Text, true);
                                break;

                            case 2:
                                SetError(Resources.Login_Error_Title, Resources.Login_Error_InvalidUsername, true);
                                break;

                            case 3:
                                SetError(Resources.Login_TooManyOpenSessions_Title, string.Format(Resources.Login_TooManyOpenSessions_TextFormat, SkinManager.Default.AppDispNameShort));
                                break;

                            case 4:
                                SetError(Resources.Login_CheckCredentials_Title, Resources.Login_CheckCredentials_Text, true);
                                break;

                            default:
                                // Codes not listed above show the check-credentials message only
                                // when the exception text equals FAILED_LOGIN_EXCEPTION_MSG
                                // exactly (an ordinal match). Otherwise the cannot-connect message
                                // with the short app name is shown.
                                if (e.Error.Message.Equals(FAILED_LOGIN_EXCEPTION_MSG))
                                    SetError(Resources.Login_CheckCredentials_Title, Resources.Login_CheckCredentials_Text, true);
                                else
                                    SetError(
                                        string.Format(
                                            Resources.Login_CantConnect_TitleFormat,
                                            SkinManager.Default.AppDispNameShort),
                                    Resources.Login_CantConnect_Text);

                                break;
                        }

                        // A failed login that the user started in an unsecured-Wi-Fi start brings
                        // the window up so the error can be seen.
                        if (CmdArgs.StartedDueToUnsecuredWifiConnection && userTriggeredLogin)
                            AppCommands.ShowWindow();

                        IsUiInteractive = true;
                    }   
                }
                else
                {
                    // A cancelled result means bw_DoWork refused the login and has already set the
                    // error.
                    if (e.Cancelled)
                    {
                        IsUiInteractive = true;
                        return;
                    }

                    WpfApplication.Current.NavigationService.Navigate<MainPage>();
                }
            }
            catch (ObjectDisposedException ex)
            {
                // ReSharper disable once LocalizableElement
                Logger.ErrorException("Unexpected exception after login success (likely due to simultaneous login attempts)", ex);
            }
        }

        private void ForgotPasswordCommandImpl()
        {
            if (openingForgotUrl) return;

            openingForgotUrl = true;

            // The wait for remote settings happens on a pool thread so the command returns at
            // once. The flag is reset after the browser call.
            ThreadPool.QueueUserWorkItem(obj =>{
                WpfApplication.Current.Context.WaitForRemoteSettings();
                Misc.Browser.OpenUrl(GetForgotPasswordUrl());
                openingForgotUrl = false;
            });
        }

        private void SignupCommandImpl()
        {
            // This blocks the calling thread for up to one minute while waiting for the app
            // configuration. When free-trial signup is disabled, nothing happens after the wait.
            SpinWait.SpinUntil(() => WebApi.AppConfig != null, TimeSpan.FromMinutes(1));
            if (WebApi.AppConfig == null)
            {
                SetError(Resources.Login_SomethingWrong_Title, Resources.Login_SomethingWrong_Text);
                return;
            }

            if (!WebApi.AppConfig.IsFreeTrialSignupDisabled)
            {
                WpfApplication.Current.NavigationService.Navigate<FreeTrialSignupPage>();
            }
        }

        private void NeedHelpCommandImpl()
        {
            // This waits in the same way before opening the support mail link, and shows a generic
            // error if the configuration never arrives.
            SpinWait.SpinUntil(() => WebApi.AppConfig != null, TimeSpan.FromMinutes(1));
            if (WebApi.AppConfig == null)
            {
                SetError(Resources.Login_SomethingWrong_Title, Resources.Login_SomethingWrong_Text);
                return;
            }

            Process.Start(Utils.MailtoSupport);
        }

        private bool IsEmailAndPasswordValid()
        {
            // The checks run in order and each sets its own message: both fields empty, email
            // empty, bad email format, then missing password. A missing password is accepted when
            // a quick login is possible.
            if (string.IsNullOrWhiteSpace(EmailText) && string.IsNullOrWhiteSpace(Password))
            {
                SetError(Resources.Login_InvalidDetails, Resources.Login_EmptyDetails);
                return false;
            }

            if (string.IsNullOrWhiteSpace(EmailText))
            {
                SetError(Resources.Login_InvalidDetails, Resources.Login_EmptyUser);
                return false;
            }

            EmailValidationRule emailRule = new EmailValidationRule() ;

            var emailValidationResult = emailRule.Validate(EmailText, CultureInfo.CurrentUICulture);
            if( ! emailValidationResult.IsValid )
            {
                SetError(Resources.Login_InvalidEmail_Title, Resources.Login_InvalidEmail_Text);
                return false;
            }

            if (!IsQuickLoginPossible(settings.SessionToken) && string.IsNullOrWhiteSpace(Password))
            {
                SetError(Resources.Login_InvalidDetails, Resources.Login_EmptyPassword);
                return false;
            }

            return true;
        }

        private void SetError(string errTitle, string errMessage, bool invalidateRememberedPassword = false)
        {
            // Example: the title "Error" becomes "Error." followed by a newline, and the message
            // "Try again" becomes "Try again.". Nulls stay null, so SetError(null, null) clears
            // both fields.
            if (errTitle != null && !errTitle.EndsWith(".")) errTitle += ".";
            if (errTitle != null) errTitle += Environment.NewLine;
            if (errMessage != null && !errMessage.EndsWith(".")) errMessage += ".";

            ErrorTitle = errTitle;
            ErrorMessage = errMessage;

            // Credential errors pass true so a rejected password doesn't stay in the box.
            if (invalidateRememberedPassword) Password = null;
        }

        private void ClearErrorImpl()
        {
            SetError(null, null);
        }

        private static string GetForgotPasswordUrl()
        {
            // The configured URL is used when the app config exists. Otherwise the URL is built on
            // the context's accessible domain.
            return WebApi.AppConfig?.ForgotPasswordUrl ?? "https://" + WpfApplication.Current.Context.AccessibleDomain + "/members/pwreset.php";
        }
    }
}
