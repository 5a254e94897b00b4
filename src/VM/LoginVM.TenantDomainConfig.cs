/*
 * Copies a tenant domain configuration from a dynamic object into Config, then picks the next
 * startup step. It fetches module config when syncing or showing a domain-config error, checks for
 * an upgrade when one is available online, and otherwise marks the upgrade done, hides the splash
 * popup and downloads the latest reader.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using evranex.com.utils;
using Ionic.Zip;
using evranex.com.magic.model;
using MvvmFoundation.Wpf;
using FocusVMLib;
using Newtonsoft.Json;
using Microsoft.CSharp.RuntimeBinder;
using evranex.com.magic.config;

namespace evranex.com.magic.vm
{
	public partial class LoginVM : ObservableObject , IFocusMover
	{
        private void ProcessTenantDomainConfigInfo(dynamic objDynamic)
        {
            // A null object, or one whose string form is empty, changes nothing and starts no next
            // step.
            if (objDynamic != null && !string.IsNullOrEmpty(Convert.ToString(objDynamic)))
            {
                // Only consumerKey may be missing, and it becomes an empty string; the other
                // fields are read through .Value, so a missing one throws at runtime.
                var consumerKey = objDynamic.consumerKey == null ? string.Empty : objDynamic.consumerKey.Value;
                Config.UpdateTenantDomainConfigInfo(objDynamic.tenantPrimaryDomain.Value,objDynamic.homeWorkS3Path.Value,consumerKey,objDynamic.tenatName.Value,objDynamic.nucleiDomain.Value,objDynamic.httpsEnabled.Value,objDynamic.studentPortalV2Enabled.Value,objDynamic.contentMetaFilterList);

                if (SyncVM.Instance.SyncFlag || DisplayDomainConfigError)
                {
                    ServiceManager.Instance.GetTenantModuleConfigInfo();
                }
                else if (Config.AppUpgradeAvailable && Network.IsAvailable)
                {
                    AppUpgrade.Instance.CheckForAppUpgrade();
                }
                else
                {
                    AppUpgrade.Instance.AppUpgradeProcessCompleted = true;
                    evranex.com.magic.vm.PopupViewModel.Instance.DisplaySplashScreenMessagePopup = false;
                    ReaderUpdater.Instance.DownloadLatestReader();
                }
            }
        }
	}
}
