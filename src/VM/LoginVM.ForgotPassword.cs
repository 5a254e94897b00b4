/*
 * Runs the forgot-password flow for the login view model. Submitting checks the network and the
 * entered name or email locally, then sends the request through the service manager. The response
 * handler later sets the message text and visibility flags the view binds to, keeping success and
 * error mutually exclusive and clearing the unused message. The file also writes an encrypted
 * persistent-login file, and it routes a validated token either to a handler or to persistent
 * token processing, depending on the current module and SSO login flags.
 */
using System;
using System.Windows;
using MvvmFoundation.Wpf;
using evranex.com.magic.config;
using evranex.com.magic.constants;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.enums;
using evranex.com.utils;
using System.IO;
using System.Windows.Controls;
using System.Timers;
using FocusVMLib;
using System.Security.Cryptography;
using System.Text;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        #region CommandsRelated

        /// <summary>
        /// The two local checks run in order, so a missing network is reported even when the field
        /// is blank. The request is sent only when both pass, and its result is handled
        /// asynchronously in OnForgetPasswordResponseReceived rather than here.
        /// </summary>
        private void OnSubmitForgotPassword()
        {
            if (!Network.IsAvailable)
            {
                ForgotPasswordErrorVisibility = true;
                ForgotPasswordSuccessVisibility = false;
                ForgotPasswordSuccessMsg = string.Empty;
                ForgotPasswordErrorMsg = evranex.Properties.Resources.INTERNET_UNAVAILABLE;
                ForgotErrfocus?.Invoke(this, new EventArgs());
            }
            else if (string.IsNullOrEmpty(UserNameEmailId))
            {
                ForgotPasswordErrorVisibility = true;
                ForgotPasswordSuccessVisibility = false;
                ForgotPasswordSuccessMsg = string.Empty;
                ForgotPasswordErrorMsg = evranex.Properties.Resources.USER_NAME_EMAIL_ID_BLANK_ERROR;
                ForgotErrfocus?.Invoke(this, new EventArgs());
            }
            else
            {
                // Clears any earlier success or error before sending, so a stale message isn't
                // shown while the response is pending.
                ForgotPasswordSuccessMsg = string.Empty;
                ForgotPasswordSuccessVisibility = false;
                ForgotPasswordErrorMsg = string.Empty;
                ForgotPasswordErrorVisibility = false;
                _objServiceManager.SendForgetPasswordRequest(UserNameEmailId, Config.Tenant);
            }

        }

        private void OnForgetPasswordResponseReceived(object sender, RestServiceResponseEventArgs e)
        {
            dynamic jsonResponse = e.Response;
            int statusCode = 0;
            // If the code can't be parsed, TryParse leaves statusCode at 0. For example, "abc"
            // gives 0, which falls to the default branch.
            int.TryParse(jsonResponse.userAccSrvRes.code.ToString(), out statusCode);
            switch (statusCode)
            {
                case 200:

                    // A null userSessionData selects the email-id success text, and any non-null
                    // value selects the user-name text. Both paths move focus back to the
                    // UserNameEmailId field.
                    if (jsonResponse.userAccSrvRes.userSessionData == null)
                    {
                        ForgotPasswordSuccessMsg = evranex.Properties.Resources.FORGET_PASSWORD_SUCCESS_EMAIL_ID_TEXT;
                        ForgotPasswordErrorMsg = string.Empty;
                        RaiseMoveFocus("UserNameEmailId");
                        ForgotPasswordErrorVisibility = false;
                        ForgotPasswordSuccessVisibility = true;
                    }
                    else
                    {
                        ForgotPasswordSuccessMsg = evranex.Properties.Resources.FORGET_PASSWORD_SUCCESS_USER_NAME_TEXT;
                        ForgotPasswordErrorMsg = string.Empty;
                        RaiseMoveFocus("UserNameEmailId");
                        ForgotPasswordErrorVisibility = false;
                        ForgotPasswordSuccessVisibility = true;
                    }
                    break;

                // Both codes produce the same incorrect name or email error.
                case 705:
                case 2020:
                    ForgotPasswordSuccessMsg = string.Empty;
                    ForgotPasswordErrorMsg = evranex.Properties.Resources.INCORRECT_USER_NAME_EMAIL_ID_ERROR;
                    ForgotPasswordErrorVisibility = true;
                    ForgotPasswordSuccessVisibility = false;
                    ForgotErrfocus?.Invoke(this, new EventArgs());


                    break;

                // Any other code, including 0 from an unparsable value, shows the no-response
                // message prefixed with "COD500: ".
                default:
                    ForgotPasswordSuccessMsg = string.Empty;
                    ForgotPasswordErrorMsg = Errors.GetMessage((int)Errors.ErrorCodes.NO_RESPONSE, "COD500: ", UserType.Student);
                    ForgotPasswordErrorVisibility = true;
                    ForgotPasswordSuccessVisibility = false;
                    ForgotErrfocus?.Invoke(this, new EventArgs());

                    break;
            }
        }
        /// <summary>
        /// Encrypts the builder's text and writes it as UTF-8 bytes to the persistent-login path.
        /// Any exception is only logged and swallowed, so callers get no failure signal and may be
        /// left with no file after the delete.
        /// </summary>
        public static void CreateUpdatedPersistentLogInFile(StringBuilder objStringBuilder)
        {
            try
            {

                // Creates the folder first so File.Create doesn't fail on a missing directory.
                if (!Directory.Exists(Config.UserResourcePath))
                {
                    Directory.CreateDirectory(Config.UserResourcePath);
                }
                if (File.Exists(Config.PersistentLogIn))
                {
                    File.Delete(Config.PersistentLogIn);
                }
                string encryptedData = CommonUtil.EncryptString(objStringBuilder.ToString(), "PERSISTENT_LOGIN_KEY_PLACEHOLDER", "IV_PLACEHOLDER16");
                using (FileStream fs = File.Create(Config.PersistentLogIn))
                {
                    Byte[] data = new UTF8Encoding(true).GetBytes(encryptedData);
                    fs.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM ==> CreateUpdatedPersistentLogInFile() ::: " + ex.Message, string.Empty, Config.WriteLog);
            }
        }
        #endregion
        #region REST API related Methods
        /// <summary>
        /// Event adapter that ignores its arguments and forwards to SavePersistenLogInData.
        /// </summary>
        void Instance_SavePersistentLogInData(object sender, EventArgs e)
        {
            SavePersistenLogInData();
        }      
        /// <summary>
        /// In the "sapphire" module, OnTokenValidated is raised through e. When an SSO login flag
        /// is set or the module is "sync", _module is cleared and the persistent token response is
        /// processed directly. Otherwise e stays null and nothing happens.
        /// </summary>
        private void OnValidToken()
        {
            EventHandler e = null;
            if (_module.Equals("sapphire"))
            {
                e = OnTokenValidated;
            }
            else if(ProcessingCleverLogIn || ProcessingSalesForceSSOLogIn || ProcessingGoogleLogIn || ProcessingClassLinkLogIn || _module.Equals("sync"))
            {
                // Cleared before processing, so a later call doesn't take the "sync" path again.
                _module = string.Empty;                
                ProcessPersistentGetTokenResponse();
            }
            e?.Invoke(this, new EventArgs());
        }
        #endregion



    }
}
