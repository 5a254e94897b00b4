#region Using Directives

using FocusVMLib;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.vm.Analytics;
using evranex.com.magic.vm.externalComponents;
using evranex.com.utils;
using evranex.Properties;
using MvvmFoundation.Wpf;
using Newtonsoft.Json;
using RusticiSoftware.TinCanAPILibrary.Model;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

#endregion // Using Directives

namespace evranex.com.magic.vm
{

    /// <summary>
    ///  This is VM for LogIn page
    /// </summary>
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        /// <summary>
        /// This method is used to notify LogIn vm when company details response has been received
        /// </summary>
        /// <param name="sender">Object representing the sender</param>
        /// <param name="e">RestServiceResponseEventArgs response from sender</param>

        private void OnCompanyDetailsReceived(Object sender, RestServiceResponseEventArgs e)
        {
            // The whole response is kept as device config info. It is written to TenantInfo only
            // when the code is 200.
            dynamic objRespose = e.Response;
            CommonUtil._strDeviceConfigInfo = JsonConvert.SerializeObject(objRespose);

            if (objRespose.code.Value == 200)
            {
                Config.Tenant = objRespose.tenatName.Value;
                Config.AppID = objRespose.appId.Value;
                Config.DomainURL = "http://" + objRespose.tenantPrimaryDomain.Value + "/";

                Config.CompanyName = CompanyName;

                ComponentVisibilityManager.Instance.CompanyScreenVisibility = false;

                EventHandler objEventHandler = CompanyRedirection;
                if (objEventHandler != null)
                { 
                    objEventHandler(this, new EventArgs());
                }

                RaiseMoveFocus("UserName");

                // File.Create overwrites any existing TenantInfo. An IO failure here is not
                // caught, and AllowLogin below is then not set.
                using (FileStream objFileStream = System.IO.File.Create(Config.TenantInfo))
                {
                    byte[] info = new UTF8Encoding(true).GetBytes(CommonUtil._strDeviceConfigInfo);
                    objFileStream.Write(info, 0, info.Length);
                }

                // Login is re-enabled only after the tenant file has been written.
                AllowLogin = true;

            } // End of if (objRespose.code == 200)

            // Codes other than 200 and 3505 change nothing on screen.
            if (objRespose.code.Value == 3505)
            {
                UserErrorCompany = true;
                EventHandler objEventHandler2 = InvalidCompanyName;
                if (objEventHandler2 != null)
                {
                    objEventHandler2(this, new EventArgs());
                }
            }
        } // End of  OnCompanyDetailsReceived()

        /// <summary>
        /// This method is used to despatach the custom event to open the DRAROVO clever login page
        /// </summary>
        private void OnDRAROVOCleverLogIn()
        {
            // When offline, login is re-enabled, focus returns to UserName and only the general
            // login error is shown. The same block appears in each SSO entry point.
            if (!Network.IsAvailable)
            {
                AllowLogin = true;
                RaiseMoveFocus("UserName");
                UserErrorVisibililty = false;
                PasswordErrorVisibililty = false;
                LogInErrorVisibililty = true;
                LogInErrorMsg = Resources.INTERNET_UNAVAILABLE;
            }
            else
            {
                // OnValidToken checks this flag to decide whether to process the stored token
                // response, so it must be set before navigation starts.
                ProcessingCleverLogIn = true;

                // The login screen is hidden while the internal browser handles the SSO page.
                ScreenVisibility = Visibility.Hidden;

                InternalBrowserManager.Instance.NavigateToURL(Config.DRAROVOCleverURL);

                // Launching custom browser
                DespatchCleverLogInButtonClickEvent(OnCleverLogInButtonClick);
            }
        } // End of OnDRAROVOCleverLogIn()

        /// <summary>
        /// This method is used to despatch custom event to open web page
        /// </summary>
        /// <param name="strURL">string represnting web page URL</param>
        public void OnCleverWebLogIn(string strURL)
        {
            if (!Network.IsAvailable)
            {
                AllowLogin = true;
                RaiseMoveFocus("UserName");
                UserErrorVisibililty = false;
                PasswordErrorVisibililty = false;
                LogInErrorVisibililty = true;
                LogInErrorMsg = Resources.INTERNET_UNAVAILABLE;
            }
            else
            {
                // This web entry reuses the Clever flag and the Clever button event, so its token
                // follows the Clever path.
                ProcessingCleverLogIn = true;

                ScreenVisibility = Visibility.Hidden;

                InternalBrowserManager.Instance.NavigateToURL(strURL);

                // Launching custom browser
                DespatchCleverLogInButtonClickEvent(OnCleverLogInButtonClick);
            }
        } // End of OnCleverWebLogIn()

        /// <summary>
        /// This method is used to despatach the custom event to open the SalesForce SSO login page
        /// </summary>
        private void OnSalesForceSSOLogin()
        {
            if (!Network.IsAvailable)
            {
                AllowLogin = true;
                RaiseMoveFocus("UserName");
                UserErrorVisibililty = false;
                PasswordErrorVisibililty = false;
                LogInErrorVisibililty = true;
                LogInErrorMsg = Resources.INTERNET_UNAVAILABLE;
            }
            else
            {
                ProcessingSalesForceSSOLogIn = true;

                ScreenVisibility = Visibility.Hidden;

                // Each Replace swaps every occurrence of its placeholder. A placeholder that is
                // missing from the configured URL leaves the URL unchanged. SalesForce also raises
                // OnCleverLogInButtonClick.
                InternalBrowserManager.Instance.NavigateToURL(Config.SalesForceSSOURL.Replace("[REDIRECT_URI]", Config.SalesForceSSORedirectURL)
                    .Replace("[RESPONSE_TYPE]", Config.SalesForceSSOResponseType)
                    .Replace("[CLIENT_ID]", Config.SalesForceSSOClientID));

                // Launching custom browser
                DespatchCleverLogInButtonClickEvent(OnCleverLogInButtonClick);
            }
        } // End of OnSalesForceSSOLogin()

        /// <summary>
        /// This method is used to despatch custom event
        /// </summary>
        /// <param name="objEventHandler">Event handler to be despatched</param>
        private void DespatchCleverLogInButtonClickEvent(EventHandler objEventHandler)
        {
            // Clear Gecko browser history
            this.ClearGeckoHistory();

            // Gecko history is cleared even when no handler is attached.
            if (objEventHandler != null)
            {
                
                objEventHandler(this, new EventArgs());
            }

         
           
        } // End of DespatchCleverLogInButtonClickEvent()

        /// <summary>
        /// This method is used to log the transaction for LogIn/Logout event
        /// </summary>
        /// <param name="objVerb">Statement Verb representing transaction</param>
        /// <param name="strLogInOut">String for event</param>
        private void LogLoginLogoutEvent(StatementVerb objVerb, string strLogInOut)
        {
            // Any failure, including one thrown inside the dispatcher call, is logged and not
            // rethrown, so a logging problem never stops login or logout.
            try
            {
                // Create Statement
                var statementBuilder = new StatementGenerator(LoginVM.Instance.UserName, Config.TeacherProductActivationURL, Config.Tenant);

                string strTransaction = statementBuilder.CreateLogInOutStatement("application", Config.ApplicationName, objVerb, strLogInOut);

                // Invoke blocks the calling thread until the transaction has been stored on the UI
                // thread.
                System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                         (Action)(() =>
                         {

                             // [Store Data]
                             AnalyticsManager.Instance.AddTransactionData(strTransaction, "application");

                         }));
            }
            catch (Exception e)
            {
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM ==> LogLoginLogoutEvent() ::: " + e.Message, string.Empty, Config.WriteLog);
            }
        } // End of LogLoginLogoutEvent()

        /// <summary>
        /// This method is used to nullify persitent data
        /// </summary>
        private void NullifyPersitentData()
        {
            // Only the in-memory copies are cleared here. The file itself is removed by
            // DeletePersistentLogInFile.
            CommonUtil._bPersistentLogIn = false;
            CommonUtil._bSavePersistentLogInInfo = false;
            CommonUtil._strProducts = String.Empty;
            CommonUtil._strUserDetails = String.Empty;
            CommonUtil._strNotificationsResponse = String.Empty;
            CommonUtil._strExternalLinkInfo = String.Empty;
            CommonUtil._strCleverResponseData = String.Empty;
            CommonUtil._strClassLinkResponseData = String.Empty;
            CommonUtil._strGoogleResponseData = String.Empty;
            CommonUtil._strGarletixResponseData = String.Empty;
            CommonUtil._strDRAROVOCleverResponseData = String.Empty;
            CommonUtil._strSalesForceSSOResponseData = String.Empty;
            CommonUtil._strTallySSOResponseData = String.Empty;
        } // End of NullifyPersitentData()


        /// <summary>
        /// This method is used to delete the persitent LogIn file.
        /// </summary>
        private void DeletePersistentLogInFile()
        {
            try
            {
                // Memory is cleared first, so the cached data is gone even if a file deletion
                // below throws.
                NullifyPersitentData();
                if (System.IO.File.Exists(Config.PersistentLogIn))
                {
                    System.IO.File.Delete(Config.PersistentLogIn);
                }

                if (System.IO.File.Exists(Config.ProfileImagePath))
                {
                    System.IO.File.Delete(Config.ProfileImagePath);
                }
                if (System.IO.File.Exists(Config.FilterInfo))
                {
                    System.IO.File.Delete(Config.FilterInfo);
                }

                if (System.IO.Directory.Exists(Config.TeacherProfileImagePath))
                {
                    // Errors deleting this folder are ignored rather than logged. It is the last
                    // step, so nothing is skipped because of them.
                    try
                    {
                        System.IO.Directory.Delete(Config.TeacherProfileImagePath, true);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM ==> DeletePersistentLogInFile() ::: " + e.Message, string.Empty, Config.WriteLog);
            }
        } // End of DeletePersistentLogInFile()

        /// <summary>
        /// This method is used to open URL to register the user in browser
        /// </summary>
        private void OnRegisterUserClick()
        {
            if (!Network.IsAvailable)
            {
                AllowLogin = true;
                RaiseMoveFocus("UserName");
                UserErrorVisibililty = false;
                PasswordErrorVisibililty = false;
                LogInErrorVisibililty = true;
                LogInErrorMsg = Resources.INTERNET_UNAVAILABLE;
            }
            else
            {
                // Opens the page with the shell's default handler. Config.ServerURL needs a
                // trailing "/" for the path to join correctly.
                System.Diagnostics.Process.Start(Config.ServerURL + "register.htm");
            }
        } // End of OnRegisterUserClick()
    } // End of class LoginVM
} // End of Namespace
