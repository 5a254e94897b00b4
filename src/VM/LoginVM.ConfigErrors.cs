/*
 * Handles failed login configuration and the GetToken response for the login view model.
 * ConfigurationError resets the login fields, moves focus to whichever login screen is visible
 * and, when asked, shows a message built by ProcessTenantDomainConfigError. The two Process
 * methods read a numeric code from a dynamic error object and map it to user-facing text.
 * OnGetTokenResponseReceived detaches the synchronize-error handler, processes the response, then
 * stores its text and saves persistent login data, logging any failure in those two steps.
 */
#region NameSpaces

using System;
using System.Windows;

using MvvmFoundation.Wpf;
using evranex.com.magic.config;
using evranex.com.utils;
using evranex.com.magic.model;
using FocusVMLib;
using evranex.com.magic.events;

#endregion

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        #region PUBLIC METHOD(S)

        #region PRIVATE METHODS

        /// <summary>
        /// Executed on Configuration Error.
        /// </summary>
        private void ConfigurationError(dynamic objDynamic, bool bDisplayMessage)
        {
            // Re-enables login and clears the credentials so the user can retry from a blank form.
            AllowLogin = true;
            UserName = string.Empty;
            Password = string.Empty;

            // Focus follows screen priority: the Campion login fields first, then the company
            // screen, then the standard user name.
            if (ComponentVisibilityManager.Instance.CampionLogInVisibility)
                RaiseMoveFocus("CampionUserName");
            else if (ComponentVisibilityManager.Instance.CompanyScreenVisibility)
                RaiseMoveFocus("CompanyName");
            else
                RaiseMoveFocus("UserName");

            // When bDisplayMessage is false, the fields are still reset and focus still moves, but
            // no error is shown.
            if (bDisplayMessage)
            {
                LogInErrorVisibililty = true;

                LogInErrorMsg = ProcessTenantDomainConfigError(objDynamic);
            }
        }

        /// <summary>
        /// Process the Tenant Domain Config Errors
        /// </summary>
        /// <param name="objDynamic"></param>
        private string ProcessTenantDomainConfigError(dynamic objDynamic)
        {
            String strErrorMsg = "";
            // The object's ToString result only decides whether code is read; a null object or an
            // empty string gives no code to look up.
            String strExceptionCode = objDynamic == null ? "" : objDynamic.ToString();

            // "500" has no case below, so missing input falls to the default relaunch message,
            // e.g. null gives "There was some problem…".
            if (objDynamic == null || string.IsNullOrEmpty(strExceptionCode))
                strExceptionCode = "500";
            else
                strExceptionCode = objDynamic.code.Value.ToString();

            // Example: a code of 3505 yields "COD3505: The Company Name you entered is incorrect.
            // Please try again."
            switch (strExceptionCode)
            {
                case "3502":
                    strErrorMsg = "COD3502: Company Name and Device Type required.";
                    break;
                case "3503":
                    strErrorMsg = "COD3503: The Application ID could not be verified. Please try again.";
                    break;
                case "3505":
                    strErrorMsg = "COD3505: The Company Name you entered is incorrect. Please try again.";
                    break;
                case "3506":
                    strErrorMsg = "COD3506: The Device Type you entered is incorrect. Please try again.";
                    break;
                case "3507":
                    strErrorMsg = "COD3507: The Application ID could not be found. Please try again.";
                    break;
                default:
                    strErrorMsg = "There was some problem retrieving your information. Please relaunch the App again.";
                    break;
            }
            // The text is returned rather than shown; ConfigurationError places it in
            // LogInErrorMsg.
            return strErrorMsg;
        }

        /// <summary>
        /// Process the Tenant Module Config Errors
        /// </summary>
        /// <param name="objDynamic"></param>
        private void ProcessTenantModuleConfigError(dynamic objDynamic)
        {
            string strErrorMsg = "";
            String strExceptionCode = objDynamic == null ? "" : objDynamic.ToString();

            if (objDynamic == null || string.IsNullOrEmpty(strExceptionCode))
                strExceptionCode = "500";
            else
                strExceptionCode = objDynamic.code.Value.ToString();

            // This map covers only 3501 and 3503, and its 3503 text differs from the domain-config
            // map.
            switch (strExceptionCode)
            {
                case "3501":
                    strErrorMsg = "COD3501: App Id required.";
                    break;
                case "3503":
                    strErrorMsg = "COD3503: Invalid app Id";
                    break;
                default:
                    strErrorMsg = "There was some problem retrieving your information. Please relaunch the App again.";
                    break;
            }

            // Unlike the domain variant, this method shows the message itself through
            // CommonUtil.ShowMessage.
            if (!string.IsNullOrEmpty(strErrorMsg))
                CommonUtil.ShowMessage(strErrorMsg);
        }

        /// <summary>
        /// Executed when you got the response of GetToken
        /// </summary>
        private void OnGetTokenResponseReceived(object sender, RestServiceResponseEventArgs e)
        {
            _objServiceManager.OnSynchronizeError -= OnSynchronizeError;

            // This call is outside the try block, so its exceptions are not logged here and reach
            // the caller.
            ProcessGetTokenResponse(e.Response);

            try
            {
                
                // Convert.ToString yields an empty string for a null response.
                CommonUtil._strUserDetails = Convert.ToString(e.Response);

                SavePersistenLogInData();
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM :: OnGetTokenResponseReceived() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }
        #endregion

        #endregion
    }
}
