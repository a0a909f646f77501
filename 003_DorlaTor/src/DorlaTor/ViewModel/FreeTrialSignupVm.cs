/*
 * Drives the free-trial sign-up form: it validates the entered email and password on the UI
 * thread, then runs the sign-up request on a BackgroundWorker. The worker waits for remote
 * settings, calls the web API, and on success stores the protected credentials and builds the main
 * page context; otherwise it returns an ErrorMsg as its result. The completion handler turns a
 * thrown exception or that result into ErrorTitle/ErrorMessage text, or navigates to the main page
 * when neither is present. IsUiInteractive gates input while a request runs and also drives
 * IsSignupButtonInteractive.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NLog;
using DorlaTor.Core.WebApiForLorrevex;
using DorlaTor.Core.Misc;
using DorlaTor.Core.ParseApi;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Helpers;
using DorlaTor.Misc;
using DorlaTor.ViewModel;
using DorlaTor.Views;

namespace DorlaTor.ViewModel
{
    public class FreeTrialSignupVm : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private bool _isUiInteractive;
        private bool _isSignupButtonInteractive;
        private string _errorTitle;
        private string _errorMessage;
        private string _emailText;
        private string _password;
        /// <summary>
        /// A single worker is reused for every attempt; CreateAccountImpl checks IsBusy, so a
        /// second click while a request runs is ignored.
        /// </summary>
        private BackgroundWorker bw = new BackgroundWorker();

        /// <summary>
        /// Carries a title and message from bw_DoWork to bw_RunWorkerCompleted through e.Result; a
        /// non-null ErrorMsg there means sign-up failed without an exception.
        /// </summary>
        private class ErrorMsg
        {
            public ErrorMsg(string title, string message)
            {
                Title = title;
                Message = message;
            }

            public string Title { get; private set; }
            public string Message { get; }
        }

        #region UI rendering/behaviour publics

        public bool IsUiInteractive
        {
            get { return _isUiInteractive; }
            set
            {
                if (_isUiInteractive == value)
                    return;
                _isUiInteractive = value;
                // Runs before the notification, so the button flag is already updated when
                // listeners see IsUiInteractive change; it runs only on an actual change.
                OnIsUiInteractiveChanged();
                RaisePropertyChanged();
            }
        }

        public bool IsSignupButtonInteractive
        {
            get { return _isSignupButtonInteractive; }
            set
            {
                if (_isSignupButtonInteractive == value)
                    return;
                _isSignupButtonInteractive = value;
                RaisePropertyChanged();
            }
        }

        public string ErrorTitle
        {
            get { return _errorTitle; }
            set
            {
                if (string.Equals(_errorTitle, value, StringComparison.Ordinal))
                    return;
                _errorTitle = value;
                RaisePropertyChanged();
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                if (string.Equals(_errorMessage, value, StringComparison.Ordinal))
                    return;
                _errorMessage = value;
                RaisePropertyChanged();
            }
        }

        public string EmailText
        {
            get { return _emailText; }
            set
            {
                if (string.Equals(_emailText, value, StringComparison.Ordinal))
                    return;
                _emailText = value;
                RaisePropertyChanged();
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (string.Equals(_password, value, StringComparison.Ordinal))
                    return;
                _password = value;
                RaisePropertyChanged();
            }
        }

        #endregion //UI rendering/behaviour publics

        /// <summary>
        /// Commands
        /// </summary>
        public RelayCommand CreateAccount { get; private set; }

        public ICommand OpenTermsOfUseUrl { get; private set; }
        public ICommand OpenErrorUrl { get; set; }
        public ICommand ClearErrorCommand { get; private set; }

        /// <summary>
        /// Starts interactive, so the sign-up button is enabled too; handlers are wired once here
        /// and the worker is reused for later attempts.
        /// </summary>
        public FreeTrialSignupVm()
        {
            IsUiInteractive = true;

            CreateAccount = new RelayCommand(CreateAccountImpl);
            OpenErrorUrl = new RelayCommand<string>(OpenErrorImpl);
            OpenTermsOfUseUrl = new RelayCommand(OpenTermsOfUseImpl);
            ClearErrorCommand = new RelayCommand(ClearErrorImpl);

            bw.WorkerSupportsCancellation = true;
            bw.DoWork += bw_DoWork;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;
        }

        private void OpenErrorImpl(string cmdParam)
        {
            // Links starting with mailto: are handed to Process.Start so the default mail handler
            // opens them; everything else goes to Browser.OpenUrl.
            if (cmdParam.StartsWith("mailto:"))
            {
                System.Diagnostics.Process.Start(cmdParam);
            }
            else
            {
                Browser.OpenUrl(cmdParam);
            }
        }

        private void CreateAccountImpl()
         {
            if (bw.IsBusy) 
                return;

            // Clears any earlier error before a new attempt; disabling the UI also disables the
            // button through OnIsUiInteractiveChanged, and a failed validation turns both back on
            // by setting IsUiInteractive to true.
            ClearErrorImpl();

            IsSignupButtonInteractive = false;
            IsUiInteractive = false;

            if (!IsEmailAndPasswordValid())
            {
                IsUiInteractive = true;
                return;
            }

            bw.RunWorkerAsync();
        }

        private void OpenTermsOfUseImpl()
        {
            Browser.OpenUrl(WebApi.AppConfig.TermsOfUseUrl);
        }


        #region Sign Up info gathering & background connect/result processing

        /// <summary>
        /// Runs on the worker thread; any exception thrown here is caught by BackgroundWorker and
        /// surfaces as e.Error in bw_RunWorkerCompleted, and leaving e.Result null on success is
        /// what makes that handler navigate.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var auth = new LorrevexWebApiAuth(null, EmailText, Password);

            var ctx = WpfApplication.Current.Context;

            // because the free trial window can appear on a fresh run only(prior to showing main window), 
            //we wait for remote settings anyway(even when we called .FetchRemoteSettings() earlier)
            ctx.WaitForRemoteSettings();
            // If the settings are still not valid after the wait, a fetch is started again before
            // the API client is created.
            if (!ctx.RemoteSettingsValid)
            {
                ctx.FetchRemoteSettings();
            }

            var apiClient = WebApi.NewLorrevexWebApiClient();

            // The installation id is resolved with the same client that then performs the sign-up,
            // and is sent along with the hardware id.
            var installationId = ctx.GetOrCreateInstallationId(apiClient);

            var ares = apiClient.SignUp(auth, installationId, Hardware.Current.LegacyId);

            if (ares.Status == AuthenticationStatus.Success)
            {
                // after a successful signup either login or signup,
                // we store a full set of user profile info & session's auth params,
                // marking it a full user profile

                var profile = Settings.current.GetLoginProfile();
                // The VPN credentials and the session token are stored only in protected form; the
                // user name is kept as plain text.
                profile.ProtectedVpnAccessKey =
                    StringProtection.Protect(ares.User.VpnUsername);
                profile.ProtectedVpnSecretKey =
                    StringProtection.Protect(ares.User.VpnPassword);
                profile.userName = ares.User.Username;

                profile.ProtectedSessionToken = StringProtection.Protect(auth.SessionToken);

                profile.QuickLoginEnabled = true;

                // Settings are saved before the main page context is built, so the stored profile
                // exists even if that later step throws.
                Settings.current.Save();

                ctx.CreateMainPageVmAndItsContext( ares.User, apiClient);
                return;
            }

            // Any status other than Success ends here with a generic ErrorMsg rather than an
            // exception.
            e.Result = CreateErrorMsg("Free Trial Sign Up Error.", "Please try again.");

        }


        #endregion //Sign Up info gathering & background connect/result processing


        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This also re-enables the sign-up button, since IsUiInteractive changes from false to
            // true.
            IsUiInteractive = true;
            if (e.Error != null)
            {
                // Checks run in order: suspected loss of connectivity, then HTTP 409 Conflict
                // meaning the account already exists, then the server's own exception details, and
                // finally a generic message.
                var webEx = e.Error as CaughtWebException;
                if (webEx.NoInternetSuspected())
                {
                    SetError(Properties.Resources.Signup_NoInternet_Title,
                        Properties.Resources.Signup_NoInternet_Text);

                    IsSignupButtonInteractive = true;
                    return;
                }

                if (webEx?.HttpStatus == HttpStatusCode.Conflict)
                {
                    SetError("Free Trial Account Already Exists.",
                        "Please try logging in.");
                    return;
                }

                if (webEx?.ExceptionDetails != null)
                {
                    SetError(null, webEx.ExceptionDetails.Message);
                    return;
                }

                SetError("Unexpected error", "Unexpected error while signing up for free trial");
                return;
            }
            
            // No exception and no ErrorMsg means the worker reached the success branch.
            var errMsg = e.Result as ErrorMsg;
            if (errMsg != null)
            {
                SetError(errMsg.Title, errMsg.Message);
                return;
            }

            WpfApplication.Current.NavigationService.Navigate<MainPage>();
        }


        #region Gui validations

        private bool IsEmailAndPasswordValid()
        {
            // Checks stop at the first failure: both empty, email empty, email format, then
            // password empty. For example, a malformed email with an empty password reports only
            // the invalid-email error.
            if (string.IsNullOrWhiteSpace(EmailText) && string.IsNullOrWhiteSpace(Password))
            {
                SetError(Properties.Resources.Login_InvalidDetails, Properties.Resources.Login_EmptyDetails);
                return false;
            }   
            if (string.IsNullOrWhiteSpace(EmailText))
            {
                SetError(Properties.Resources.Login_InvalidDetails, Properties.Resources.Login_EmptyUser);
                return false;
            }

            var emailValidator = new EmailValidationRule();
            var emailValidity = emailValidator.Validate(EmailText, CultureInfo.CurrentUICulture);
            if (!emailValidity.IsValid)
            {
                SetError(Properties.Resources.Login_InvalidEmail_Title, Properties.Resources.Login_InvalidEmail_Text);
                return false;
            }

            if (string.IsNullOrWhiteSpace(Password))
            {
                SetError(Properties.Resources.Login_InvalidDetails, Properties.Resources.Login_EmptyPassword);
                return false;
            }

            return true;
        }

        private void SetError(string errTitle, string errMessage)
        {
            // Normalises text for display: a title gets a trailing period and a line break, a
            // message gets a trailing period, and null stays null. For example, "Unexpected error"
            // becomes "Unexpected error." followed by Environment.NewLine.
            if (errTitle != null && !errTitle.EndsWith("."))
                errTitle += ".";
            if (errTitle != null)
                errTitle += Environment.NewLine;
            if (errMessage != null && !errMessage.EndsWith("."))
                errMessage += ".";

            ErrorTitle = errTitle;
            ErrorMessage = errMessage;
        }
        #endregion //Gui validations

        #region Binding sources
        /// <summary>
        /// Passing two nulls sets both error properties to null, emptying the error text.
        /// </summary>
        void ClearErrorImpl()
        {
            SetError(null, null);
        }
        #endregion //Binding sources

        private ErrorMsg CreateErrorMsg(string title, string msg)
        {
            return new ErrorMsg(title, msg);
        }

        /// <summary>
        /// Keeps the sign-up button enabled exactly when the rest of the form is.
        /// </summary>
        private void OnIsUiInteractiveChanged()
        {
            IsSignupButtonInteractive = IsUiInteractive;
        }
    }
}
