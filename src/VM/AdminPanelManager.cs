/*
 * Opens the admin page in the internal browser for the signed-in user, after asking listeners to
 * close their popups and clearing the teacher notification state. OpenAdminPanel looks up a
 * language code through MultiLanguageViewModel. It then builds one of two URLs, depending on
 * whether Campion or Google sign-in is shown, and adds a lang parameter when a code is found. Any
 * exception in these steps is logged and not rethrown. IsAdminPanelOpen may then already be true
 * if the failure came after it was set.
 */
using System;
using System.Linq;
using System.Text;
using evranex.com.magic.config;
using evranex.com.utils;
using evranex.com.magic.vm.externalComponents;

namespace evranex.com.magic.vm
{
    /// <summary>
    /// A singleton class used for handling Admin tab.
    /// </summary>
    public class AdminPanelManager
    {
        #region Private Classes Instances

        /// <summary>
        /// Holds the one instance; only the Instance getter assigns it.
        /// </summary>
        private static AdminPanelManager _objInstance;
        #endregion

        #region Public Members

        /// <summary>
        /// Cleared together with TeacherNotificationVisibility each time OpenAdminPanel finds that
        /// notification visible.
        /// </summary>
        public bool Teach_Noti = false;

        /// <summary>
        /// Raised by CloseOpenedPopups, with a null sender and null event args, at the start of
        /// OpenAdminPanel.
        /// </summary>
        public event EventHandler CloseOpenedPopUps;

        #endregion

        #region Constructor
        /// <summary>
        /// Method to handle singleton design pattern.
        /// </summary>
        private AdminPanelManager()
        {
            // Rejects construction once an instance is already stored in _objInstance.
            if (_objInstance != null)
            {
                throw new InvalidOperationException("AdminPanelManager can only be instantiated once");
            }
        }

        #endregion

        #region Public Getter Properties

        /// <summary>
        /// Getter property for returning instance of this class.
        /// </summary>
        public static AdminPanelManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new AdminPanelManager();
                }

                return _objInstance;
            }
        } 
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets whether Admin Panel is opened or not.
        /// </summary>
        public bool IsAdminPanelOpen { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Handles user sign in and opens appropriate URL.
        /// </summary>
        public void OpenAdminPanel()
        {
            try
            {
                // Popups are closed first, so listeners can dismiss them before the notification
                // state changes and navigation starts.
                CloseOpenedPopups();
                if (ComponentVisibilityManager.Instance.TeacherNotificationVisibility)
                {
                    Teach_Noti = false;
                    ComponentVisibilityManager.Instance.TeacherNotificationVisibility = false;
                }

                string strSelectedLanguage = MultiLanguageViewModel.Instance.GetLanguage();
                // Stays empty when no language is selected, which leaves the lang parameter off
                // both URLs.
                string strCode = "";
                if (!string.IsNullOrEmpty(strSelectedLanguage))
                {
                    strCode = MultiLanguageViewModel.Instance.GetLanguageCode(strSelectedLanguage);
                }
                IsAdminPanelOpen = true;
                // With Campion or Google sign-in shown, only the user name is passed, in the user
                // login URL, after the LoginVM processing flags are cleared.
                if (ComponentVisibilityManager.Instance.CampionLogInVisibility || ComponentVisibilityManager.Instance.GoogleLogInVisibility)
                {
                    LoginVM.Instance.processingCampionSSO = false;
                    LoginVM.Instance.ProcessingGoogleLogIn = false;
                    string strPrimaryURL = Config.DomainURL + "security/user/userlogin.htm?username=" + CommonUtil.UrlEncode(LoginVM.Instance.UserName);

                    StringBuilder strBuildAdditionalParameters = new StringBuilder();
                    strBuildAdditionalParameters.Append("&hideHeaderFooter=true");
                    if (!string.IsNullOrEmpty(strCode))
                    {
                        strBuildAdditionalParameters.Append("&lang=");
                        // Only the text before the first hyphen is sent, so a code such as "en-US"
                        // becomes lang=en; a code without a hyphen is sent whole.
                        strBuildAdditionalParameters.Append(strCode.Split('-')[0]);
                    }
                    InternalBrowserManager.Instance.NavigateToURL(strPrimaryURL, strBuildAdditionalParameters.ToString());
                  
                }
                else
                {
                    StringBuilder strBuildAdditionalParameters = new StringBuilder();
                    strBuildAdditionalParameters.Append("&j_username=");
                    // The user name is chosen by Config._bCampionLogInVisibility, not by the
                    // ComponentVisibilityManager flag tested above, so this branch can still send
                    // CampionUserName.
                    if (!Config._bCampionLogInVisibility)
                        strBuildAdditionalParameters.Append(CommonUtil.UrlEncode(LoginVM.Instance.UserName));
                    else
                        strBuildAdditionalParameters.Append(CommonUtil.UrlEncode(LoginVM.Instance.CampionUserName));

                    strBuildAdditionalParameters.Append("&j_password=");
                    strBuildAdditionalParameters.Append(CommonUtil.UrlEncode(LoginVM.Instance.Password));
                    strBuildAdditionalParameters.Append("&hideHeaderFooter=true");
                    if (!string.IsNullOrEmpty(strCode))
                    {
                        strBuildAdditionalParameters.Append("&lang=");
                        strBuildAdditionalParameters.Append(strCode.Split('-')[0]);
                    }
                    // The [TENANT] placeholder in Config.AdminURL is replaced by Config.Tenant
                    // before navigation.
                    InternalBrowserManager.Instance.NavigateToURL(Config.AdminURL.Replace("[TENANT]", Config.Tenant), strBuildAdditionalParameters.ToString());
                }
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace to Config.LogFile, passing Config.WriteLog; the
                // exception does not reach the caller.
                HandleException.ExceptionLogging(Config.LogFile, "AdminPanelManager :: OpenAdminPanel() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }
        /// <summary>
        /// This method would raise an event which closes all popups.
        /// </summary>
        private void CloseOpenedPopups()
        {
            // The null check keeps the call from throwing a NullReferenceException when no
            // listener is subscribed.
            if (CloseOpenedPopUps != null)
                CloseOpenedPopUps(null, null);
        }
        #endregion
    }
}
