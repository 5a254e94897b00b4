/*
 * Holds the single shared state for the account panel and opens the account detail page in the
 * internal browser for the signed-in user. Instance creates the object lazily on first access.
 * OpenAccountPanel reads the login mode from ComponentVisibilityManager and the credentials from
 * LoginVM to choose between two URLs. Dispose clears both the open flag and the bound visibility
 * flag, and a later OpenAccountPanel call sets the open flag again.
 */
using System;
using System.Text;
using evranex.com.magic.config;
using evranex.com.magic.vm.externalComponents;
using evranex.com.utils;

namespace evranex.com.magic.vm
{
    /// <summary>
    /// A singleton class used for handling Account tab.
    /// </summary>
    public class AccountPanelManager : BaseUserVM
    {
        #region Private Classes Instances

        /// <summary>
        /// Holds the one instance; only the Instance getter assigns it, because the constructor
        /// does not store itself here.
        /// </summary>
        private static AccountPanelManager _objInstance;

        #endregion

        #region Private Members

        /// <summary>
        /// Backing field for AccountVisibility; writes go through the property so each change
        /// raises a notification.
        /// </summary>
        private bool _bAccountVisibility; 

        #endregion

        #region Public Members

        public bool Teach_Noti = false;

        #endregion

        #region Constructor
        /// <summary>
        /// Method to handle singleton design pattern.
        /// </summary>
        private AccountPanelManager()
        {
            // Rejects construction once an instance is already stored in _objInstance.
            if (_objInstance != null)
            {
                throw new InvalidOperationException("AccountPanelManager can only be instantiated once");
            }
        }

        #endregion

        #region Public Getter Properties

        /// <summary>
        /// Getter property for returning instance of this class.
        /// </summary>
        public static AccountPanelManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new AccountPanelManager();
                }

                return _objInstance;
            }
        } 
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets whether Account Panel is opened or not.
        /// </summary>
        public bool IsAccountPanelOpen { get; set; }

        public bool AccountVisibility
        {
            get { return _bAccountVisibility; }
            set
            {
                _bAccountVisibility = value;
                // Raises the change notification through the base class after the value is stored,
                // so bound views read the new value.
                base.RaisePropertyChanged("AccountVisibility");
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Handles user sign in and opens appropriate URL.
        /// </summary>
        public void OpenAccountPanel()
        {
            IsAccountPanelOpen = true;
            // When either the Campion or the Google sign-in option is shown, the page is reached
            // through the user login URL, which carries only the user name; the processing flags
            // in LoginVM are cleared first.
            if (ComponentVisibilityManager.Instance.CampionLogInVisibility || ComponentVisibilityManager.Instance.GoogleLogInVisibility)
            {
                LoginVM.Instance.processingCampionSSO = false;
                LoginVM.Instance.ProcessingGoogleLogIn = false;
                // The user name is URL-encoded so characters such as spaces or & do not break the
                // query string.
                string strPrimaryURL = Config.DomainURL + "security/user/userlogin.htm?username=" + CommonUtil.UrlEncode(LoginVM.Instance.UserName);

                StringBuilder strBuildAdditionalParameters = new StringBuilder();
                strBuildAdditionalParameters.Append("&hideHeaderFooter=true&landingPage=accountdetail.htm");

                InternalBrowserManager.Instance.NavigateToURL(strPrimaryURL, strBuildAdditionalParameters.ToString());
            }
            else
            {
                // Otherwise the credentials go as the j_username and j_password query parameters
                // on the admin URL, whose [TENANT] placeholder is replaced by Config.Tenant.
                StringBuilder strBuildAdditionalParameters = new StringBuilder();
                strBuildAdditionalParameters.Append("&j_username=");
                strBuildAdditionalParameters.Append(CommonUtil.UrlEncode(LoginVM.Instance.UserName));
                strBuildAdditionalParameters.Append("&j_password=");
                strBuildAdditionalParameters.Append(CommonUtil.UrlEncode(LoginVM.Instance.Password));
                strBuildAdditionalParameters.Append("&hideHeaderFooter=true&landingPage=accountdetail.htm");

                InternalBrowserManager.Instance.NavigateToURL(Config.AdminURL.Replace("[TENANT]", Config.Tenant), strBuildAdditionalParameters.ToString());
            }
        }

        /// <summary>
        /// Method to close Account Panel and clean all properties.
        /// </summary>
        public void Dispose()
        {
            // Setting the property raises its change notification; IsAccountPanelOpen is a plain
            // auto-property and raises none.
            AccountVisibility = false;
            IsAccountPanelOpen = false;
            
        }
        #endregion
    }
}
