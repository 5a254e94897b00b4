/*
 * Runs the login view model's session lifecycle: tearing down state on logout, getting a new token
 * after a session expires, hiding the login screen after success, writing the persistent login
 * XML, and taking in codes from single sign-on providers. Each provider callback puts its code in
 * a LoginVM property and in a static CommonUtil field. It then turns AllowLogin off and asks for
 * tenant config. ExpireSession and SavePersistenLogInData read those same CommonUtil fields later
 * to decide which provider data to send or save. Logout turns AllowLogin back on and clears
 * panels, downloads and files, then either blanks the form or submits again.
 */
using FocusVMLib;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.view;
using evranex.com.magic.vm.externalComponents;
using evranex.com.utils;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        #region Methods

        /// <summary>
        /// This method handles the EventTracking when the user has loggedOut
        /// </summary>
        public void Logout(bool bReLogIn)
        {
            // Check to see if the Alt key is pressed.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                // With Alt held, sync is switched off before the logout event is dispatched, so
                // OnLogout handlers already see SyncFlag false; otherwise it is cleared just after
                // the dispatch.
                SyncVM.Instance.SyncFlag = false;
            }

            // Dispatches LogOut Event
            DispatchEvent(OnLogout);
            // SyncFlag must end up false here because HideLoginScreen only hides the login screen
            // when it is false.
            SyncVM.Instance.SyncFlag = false;

            // Hides Library, Book Info, Notification,Privacy policy and LanConfigInfo  components
            ComponentVisibilityManager.Instance.LibraryVisibility = false;
            ComponentVisibilityManager.Instance.BookInfoVisibility = false;
            ComponentVisibilityManager.Instance.PrivacyPolicyViewVisibility = false;
            LanConfigurationInfoViewModel.Instance.Visibility = false;
            ComponentVisibilityManager.Instance.NotificationVisibility = false;

            FiltersViewModel.Instance.FilterCloseBtnVisibility = false;
            FiltersViewModel.Instance.FilterViewVisibility = false;

            ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false; //Hide Assessment Button
            // The Garletix login panel is made visible here, so unless something called in between
            // turns it off, the focus check near the end takes its first branch.
            ComponentVisibilityManager.Instance.GarletixLogInVisibility = true;
            Instance.CampionUserName = string.Empty;
            CampionErrorvsibility = false;
            // The event is raised only when it has subscribers, because invoking a null delegate
            // throws.
            if (campioncodefour1 != null)
            {
                campioncodefour1(this, new EventArgs());
            }
            // Clear Geckofx history
            ClearGeckoHistory();

            // Clear Old Filter
            ClearFilters();

            // On sync close
            SyncVM.Instance.OnSyncComlete(false);
            // SyncVM.OnSyncComlete(false) runs before this, so sync is closed before the student
            // resource tab is hidden.
            ComponentVisibilityManager.Instance.StudentResourceTabVisibility = false;

            // Clears out all the loaded information
            _strErrorCode = string.Empty;
            // The provider access codes are cleared so a later login cannot reuse a code from this
            // session.
            CleverAccessCode = string.Empty;
            ClassLinkAccessCode = string.Empty;
            CampionAccessCode = string.Empty;
            LogLoginLogoutEvent(Analytics.Verbs.Logout, "logout");
            // Provider callbacks set AllowLogin to false while their login is in progress, and
            // this line is what sets it back to true.
            AllowLogin = true;

            // Downloads are cancelled before the product list is reset.
            ProductsViewModel.Instance.CancelAllDownloads(false);            
            ProductsViewModel.Instance.Reset();

            // Sets Default Visibility
            ComponentViewManager.ShowComponent(Component.None);


            AccountPanelManager.Instance.Dispose();

            // Disposes and Kills browser process
            if (MainViewModel.Instance.BaseUserManager != null)
            {
                // Guarded because the manager can be null; per the comment above, disposing it
                // also ends the browser process.
                MainViewModel.Instance.BaseUserManager.Dispose();
            }

            // Delete filterInfo.json 

            if (File.Exists(Config.FilterInfo))
            {
                // Removes the saved filter state so the next session starts with no filters from
                // this user.
                File.Delete(Config.FilterInfo);
            }
            Instance.checkCampionUser = false;
            ScreenVisibility = Visibility.Visible;
            // Forces Garbage Collection
            GC.Collect();
            // A second collection after the finalizers have run frees objects that could only be
            // reclaimed once their finalizers had finished.
            GC.WaitForPendingFinalizers();
            GC.Collect();        

            // Detaches the handler so service responses that arrive after logout no longer trigger
            // saving persistent login data.
            _objServiceManager.SavePersistentLogInData -= this.Instance_SavePersistentLogInData;

            //Delete Persistent LogIn File before logging out
            DeletePersistentLogInFile();

            // delete the last sync time file
            SyncVM.Instance.DeleteLastSyncTimeFile();
            PopupViewModel.Instance.DisplayMessagePopup = false;
            // Focus goes to the first field of whichever login screen is visible, in this order:
            // Garletix, company, then the standard username box.
            if (ComponentVisibilityManager.Instance.GarletixLogInVisibility)
            {
                RaiseMoveFocus("GarletixUserName");
            }
            else if (ComponentVisibilityManager.Instance.CompanyScreenVisibility)
            {
                RaiseMoveFocus("CompanyName");
            }
            else
            {
                RaiseMoveFocus("UserName");
            }

            // A plain logout wipes the credentials. A relogin keeps UserName and Password so that
            // OnSubmit can send them again.
            if (bReLogIn == false)
            {
                UserName = String.Empty;
                Password = String.Empty;
                UserTypeInJSON = string.Empty;
                ScreenType = string.Empty;
                CampionUserName = string.Empty;
                ReLogInVisibility = false;
            }
            else
            {
                ReLogInVisibility = true;
                // Submits again right away with the credentials that were kept, while the relogin
                // indicator is showing.
                OnSubmit();
            }

            // Runs last, after OnSubmit, so CampionUserName is empty when Logout returns,
            // whichever branch was taken.
            Instance.CampionUserName = string.Empty;
        }

        /// <summary>
        /// This function gets the token and validates it with the tenant name
        /// </summary>
        public void ValidateToken(string strModule)
        {
            // The module is stored even when the network is down, in which case no validation
            // request is sent.
            _module = strModule;

            if (Network.IsAvailable)
            {
                // Gets Access Token
                ServiceManager.Instance.ValidateToken(Token);
            }
        }

        /// <summary>
        /// Expires Session due to 401/403 response code
        /// </summary>
        public void ExpireSession()
        {
            // Get Token Again

            if (Network.IsAvailable && !_bSessionExpired)
            {
                // Set before any request is sent, so further 401/403 responses do not start more
                // token requests while this one is pending; nothing in this method resets it.
                _bSessionExpired = true;
                // Providers are checked in a fixed order (Clever, ClassLink, Google, SalesForce,
                // Garletix, Tally) and the first non-empty response data wins.
                if (!string.IsNullOrEmpty(CommonUtil._strCleverResponseData))
                {
                    Instance.ProcessingCleverLogIn = true;
                    // Clever, ClassLink and Google data go in the third GetToken argument.
                    _objServiceManager.GetToken(this.UserName, this.Password, CommonUtil._strCleverResponseData, "", "", "", "", "", "");
                }
                else if (!string.IsNullOrEmpty(CommonUtil._strClassLinkResponseData))
                {
                    Instance.ProcessingClassLinkLogIn = true;
                    _objServiceManager.GetToken(this.UserName, this.Password, CommonUtil._strClassLinkResponseData, "", "", "", "", "", "");
                }
                else if (!string.IsNullOrEmpty(CommonUtil._strGoogleResponseData))
                {
                    Instance.ProcessingGoogleLogIn = true;
                    _objServiceManager.GetToken(this.UserName, this.Password, CommonUtil._strGoogleResponseData, "", "", "", "", "", "");
                }
                else if (!string.IsNullOrEmpty(CommonUtil._strSalesForceSSOResponseData))
                {
                    Instance.ProcessingSalesForceSSOLogIn = true;
                    // SalesForce, Garletix and Tally data go in the fourth argument and the third
                    // is left empty.
                    _objServiceManager.GetToken(this.UserName, this.Password, "", CommonUtil._strSalesForceSSOResponseData, "", "", "", "", "");
                }
                else if (!string.IsNullOrEmpty(CommonUtil._strGarletixResponseData))
                {
                    Instance.processingGarletixSSO = true;
                    _objServiceManager.GetToken(this.UserName, this.Password, "", CommonUtil._strGarletixResponseData, "", "", "", "", "");
                }
                else if (!string.IsNullOrEmpty(CommonUtil._strTallySSOResponseData))
                {
                    Instance.ProcessingTallySSOLogIn = true;
                    _objServiceManager.GetToken(this.UserName, this.Password, "", CommonUtil._strTallySSOResponseData, "", "", "", "", "");
                }
                else
                {
                    // With no stored SSO data, a new token is requested with only the username and
                    // password, through ServiceManager.Instance instead of _objServiceManager.
                    ServiceManager.Instance.GetToken(this.UserName, this.Password, "", "", "", "", "", "", "");
                }
            }
        }

        /// <summary>
        /// Method to hide loginScreen
        /// </summary>
        public void HideLoginScreen()
        {
            // The login screen stays up while a sync is flagged, and the success event fires only
            // when the screen is actually hidden.
            if (SyncVM.Instance.SyncFlag == false)
            {
                ScreenVisibility = Visibility.Hidden;
                // Send thumbnail message to all users except indie user
                DisplayThumbnailFetchedMsg();
                DispatchEvent(LoginSuccess);
            }
            // The relogin indicator is cleared whether or not the screen was hidden.
            ReLogInVisibility = false;
        }

        /// <summary>
        /// Method to enable and save the persistent login data
        /// </summary>
        private void UpdatePersistentData()
        {
            SyncVM.Instance.SyncFlag = false;
            // This flag must be set first, or SavePersistenLogInData builds the XML and then
            // throws it away.
            CommonUtil._bSavePersistentLogInInfo = true;
            SavePersistenLogInData();
        }

        /// <summary>
        /// Method to get string representation of token,username and password.
        /// </summary>
        public void SavePersistenLogInData()
        {           
            // The XML is built by hand as text, so each value has to be escaped before it is
            // appended.
            StringBuilder loginJsonString = new StringBuilder();
            loginJsonString.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<services version=\"1.0\">");
            loginJsonString.Append("\n\t<Accessibility>");
            // The accessibility value is appended as it is, without escaping.
            loginJsonString.Append(ComponentVisibilityManager.Instance.Accessibility);
            loginJsonString.Append("\n\t</Accessibility>");
            loginJsonString.Append("\n\t<DeviceConfigInfo>");
            // An empty config is replaced with {"code": 0} and written back to CommonUtil, so
            // later readers see the placeholder too.
            CommonUtil._strDeviceConfigInfo = string.IsNullOrEmpty(CommonUtil._strDeviceConfigInfo) ? "{\"code\": 0}" : CommonUtil._strDeviceConfigInfo;
            // SecurityElement.Escape turns &, <, >, " and ' into XML entities, so JSON quotes and
            // braces can sit inside element text.
            loginJsonString.Append(SecurityElement.Escape(CommonUtil._strDeviceConfigInfo));
            loginJsonString.Append("\n\t</DeviceConfigInfo>");
            loginJsonString.Append("\n\t<TenantConfigInfo>");
            CommonUtil._strTenantConfigInfo = string.IsNullOrEmpty(CommonUtil._strTenantConfigInfo) ? "{\"code\": 0}" : CommonUtil._strTenantConfigInfo;
            loginJsonString.Append(SecurityElement.Escape(CommonUtil._strTenantConfigInfo));
            loginJsonString.Append("\n\t</TenantConfigInfo>");
            loginJsonString.Append("\n\t<UserName>");
            loginJsonString.Append(SecurityElement.Escape(Instance.UserName) + "</UserName>\n\t<Password>");
            loginJsonString.Append(SecurityElement.Escape(Instance.Password) + "</Password>\n\t<UserDetails>");
            // Only a masked value is logged for the password entry, never the password itself.
            HandleException.ExceptionLogging(Config.LogFile, "Persitent Password entry", "********", Config.WriteLog);
            CommonUtil._strUserDetails = string.IsNullOrEmpty(CommonUtil._strUserDetails) ? "{\"code\": 0}" : CommonUtil._strUserDetails;
            loginJsonString.Append(SecurityElement.Escape(CommonUtil._strUserDetails) + "</UserDetails>\n\t<ExternalLinkInfo>");
            // A null external link string becomes empty, so Escape and the string concatenation
            // get a real string.
            CommonUtil._strExternalLinkInfo = string.IsNullOrEmpty(CommonUtil._strExternalLinkInfo) ? "" : CommonUtil._strExternalLinkInfo;
            loginJsonString.Append(SecurityElement.Escape(CommonUtil._strExternalLinkInfo) + "</ExternalLinkInfo>\n\t<ProductList>");
            // The product list is written without escaping, so it goes into the file exactly as
            // stored.
            loginJsonString.Append(CommonUtil._strProducts + "</ProductList>\n\t<Notifications>");
            CommonUtil._strNotificationsResponse = string.IsNullOrEmpty(CommonUtil._strNotificationsResponse) ? "{\"code\": 0}" : CommonUtil._strNotificationsResponse;
            // The ampersand is replaced first so the entities produced by later replacements are
            // not escaped again; for example "a<b&c" becomes "a&lt;b&amp;c". Double quotes are
            // left as they are.
            loginJsonString.Append(CommonUtil._strNotificationsResponse.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;") + "</Notifications>");
            // Only individual users get the assessment and assignment counts, and an empty
            // response is replaced with a zero-count JSON.
            if (Instance.UserInfo.Type == UserType.IND_USER || Instance.UserTypeInJSON == "IND_USER")
            {
                loginJsonString.Append("\n\t<AssessmentAssignmentCount>");
                CommonUtil._strAssessmentAssignmentCountResponse = string.IsNullOrEmpty(CommonUtil._strAssessmentAssignmentCountResponse) ? "{\"notificationcount\": 0,\"pendingAssessmentCount\": 0,\"pendingAssignmentCount\": 0}" : CommonUtil._strAssessmentAssignmentCountResponse;
                loginJsonString.Append(CommonUtil._strAssessmentAssignmentCountResponse.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;") + "</AssessmentAssignmentCount>");
            }
            // Provider response data is added without escaping, and only for providers that have
            // data.
            if (!string.IsNullOrEmpty(CommonUtil._strCleverResponseData))
            {
                loginJsonString.Append("\n\t<CleverData>"+ CommonUtil._strCleverResponseData + "</CleverData>");
            }
            if (!string.IsNullOrEmpty(CommonUtil._strGarletixResponseData))
            {
                loginJsonString.Append("\n\t<GarletixData>" + CommonUtil._strGarletixResponseData + "</GarletixData>");
            }
            if (!string.IsNullOrEmpty(CommonUtil._strGoogleResponseData))
            {
                loginJsonString.Append("\n\t<GoogleData>" + CommonUtil._strGoogleResponseData + "</GoogleData>");
            }
            if (!string.IsNullOrEmpty(CommonUtil._strGarletixResponseData))
            {
                loginJsonString.Append("\n\t<GarletixData>" + CommonUtil._strGarletixResponseData + "</GarletixData>");
            }
            // SalesForce and Tally are checked with else-if, so when both are set only the
            // SalesForce data is written.
            if(!string.IsNullOrEmpty(CommonUtil._strSalesForceSSOResponseData))
            {
                loginJsonString.Append("\n\t<SalesForceData>" + CommonUtil._strSalesForceSSOResponseData + "</SalesForceData>");
            }
            else if(!string.IsNullOrEmpty(CommonUtil._strTallySSOResponseData))
            {
                loginJsonString.Append("\n\t<TallyData>" + CommonUtil._strTallySSOResponseData + "</TallyData>");     
            }
            loginJsonString.Append("\n</services>");
            

            if (CommonUtil._bSavePersistentLogInInfo)
            {
                // The file is written only when the flag is set; UpdatePersistentData is one path
                // in this file that sets it.
                CreateUpdatedPersistentLogInFile(loginJsonString);
            }
        }

        /// <summary>
        /// Event handler for clever login event
        /// </summary>
        /// <param name="strResponse"></param>
        public void OnCleverResponseReceived(string strResponse)
        {
            // The provider's browser page is closed before processing starts, and the login screen
            // comes back.
            HideCleverLogInScreen();
            CleverAccessCode = strResponse;
            CommonUtil._strCleverResponseData = strResponse;
            // Logout sets this back to true once the session ends.
            AllowLogin = false;
            // Tenant config retrieval is started once the code has been stored where later token
            // requests can read it.
            GetTenantModuleConfigInfo();
        }

        public void OnClassLinkResponseReceived(string strResponse)
        {
            HideCleverLogInScreen();
            ClassLinkAccessCode = strResponse;
            // ExpireSession reads this field to request a new token with ClassLink data.
            CommonUtil._strClassLinkResponseData = strResponse;
            AllowLogin = false;
            GetTenantModuleConfigInfo();
        }

        public void OnTCMCleverResponseReceived(string strResponse)
        {
            HideCleverLogInScreen();
            StringBuilder sb = new StringBuilder();
            // The code is wrapped in a JSON member fragment without outer braces; for example a
            // code of abc gives "cleverinstantlogin":{"code":"abc"}.
            sb.Append("\"cleverinstantlogin\":{\"code\":\"");
            sb.Append(strResponse + "\"}");
            CleverAccessCode = strResponse;
            // This value goes in a separate field, and ExpireSession does not read that field.
            CommonUtil._strTCMCleverResponseData = sb.ToString();
            AllowLogin = false;
            GetTenantModuleConfigInfo();
        }

        public void OnGarletixCodeReceived(string strResponse)
        {
            HideCleverLogInScreen();
            CampionAccessCode = strResponse;
            // The code goes in CampionAccessCode, and it is cleared again on logout.
            CommonUtil._strGarletixResponseData = strResponse;
            AllowLogin = false;
            GetTenantModuleConfigInfo();
        }

        public void OnGoogleCodeReceived(string strResponse)
        {
            HideCleverLogInScreen();
            GoogleClassroomAccessCode = strResponse;
            // ExpireSession reads this field and passes it as the third GetToken argument.
            CommonUtil._strGoogleResponseData = strResponse;
            AllowLogin = false;
            GetTenantModuleConfigInfo();
        }

        /// <summary>
        /// Event handler for SalesForce SSO login event
        /// </summary>
        /// <param name="strResponses"></param>
        public void OnSalesForceSSOResponseReceived(List<string> strResponses)
        {
            string salesForceResData = "";
            HideCleverLogInScreen();

            // The first response entry containing "code=" is used; if none contains it,
            // strAuthCode is null and salesForceResData stays empty.
            string strAuthCode = strResponses.Find((strResponse) => strResponse.Contains("code="));
            strAuthCode = strAuthCode?.Replace("code=", "");

            if (!string.IsNullOrEmpty(strAuthCode))
            {
                // The code is URL-decoded before it is embedded; for example code=a%2Fb gives
                // "idsaSO":{"access_token":"a/b"}.
                strAuthCode = Uri.UnescapeDataString(strAuthCode);
                salesForceResData = "\"idsaSO\":{\"access_token\":\"" + strAuthCode + "\"}";
            }

            AllowLogin = false;
            // The SalesForce code is stored in CleverAccessCode and can be null when no code was
            // found.
            CleverAccessCode = strAuthCode;
            CommonUtil._strSalesForceSSOResponseData = salesForceResData;
            GetTenantModuleConfigInfo();
        }

        public void OnTallyCodeReceived(string strResponse)
        {
            HideCleverLogInScreen();
            TallyAccessCode = strResponse;
            // Unlike the other callbacks, this one also sets the provider's processing flag here.
            ProcessingTallySSOLogIn = true;
            CommonUtil._strTallySSOResponseData = strResponse;
            AllowLogin = false;
            GetTenantModuleConfigInfo();
        }
        /// <summary>
        /// Method to hide clever login screen
        /// </summary>
        public void HideCleverLogInScreen()
        {
            ScreenVisibility = Visibility.Visible;

            // Loading a blank page unloads the provider page that was in the internal browser.
            InternalBrowserManager.Instance.NavigateToURL("about:blank");
            ComponentViewManager.ShowComponent(Component.None);
        }

        /// <summary>
        /// Method to clear geckofx local history
        /// </summary>
        public void ClearGeckoHistory()
        {
            if (OnClearHistory != null)
            {
                // Clearing is left to the subscribers; with no subscribers nothing is cleared.
                OnClearHistory(this, new EventArgs());
            }
        }

        private void ClearFilters()
        {
            // The title and author visibility goes back to its configured default instead of the
            // value from the current session.
            ProductsViewModel.Instance.TitleAuthorVisibility = Config.TitleAuthorVisbility;
            FiltersViewModel.Instance.FilterViewVisibility = false;
            FiltersViewModel.Instance.ClearAllVisibility = false;
            // Visibility flags are reset before the filter model is disposed.
            FiltersViewModel.Instance.Dispose();
        }
        #endregion

        #region Commands
        /// <summary>
        /// Command associated with register user
        /// </summary>
        public ICommand RegisterUser
        {
            get
            {
                // The command is created on first access and then cached, so every binding gets
                // the same instance.
                if (_cmdRegisterUser == null)
                {
                    // The can-execute delegate always returns true, so the command is never
                    // disabled.
                    _cmdRegisterUser = new evranex.com.magic.commands.DelegateCommand(OnRegisterUserClick, () => true);
                }
                return _cmdRegisterUser;
            }
        }


        /// <summary>
        /// Command associated with submit forgot password link
        /// </summary>
        public ICommand SubmitForgotPassword
        {
            get
            {
                if (_cmdSubmitForgotPassword == null)
                {
                    // It is created once on first access in the same way, and it can always
                    // execute.
                    _cmdSubmitForgotPassword = new evranex.com.magic.commands.DelegateCommand(OnSubmitForgotPassword, () => true);
                }
                return _cmdSubmitForgotPassword;
            }
        }

        #endregion
    }
}
