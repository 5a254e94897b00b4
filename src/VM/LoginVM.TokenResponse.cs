/*
 * Turns a token-service response into login-screen state. A numeric code read from the response
 * picks the outcome: success goes to OnGetTokenSuccess, and each known error code sets a
 * "COD<code>: " prefix. Each error then either shows a message box and calls Logout(false) while
 * SyncVM.Instance.SyncFlag is set, or shows an inline error on the form. Persistent login feeds
 * the cached user-details JSON in CommonUtil._strUserDetails through the same handler. Two
 * DispatcherTimer handlers poll, one until tenant configuration arrives and one until the shelf
 * view has loaded. After processing, every SSO "processing" flag is cleared so another login can
 * start.
 */
using System;
using System.Linq;
using System.Windows;
using FocusVMLib;
using evranex.com.magic.model;
using evranex.com.magic.constants;
using evranex.com.magic.config;
using Newtonsoft.Json;
using System.Windows.Controls;
using System.Data.Linq;
using MvvmFoundation.Wpf;
using evranex.com.magic.enums;
using evranex.com.utils;
using System.Windows.Threading;
using evranex.com.magic.events;
using evranex.Properties;
using System.Windows.Interop;

namespace evranex.com.magic.vm {
    public partial class LoginVM : ObservableObject, IFocusMover {

        /// <summary>
        /// Processing response of the service
        /// </summary>
        /// <param name="dynObj"></param>
        private void ProcessGetTokenResponse(dynamic dynObj)
        {
            try
            {
                // Removing the handler before adding it means repeated responses leave one
                // subscription instead of stacking duplicate handlers.
                _objServiceManager.SavePersistentLogInData -= new EventHandler(Instance_SavePersistentLogInData);
                _objServiceManager.SavePersistentLogInData += new EventHandler(Instance_SavePersistentLogInData);
                _strErrorCode = string.Empty;
                int intErrorCode;
                // If the code text is not an integer, TryParse leaves intErrorCode at 0, and the
                // switch handles it as a code of 0.
                int.TryParse(dynObj.code.ToString(), out intErrorCode);

                // Error cases build the prefix from the parsed value, so 3004 gives "COD3004: ",
                // which is then put in front of the shown message.
                switch (intErrorCode)
                {
                    case (int)WebServiceResponseCodes.Success:
                        OnGetTokenSuccess(dynObj);
                        break;
                    case (int)WebServiceResponseCodes.InvalidData://3001
                        _strErrorCode = "COD" + intErrorCode.ToString() + ": ";
                        // While SyncFlag is set, the user gets a message box and is logged out;
                        // otherwise the form shows the error inline.
                        if (SyncVM.Instance.SyncFlag)
                        {
                            CommonUtil.ShowMessage("The username is incorrect. Please try again.");
                            Logout(false);
                        }
                        else {
                            OnInvalidUserName();
                        }

                        break;
                    // Unlike the other cases, OnInvalidUserName runs in both modes, after Logout
                    // when syncing.
                    case (int)WebServiceResponseCodes.InvalidPartnerInfo://3003
                        _strErrorCode = "COD" + intErrorCode.ToString() + ": ";
                        if (SyncVM.Instance.SyncFlag)
                        {
                            Logout(false);
                        }
                        OnInvalidUserName();
                        break;
                    case (int)WebServiceResponseCodes.WrongPassword://3004
                        _strErrorCode = "COD" + intErrorCode.ToString() + ": ";
                        if (SyncVM.Instance.SyncFlag)
                        {
                            CommonUtil.ShowMessage("The password is incorrect. Please try again.");
                            Logout(false);
                        }
                        else
                        {
                            OnInvalidPassword();
                        }
                        break;
                    case (int)WebServiceResponseCodes.InvalidAccount://3002
                        _strErrorCode = "COD" + intErrorCode.ToString() + ": ";
                        // Outside sync, the placeholder {{supportmail}} in the resource text is
                        // replaced with Config.SupportEmail. While syncing, this code counts as a
                        // valid token only if the session had expired. Otherwise it only sets the
                        // error prefix.
                        if (!SyncVM.Instance.SyncFlag)
                        {
                            AllowLogin = true;
                            Password = string.Empty;
                            RaiseMoveFocus("UserName");
                            LogInErrorVisibililty = true;
                            LogInErrorMsg = _strErrorCode + Resources.LOGIN_ERROR_3002.Replace("{{supportmail}}", Config.SupportEmail);
                        }
                        else if (_bSessionExpired)
                        {
                            _bSessionExpired = false;
                            OnValidToken();
                        }
                        break;
                    case (int)WebServiceResponseCodes.COPPA_Compliant://3005
                        _strErrorCode = "COD" + intErrorCode.ToString() + ": ";
                        // The message is set before branching, so the message box and the inline
                        // label show the same text. Both credential fields are cleared in either
                        // mode.
                        LogInErrorMsg = _strErrorCode + Resources.COPPA_ERROR;
                        AllowLogin = true;
                        if (SyncVM.Instance.SyncFlag)
                        {
                            CommonUtil.ShowMessage(LogInErrorMsg);
                            LogInErrorVisibililty = false;
                            Logout(false);
                        }
                        else
                        {
                            LogInErrorVisibililty = true;
                        }
                        Password = string.Empty;
                        UserName = string.Empty;
                        RaiseMoveFocus("UserName");
                        break;
                    case (int)WebServiceResponseCodes.CampionErrortWrongUserAccount://11001
                        _strErrorCode = "COD" + intErrorCode.ToString() + ": ";
                        // This case sets the flag above in both modes. The text goes into
                        // ForgotPasswordErrorMsg rather than LogInErrorMsg, and focus moves to the
                        // CampionUserName field.
                        UserErrorCampionVisibililty = true;
                        ForgotPasswordErrorMsg = "The account does not exist. Please contact your administrator.";
                        AllowLogin = true;
                        if (SyncVM.Instance.SyncFlag)
                        {
                            CommonUtil.ShowMessage(ForgotPasswordErrorMsg);
                            LogInErrorVisibililty = false;
                            Logout(false);
                        }
                        else
                        {
                            UserErrorCampionVisibililty = true;
                        }
                        CampionUserName = string.Empty;
                        Password = string.Empty;
                        UserName = string.Empty;
                        RaiseMoveFocus("CampionUserName");
                        break;
                    case (int)WebServiceResponseCodes.RefreshSession://10000
                        _strErrorCode = "COD" + intErrorCode.ToString() + ": ";
                        // Same flow as the COPPA case, with the session-expired resource text.
                        LogInErrorMsg = _strErrorCode + Resources.SESSION_EXPIRED_MSG;
                        AllowLogin = true;
                        if (SyncVM.Instance.SyncFlag)
                        {
                            CommonUtil.ShowMessage(LogInErrorMsg);
                            LogInErrorVisibililty = false;
                            Logout(false);
                        }
                        else
                        {
                            LogInErrorVisibililty = true;
                        }
                        Password = string.Empty;
                        UserName = string.Empty;
                        RaiseMoveFocus("UserName");
                        break;
                    default:
                        // An unrecognised code is turned into an exception carrying the server's
                        // diagMessage, so the catch block below handles it. That block builds its
                        // own message and does not read _strErrorCode.
                        _strErrorCode = "COD500: ";
                        throw new Exception(dynObj.diagMessage.ToString());
                }
            }
            catch (Exception ex) {
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM ==> ProcessGetTokenResponse() Unable to get response from server/persistent log-in::: " + ex.Message, string.Empty, Config.WriteLog);
                if (!SyncVM.Instance.SyncFlag)
                {
                    Password = string.Empty;
                    RaiseMoveFocus("UserName");
                    AllowLogin = true;
                    LogInErrorVisibililty = true;
                    // A response whose text is empty gets COD104; any other failure gets COD500.
                    // Both use the student NO_RESPONSE message.
                    if (string.IsNullOrEmpty(dynObj.ToString()))
                    {
                        LogInErrorMsg = Errors.GetMessage((int)Errors.ErrorCodes.NO_RESPONSE, "COD104: ", UserType.Student);
                    }
                    else
                    {
                        LogInErrorMsg = Errors.GetMessage((int)Errors.ErrorCodes.NO_RESPONSE, "COD500: ", UserType.Student);
                    }
                }
                else {
                    // During sync, a failed refresh falls back to the cached user details, so the
                    // logged-in state stays filled.
                    _bSessionExpired = false;
                    OnGetTokenSuccess(JsonConvert.DeserializeObject(CommonUtil._strUserDetails));//after sync login failed then need to set user details
                }
            }
            // Runs after the switch or the catch finishes, so the session flag and every SSO
            // in-progress flag are reset whatever the outcome. The stored Clever response is also
            // cleared.
            _bSessionExpired = false;
            ClearGeckoHistory();
            ProcessingCleverLogIn = false;
            ProcessingClassLinkLogIn = false;
            ProcessingSalesForceSSOLogIn = false;
            ProcessingGoogleLogIn = false;
            processingGarletixSSO = false;
            ProcessingTallySSOLogIn = false;
            CommonUtil._strTCMCleverResponseData = string.Empty;
        }       

        /// <summary>
        /// Raising events for focus change
        /// </summary>
        /// <param name="focusedProperty"></param>
        public void RaiseMoveFocus(string focusedProperty)
        {
            // Copying the event to a local means a listener removed between the null check and the
            // call cannot cause a null invocation.
            EventHandler<MoveFocusEventArgs> moveFocus = this.MoveFocus;
            if (moveFocus != null) {
                MoveFocusEventArgs foucsMoveEvent = new MoveFocusEventArgs(focusedProperty);
                moveFocus(this, foucsMoveEvent);
            }
        }

        /// <summary>
        /// Persistent log in
        /// </summary>
        public void PersistentLogIn() {
            // Runs the cached-login path at once, unlike PersistentLogInTimer_Tick, which waits
            // for the shelf view.
            ProcessPersistentGetTokenResponse();
        }

        /// <summary>
        /// Timer that waits for the tenant configuration, then stops itself and unlocks the screen
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UnlockScreenTimer_Tick(object sender, EventArgs e)
        {
            // Keeps the screen locked while the tenant config is empty or exactly the text
            // {"code": 0}. The compare is exact, so a version with different spacing counts as
            // loaded.
            if (string.IsNullOrEmpty(CommonUtil._strTenantConfigInfo) || CommonUtil._strTenantConfigInfo.Equals("{\"code\": 0}"))
            {
                return;
            }
            DispatcherTimer timer = (DispatcherTimer)sender;
            timer.Stop();
            // Detaching the handler as well as stopping the timer keeps a later restart from
            // running this unlock again.
            timer.Tick -= UnlockScreenTimer_Tick;
            MainViewModel.Instance.LockScreen = Visibility.Collapsed;

        }
        // Timer to check whether shelf view loaded or not, if shefly view is loaded auto login will be performed
        private void PersistentLogInTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = (DispatcherTimer)sender;
            // The timer is stopped during the check and restarted when not ready, so checks never
            // overlap. A set SyncFlag also keeps it polling.
            timer.Stop();
            if (ShelfViewLoaded && !SyncVM.Instance.SyncFlag)
            {
                // The handler is detached only once login actually proceeds.
                timer.Tick -= PersistentLogInTimer_Tick;
                ProcessPersistentGetTokenResponse();
            }
            else {
                timer.Start();
            }
        }

        /// <summary>
        /// Processing persistent log in
        /// </summary>
        private void ProcessPersistentGetTokenResponse()
        {
            try {
                if (!string.IsNullOrEmpty(CommonUtil._strUserDetails))
                {
                    dynamic dynObj = JsonConvert.DeserializeObject(CommonUtil._strUserDetails);
                    // A cached response with code 0 logs the user out instead of restoring the
                    // session.
                    if (dynObj.code == 0 || dynObj == null)
                    {
                        Logout(false);
                    }
                    else
                    {
                        // The sync-error handler is attached before the cached response is
                        // processed, so errors raised during that processing reach it.
                        _objServiceManager.OnSynchronizeError += new EventHandler<SynchronizeErrorEventArgs>(OnSynchronizeError);
                        ProcessGetTokenResponse(dynObj);
                        // Product event wiring happens only after the cached response has been
                        // processed.
                        ProductsViewModel.Instance.SetEventsOnLogin();
                    }
                }
            }
            catch (Exception ex) {
                // Deserialization or processing failures are shown to the user as a message box
                // instead of being rethrown.
                CommonUtil.ShowMessage(ex.Message);
            }
        }

    }
}
