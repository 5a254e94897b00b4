/*
 * Runs the login screen's submit flow and the handlers around it. OnSubmit checks the user name
 * and password, shows the matching error flags and moves focus. It then checks the network and
 * requests the tenant domain config when no server URL is set, or the module config otherwise.
 * OnTenantDomainConfigInfoReceived stores and processes the reply; on failure it clears the popup,
 * restores focus, logs and reports a configuration error, then re-enables login unless a sync is
 * running and starts a focus timer. Other handlers react to reader-update, hide-screen and
 * sync-logout events, and the forgot-password properties notify bindings.
 */
#region Usings

using System;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Threading;
using FocusVMLib;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.utils;
using MvvmFoundation.Wpf;
using Newtonsoft.Json;
using evranex.com.magic.config;
using evranex.Properties;


#endregion

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        #region Forgot Password

        /// <summary>
        /// Each setter raises PropertyChanged with the property name as a literal string, so
        /// renaming a property without updating its string stops the bound view from refreshing.
        /// </summary>
        public bool ForgotPasswordErrorVisibility
        {
            get { return _bForgotPasswordErrorVisibility; }
            set
            {
                _bForgotPasswordErrorVisibility = value;
                RaisePropertyChanged("ForgotPasswordErrorVisibility");

            }
        }

        public string ForgotPasswordErrorMsg
        {
            get { return _strForgotPasswordErrorMsg; }
            set
            {
                _strForgotPasswordErrorMsg = value;
                RaisePropertyChanged("ForgotPasswordErrorMsg");

            }
        }

        public bool ForgotPasswordSuccessVisibility
        {
            get { return _bForgotPasswordSuccessVisibility; }
            set
            {
                _bForgotPasswordSuccessVisibility = value;
                RaisePropertyChanged("ForgotPasswordSuccessVisibility");
            }
        }

        public string ForgotPasswordSuccessMsg
        {
            get { return _strForgotPasswordSuccessMsg; }
            set
            {
                _strForgotPasswordSuccessMsg = value;
                RaisePropertyChanged("ForgotPasswordSuccessMsg");

            }
        }

        #endregion

        #region private methods
        private void ExitApplication()
        {
            // The delegate is copied to a local before the null check, so the last subscriber
            // detaching between the check and the call cannot cause a null invocation.
            var logout = ExitApplicationEvent;
            if (logout != null)
            {
                logout(this, new EventArgs());
            }
        }


        /// <summary>
        /// This method is handler function of sync simulteneously
        /// on login event on process complete of this event server
        /// logged out user so setting error messge on login page.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSyncErrorLogOut(object sender, LogOutEventArgs e)
        {
            // Only a non-empty server message replaces the login error text and shows it;
            // Logout(false) runs in both cases.
            if (!String.IsNullOrEmpty(e.Message))
            {
                LogInErrorMsg = e.Message;
                LogInErrorVisibililty = true;
            }
            Logout(false);
        }

        void DisplayThumbnailFetchedMsg()
        {
            // The popup and the Focusmanagaerlogin event fire only once
            // ReaderUpdateProcessCompleted is true; otherwise the call does nothing.
            if (ReaderUpdater.Instance.ReaderUpdateProcessCompleted)
            {
                MainViewModel.Instance.PopupManager.PopupMessage = Properties.Resources.THUMBNAILS_FETCHED_MSG;
                MainViewModel.Instance.PopupManager.DisplayMessagePopup = true;

                EventHandler eh = Focusmanagaerlogin;
                if (eh != null)
                {
                    eh(this, new EventArgs());
                }
            }

        }

        private void _objServiceManager_HideLogInScreenEvent(object sender, EventArgs e)
        {
            // The screen is hidden before the fetched-thumbnails message is considered, so that
            // popup appears over the hidden login screen.
            ScreenVisibility = Visibility.Hidden;
            DisplayThumbnailFetchedMsg();
               
        }

        private void OnReaderUpdateProcessComplete(object sender, EventArgs e)
        {
            // The handler unsubscribes itself first, so it runs once for each subscription to
            // ReadersUpdated.
            ReaderUpdater.Instance.ReadersUpdated-= OnReaderUpdateProcessComplete;
            // Login is re-enabled and focus moved only while the login screen should show; the
            // Garletix flag picks which user-name field gets focus.
            if (ComponentVisibilityManager.Instance.ShowLoginScreen)
            {
                AllowLogin = true;
                if (ComponentVisibilityManager.Instance.GarletixLogInVisibility)
                {
                    RaiseMoveFocus("GarletixUserName");
                }
                else
                {
                    RaiseMoveFocus("UserName");
                }
            }
        }





        private void OnSubmit()
        {
            LogInErrorVisibililty = false;
            LogInErrorMsg = string.Empty;

            // Example: user name "a" and empty password skip the first two branches, so only the
            // password error shows and focus moves to Password; both empty shows both errors and
            // focuses UserName.
            if (string.IsNullOrEmpty(UserName) && string.IsNullOrEmpty(Password))
            {
                UserErrorVisibililty = true;
                PasswordErrorVisibililty = true;
                RaiseMoveFocus("UserName");
            }
            else if (string.IsNullOrEmpty(UserName))
            {
                UserErrorVisibililty = true;
                PasswordErrorVisibililty = false;
                RaiseMoveFocus("UserName");
            }
            else if (string.IsNullOrEmpty(Password))
            {
                UserErrorVisibililty = false;
                PasswordErrorVisibililty = true;
                RaiseMoveFocus("Password");
            }
            else
            {
                UserErrorVisibililty = false;
                PasswordErrorVisibililty = false;

                // Animationfocus is raised before the network check, so it fires even when the
                // method then returns with the offline message.
                EventHandler eh = Animationfocus;
                if (eh != null)
                {
                    eh(this, new EventArgs());
                }
                if (!evranex.com.utils.Network.IsAvailable)
                {
                    LogInErrorVisibililty = true;
                    LogInErrorMsg = Properties.Resources.INTERNET_UNAVAILABLE;
                    return;
                }

                // AllowLogin is cleared before the request; the domain-config handler sets it back
                // to true unless a sync is running.
                AllowLogin = false;
                // An empty ServerURL means the tenant domain config must be fetched first;
                // otherwise the module config is requested directly.
                if (string.IsNullOrEmpty(Config.ServerURL))
                {
                    GetTenantDomainConfigInfo();
                }
                else
                {
                    GetTenantModuleConfigInfo();
                }

            }
        }

        private void GetTenantDomainConfigInfo()
        {
            // This flag is passed to ConfigurationError if processing the domain-config reply
            // throws.
            DisplayDomainConfigError = true;
            _objServiceManager.GetTenantDomainConfigInfo(string.Empty);
        }

        private void GetTenantModuleConfigInfo()
        {

            // Only the popup text is set here; DisplayMessagePopup is not changed by this method.
            if (MainViewModel.Instance.isOldVersioned)
            {
                PopupViewModel.Instance.PopupMessage = "Please wait while app is upgrading";
            }

            _objServiceManager.GetTenantModuleConfigInfo();

        }

        private void OnTenantDomainConfigInfoReceived(object sender, RestServiceResponseEventArgs e)
        {
            // Declared outside the try so the catch can pass it to ConfigurationError; it is still
            // null there if the failure happens before the response is assigned.
            dynamic _objResponse = null;
            try
            {
                // The version-check popup and its focus event are shown only when no sync is in
                // progress.
                if (!SyncVM.Instance.SyncFlag)
                {
                    MainViewModel.Instance.PopupManager.PopupMessage = Properties.Resources.READER_VERSION_CHECKING_MSG;
                    MainViewModel.Instance.PopupManager.DisplayMessagePopup = true;
                    EventHandler eh = Focusmanagaerlogin;
                    if (eh != null)
                    {
                        eh(this, new EventArgs());
                    }
                }

                _objResponse = e.Response;

                // The serialized response is stored in the static field before processing, so it
                // stays set even if ProcessTenantDomainConfigInfo throws.
                evranex.com.utils.CommonUtil._strDeviceConfigInfo = JsonConvert.SerializeObject(_objResponse);
                ProcessTenantDomainConfigInfo(_objResponse);
            }
            catch (Exception ex)
            {


                // On failure the progress popup is cleared and focus returns to whichever
                // user-name field is visible, before logging and reporting the error.
                MainViewModel.Instance.PopupManager.PopupMessage = string.Empty;
                MainViewModel.Instance.PopupManager.DisplayMessagePopup = false;
                if (ComponentVisibilityManager.Instance.GarletixLogInVisibility)
                {
                    RaiseMoveFocus("GarletixUserName");
                }
                else
                {
                    RaiseMoveFocus("UserName");
                }
                HandleException.ExceptionLogging(
                    evranex.com.magic.config.Config.LogFile,
                    "LoginVM :: OnTenantModuleConfigInfoReceived() " + ex.Message,
                    ex.StackTrace,
                    evranex.com.magic.config.Config.WriteLog
                    );
                ConfigurationError(_objResponse, DisplayDomainConfigError);
            }

            // These lines run after both the success and the failure path, so the button text is
            // reset and login re-enabled (when not syncing) either way.
            Instance.LogingInText = Resources.LOGGING_IN_TEXT;
            if (!SyncVM.Instance.SyncFlag)
            {
                Instance.AllowLogin = true;
            }
            // A new DispatcherTimer is created on each reply; its Tick fires on the dispatcher
            // thread every two seconds (TimeSpan(0, 0, 2)) and calls SetFocus, delaying focus
            // until after the popup and login-state changes above.
            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(SetFocus);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 2);

            dispatcherTimer.Start();
        }
        #endregion
    }
}
