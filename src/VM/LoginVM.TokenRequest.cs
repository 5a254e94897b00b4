/*
 * Handles the tenant module configuration reply during login and then starts the token request.
 * The reply handler checks the status code, stores the configuration JSON in a shared utility
 * field and passes the parsed JSON on. Any failure is logged and sent to the configuration error
 * handler. The processing step takes one of two paths. For a persistent login it starts a timer.
 * Otherwise it fills in the configuration, subscribes to sync errors and requests a token through
 * sync validation, stored SSO provider data, or user name and password.
 */
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.utils;
using MvvmFoundation.Wpf;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Threading;
using FocusVMLib;
using System.Dynamic;
using System.Text.RegularExpressions;



namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        /// <summary>
        /// Public flag checked with the other SSO processing flags; when set, it sends the token
        /// request down the SSO branch.
        /// </summary>
        public bool processingGarletixSSO = false;
        #region Properties
        #endregion
        private void OnTenantModuleConfigInfoReceived(object sender, RestServiceResponseEventArgs e)
        {
            dynamic dynamicObject = null;
            try
            {
                // A null or empty reply converts to an empty string and returns without logging or
                // calling the error handler.
                if (!string.IsNullOrEmpty(Convert.ToString(e.Response)))
                {
                    dynamicObject = e.Response;
                    // Any code other than 200 throws so that it goes through the same logging and
                    // error path as a parse failure.
                    if (dynamicObject.code.Value.Equals(200))
                    {
                        // Stored before deserialization, so the raw value stays set even if
                        // parsing throws.
                        CommonUtil._strTenantConfigInfo = dynamicObject.configDeviceJson;
                        this.ProcessTenantModuleConfigInfo(JsonConvert.DeserializeObject(dynamicObject.configDeviceJson.Value));
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM :: OnTenantModuleConfigInfoReceived() " + ex.Message, ex.StackTrace, Config.WriteLog);
                // Gets the reply object, or null if the exception happened before the assignment.
                ProcessTenantModuleConfigError(dynamicObject);
            }
        }

        private void ProcessTenantModuleConfigInfo(dynamic objDynamic)
        {
            if (CommonUtil._bPersistentLogIn)
            {
                if (SyncVM.Instance.SyncFlag == true)
                {
                    UpdatePersistentData();
                }
                // For a persistent login the token request is skipped here; the timer raises
                // PersistentLogInTimer_Tick on the dispatcher thread every 100 ms.
                var progressTimer = new DispatcherTimer();
                progressTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                progressTimer.Tick += new EventHandler(this.PersistentLogInTimer_Tick);
                progressTimer.Start();
                return;
            }
            PopulateTenantModuleConfigInfo();
            this._objServiceManager.OnSynchronizeError += new EventHandler<SynchronizeErrorEventArgs>(this.OnSynchronizeError);
            if (SyncVM.Instance.SyncFlag == true)
            {
                ValidateToken("sync");

            }
            else
            {
                // The first non-empty response string, in the order below, picks the provider. If
                // every string is empty, no token is requested. The GetToken slots after the two
                // codes hold, in order, Clever, SalesForce, TCM Clever, Garletix, Google,
                // ClassLink and Tally data.
                if (ProcessingCleverLogIn || ProcessingSalesForceSSOLogIn || processingGarletixSSO || ProcessingGoogleLogIn || ProcessingClassLinkLogIn || ProcessingTallySSOLogIn)
                {
                    if (!string.IsNullOrEmpty(CommonUtil._strCleverResponseData))
                    {
                        // Strips a wrapping object, so {"CleverResponse": {"a":1}} becomes
                        // {"a":1}; text that does not match the pattern is passed through
                        // unchanged.
                        ServiceManager.Instance.GetToken(CleverAccessCode, CleverAccessCode, Regex.Replace(CommonUtil._strCleverResponseData, "^\\{\"CleverResponse\": (.*)\\}$", "$1", RegexOptions.Singleline), "", "", "", "", "", "");
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strClassLinkResponseData))
                    {
                        ServiceManager.Instance.GetToken(ClassLinkAccessCode, ClassLinkAccessCode, "", "", "", "", "", CommonUtil._strClassLinkResponseData, "");
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strSalesForceSSOResponseData))
                    {
                        ServiceManager.Instance.GetToken(CleverAccessCode, CleverAccessCode, "", CommonUtil._strSalesForceSSOResponseData, "", "", "", "", "");
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strTCMCleverResponseData))
                    {
                        ServiceManager.Instance.GetToken(CleverAccessCode, CleverAccessCode, "", "", CommonUtil._strTCMCleverResponseData, "", "", "", "");
                        // Cleared after the request so a later pass does not send it again; the
                        // Clever, ClassLink and SalesForce strings are not cleared here.
                        CommonUtil._strTCMCleverResponseData = "";
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strGarletixResponseData))
                    {
                        ServiceManager.Instance.GetToken(CampionAccessCode, CampionAccessCode, "", "", "", CommonUtil._strGarletixResponseData, "", "", "");
                        CommonUtil._strGarletixResponseData = "";
                    }  
                    else if (!string.IsNullOrEmpty(CommonUtil._strGoogleResponseData))
                    {
                        ServiceManager.Instance.GetToken(GoogleClassroomAccessCode, GoogleClassroomAccessCode, "", "", "", "", CommonUtil._strGoogleResponseData, "", "");
                        CommonUtil._strGoogleResponseData = "";
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strTallySSOResponseData))
                    {
                        ServiceManager.Instance.GetToken(TallyAccessCode, TallyAccessCode, "", "", "", "", "", "", CommonUtil._strTallySSOResponseData);
                        CommonUtil._strTallySSOResponseData = "";
                    }
                }
                else
                {
                    // Credential login leaves every provider slot empty.
                    _objServiceManager.GetToken(UserName, Password, "", "", "", "", "", "", "");
                }
            }
        }
    }
}
