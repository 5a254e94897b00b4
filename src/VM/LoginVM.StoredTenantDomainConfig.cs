/*
 * Reads the stored device configuration JSON, copies its tenant and domain fields into the app
 * configuration, then starts the next startup step. If a sync is running or a domain config error
 * is shown, it fetches tenant module config. Otherwise it checks for an app upgrade when one is
 * flagged and the network is up, or else marks the upgrade as done, hides the splash popup and
 * downloads the reader.
 */
using System;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Threading;
using FocusVMLib;
using HtmlAgilityPack;
using evranex.com.magic.view;
using evranex.com.utils;
using MvvmFoundation.Wpf;
using csecure;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        public void PopulateTenantDomainConfigInfo()
        {
            try
            {
                // Check if we got Tenant-Domain config info

                if (!string.IsNullOrEmpty(CommonUtil._strDeviceConfigInfo) && !CommonUtil._strDeviceConfigInfo.Equals("{\"code\": 0}"))
                {
                    dynamic objTenantDomainInfo = Newtonsoft.Json.JsonConvert.DeserializeObject(CommonUtil._strDeviceConfigInfo);

                    // A missing consumerKey becomes an empty string. The other fields are read
                    // without null checks, so a missing one throws and lands in the catch.
                    dynamic consumerKey = (objTenantDomainInfo.consumerKey == null) ? string.Empty : objTenantDomainInfo.consumerKey.Value;

                    config.Config.UpdateTenantDomainConfigInfo(objTenantDomainInfo.tenantPrimaryDomain.Value, objTenantDomainInfo.homeWorkS3Path.Value, consumerKey, objTenantDomainInfo.tenatName.Value, objTenantDomainInfo.nucleiDomain.Value, objTenantDomainInfo.httpsEnabled.Value, objTenantDomainInfo.studentPortalV2Enabled.Value, objTenantDomainInfo.contentMetaFilterList);

                    if ((SyncVM.Instance.SyncFlag) || (DisplayDomainConfigError))
                    {
                        model.ServiceManager.Instance.GetTenantModuleConfigInfo();
                    }
                    else
                    {
                        if ((config.Config.AppUpgradeAvailable) && (Network.IsAvailable))
                        {
                            AppUpgrade.Instance.CheckForAppUpgrade();
                        }
                        else
                        {
                            AppUpgrade.Instance.AppUpgradeProcessCompleted = true;
                            PopupViewModel.Instance.DisplaySplashScreenMessagePopup = false;

                            ReaderUpdater.Instance.DownloadLatestReader();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Hides the splash popup so that a failure at any step does not leave it on
                // screen.
                PopupViewModel.Instance.DisplaySplashScreenMessagePopup = false;
                HandleException.ExceptionLogging(config.Config.LogFile, "LoginVM :: PopulateTenantDomainConfigInfo() " + ex.Message, ex.StackTrace, config.Config.WriteLog);
            }
        }

    }
}
