using System;
using Newtonsoft.Json.Linq;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.vo;
using evranex.com.utils;

namespace evranex.com.magic.model
{
    /// <summary>Tenant configuration, sign-in, session and master-key requests.</summary>
    public partial class ServiceManager
    {
        #region -- EVENTS --
        /// <summary>Reply of GetTenantDomainConfigInfo.</summary>
        public event EventHandler<RestServiceResponseEventArgs> OnTenantDomainConfigInfoReceived;
        /// <summary>Reply of GetTenantModuleConfigInfo.</summary>
        public event EventHandler<RestServiceResponseEventArgs> OnTenantModuleConfigInfoReceived;
        /// <summary>Reply of GetToken.</summary>
        public event EventHandler<RestServiceResponseEventArgs> OnGetTokenResponseReceived;
        /// <summary>Reply of ValidateToken.</summary>
        public event EventHandler<RestServiceResponseEventArgs> OnValidateTokenResponseReceived;
        /// <summary>Reply of FetchExternalLinkInfoFromServer.</summary>
        public event EventHandler<RestServiceResponseEventArgs> OnExternalLinkResponseReceived;
        /// <summary>Reply of SendForgetPasswordRequest.</summary>
        public event EventHandler<RestServiceResponseEventArgs> ForgetPasswordResponseReceived;
        /// <summary>Reply of GetCompanyCheck.</summary>
        public event EventHandler<RestServiceResponseEventArgs> GetCompanyResponseReceived;
        /// <summary>Reply of GetGarletixFirstCheck.</summary>
        public event EventHandler<RestServiceResponseEventArgs> GetCampionCheckResponseReceived;
        /// <summary>Reply of GetMasterKey.</summary>
        public event EventHandler<RestServiceResponseEventArgs> OnMasterKeyReceived;
        #endregion

        #region -- PUBLIC METHODS --
        /// <summary>Asks for the tenant's device/domain configuration.</summary>
        public void GetTenantDomainConfigInfo(string companyName)
        {
            Request("GetTenantDomainConfigInfo", objReply => Raise(OnTenantDomainConfigInfoReceived, objReply, null), "companyName", companyName);
        }

        /// <summary>Asks for the tenant's module (UI) configuration of Config.AppID.</summary>
        public void GetTenantModuleConfigInfo()
        {
            Request("GetTenantModuleConfigInfo", objReply => Raise(OnTenantModuleConfigInfoReceived, objReply, null), "appId", Config.AppID);
        }

        /// <summary>Signs in with a user name and password, or with the code of one single sign-on provider.</summary>
        public void GetToken(string userName, string password, string clever, string salesForce, string tcmClever, string garletix, string google, string classLink, string tally)
        {
            Request("GetToken", objReply => Raise(OnGetTokenResponseReceived, objReply, null), "userName", userName, "password", password,
                "clever", clever, "salesForce", salesForce, "tcmClever", tcmClever, "garletix", garletix, "google", google, "classLink", classLink, "tally", tally);
        }

        /// <summary>Checks that a session token is still valid.</summary>
        public void ValidateToken(string token)
        {
            Request("ValidateToken", objReply => Raise(OnValidateTokenResponseReceived, objReply, null), "token", token);
        }

        /// <summary>Asks for the user type's external menu links.</summary>
        public void FetchExternalLinkInfoFromServer(string token)
        {
            Request("FetchExternalLinkInfoFromServer", objReply => Raise(OnExternalLinkResponseReceived, objReply, null), "token", token);
        }

        /// <summary>Asks the server to mail a password reset.</summary>
        public void SendForgetPasswordRequest(string userNameEmailId, string tenant)
        {
            Request("SendForgetPasswordRequest", objReply => Raise(ForgetPasswordResponseReceived, objReply, null), "userNameEmailId", userNameEmailId, "tenant", tenant);
        }

        /// <summary>Looks a company up (GET of the given URL).</summary>
        public void GetCompanyCheck(string strURL)
        {
            RequestURL(strURL, null, FORM, objReply => Raise(GetCompanyResponseReceived, objReply, null), false);
        }

        /// <summary>First step of the Garletix sign-in: checks the user name.</summary>
        public void GetGarletixFirstCheck(string strURL)
        {
            RequestURL(strURL, null, FORM, objReply => Raise(GetCampionCheckResponseReceived, objReply, null), false);
        }

        /// <summary>Fetches the allowed-URL list when newer versions exist; keeps it in CommonUtil.WhiteListURLVO.</summary>
        public void GetWhiteListURL(string token, string tenantVersion, string schoolVersion)
        {
            Request("GetWhiteListURL", objReply =>
            {
                JObject objList = objReply as JObject;
                if (objList != null && (int?)objList["code"] == 200 && objList["urls"] != null)
                    CommonUtil.WhiteListURLVO = new WhiteListURLVO { tenantVersion = (string)objList["tenantVersion"], schoolVersion = (string)objList["schoolVersion"], urls = (string)objList["urls"] };
            }, "token", token, "tenantVersion", tenantVersion, "schoolVersion", schoolVersion);
        }

        /// <summary>Asks for the tenant's content master key; OnMasterKeyReceived comes also without a reply (Response null), so the stored key is used.</summary>
        public void GetMasterKey()
        {
            RequestURL(Config.ServerURL + "api/GetMasterKey", Form(), FORM, objReply => Raise(OnMasterKeyReceived, objReply, null), true);
        }
        #endregion
    }
}
