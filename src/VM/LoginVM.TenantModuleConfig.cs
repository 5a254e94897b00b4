/*
 * Turns the tenant configuration JSON held in CommonUtil into display settings. The JSON is parsed
 * into a dynamic object, and an empty result or a zero code ends the method early. If the network
 * is unavailable in those cases, a message is shown and ExitApplication is called. Otherwise each
 * visibility flag under AppSettings.APP_OBJECT is passed to the Config update methods. The sort
 * list is rebuilt after the sort settings are updated.
 */
using System;
using System.Data.SqlClient;
using System.Net.NetworkInformation;

using evranex.com.magic.config;

using evranex.com.utils;
using evranex.Properties;

using MvvmFoundation.Wpf;

using FocusVMLib;
using System.Windows.Controls;
using System.Windows;


using Ionic.Zip;
using Newtonsoft.Json;

using System.Windows.Threading;



using NAudio.Wave;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {

        public void PopulateTenantModuleConfigInfo()
        {
            // Members of the dynamic object are resolved at runtime, so a missing property
            // surfaces only when it is read below.
            dynamic TenantConfigObj = JsonConvert.DeserializeObject(CommonUtil._strTenantConfigInfo);

            if (TenantConfigObj == null)
            {
                // With a persistent login, a missing configuration is tolerated while the network
                // is available; without one, the caller receives a bare Exception.
                if (CommonUtil._bPersistentLogIn)
                {
                    if (!Network.IsAvailable)
                    {
                        CommonUtil.ShowMessage(Resources.INTERNET_FOR_UPGRADE_MSG);
                        ExitApplication();
                    }
                    return;
                }
                throw new Exception();
            }

            // With code 0 and a working network, the method returns and no settings are applied.
            if (TenantConfigObj.code == 0)
            {
                if (!Network.IsAvailable)
                {
                    CommonUtil.ShowMessage(Resources.INTERNET_FOR_UPGRADE_MSG);
                    ExitApplication();
                }
                else
                {
                    return;
                }
            }

            var APP_OBJECT = TenantConfigObj.AppSettings.APP_OBJECT;

            // The shelf update is enabled when either sort flag is true: student true and teacher
            // false gives true.
            bool enableUpdateShelf = APP_OBJECT.StudentSortByVisibility.visibilty.Value || APP_OBJECT.TeacherSortByVisibility.visibilty.Value;

            Config.UpdateSortVisibilty(enableUpdateShelf, APP_OBJECT.ProductOrderSortVisibilty.visibilty.Value, APP_OBJECT.TitleSortVisibilty.visibilty.Value, APP_OBJECT.LexileSortVisibilty.visibilty.Value, APP_OBJECT.RecentSortVisibilty.visibilty.Value);
            // This runs after UpdateSortVisibilty so that the rebuilt list sees the new flags.
            SortingVM.Instance.RepopulateSortList();

            CreateMultilanguageView(APP_OBJECT);

            // The literal true arguments are fixed and ignore the tenant configuration.
            Config.UpdateHeaderConponentVisibility(APP_OBJECT.SearchVisibilty.visibilty.Value, APP_OBJECT.AssignmentViewVisibilty.visibilty.Value, APP_OBJECT.AssessmentVisibilty.visibilty.Value, APP_OBJECT.NotificationsVisibilty.visibilty.Value, APP_OBJECT.GotoAdminVisibilty.visibilty.Value, true, APP_OBJECT.HeaderUserProfileImageVisibilty.visibilty.Value, true, true, APP_OBJECT.Mobihelp.visibilty.Value, true, APP_OBJECT.PoweredByLinkVisibility.visibilty.Value, APP_OBJECT.AccountOptionVisibilty.visibilty.Value);

            bool isMyResourcesVisible;

            // MyResourcesVisibility is the only flag checked for absence and defaults to false;
            // every other flag read here must be present.
            isMyResourcesVisible = APP_OBJECT.MyResourcesVisibility == null ? false : APP_OBJECT.MyResourcesVisibility.visibilty.Value;
            
            // NameAndProfilePicVisibility fills two parameters, and AssignmentViewVisibilty is
            // reused from the header call.
            Config.UpdateShelfComponentVisbility(APP_OBJECT.ClassResourcesVisibility.visibilty.Value, APP_OBJECT.TeacherResourcesVisibility.visibilty.Value, isMyResourcesVisible, APP_OBJECT.FiltersVisibilty.visibilty.Value, APP_OBJECT.SettingsVisibilty.visibilty.Value, APP_OBJECT.StudentAnalyticsOptionVisibility.visibilty.Value, APP_OBJECT.NameAndProfilePicVisibility.visibilty.Value, APP_OBJECT.InkPadVisibilty.visibilty.Value, APP_OBJECT.PollViewVisibilty.visibilty.Value, true, APP_OBJECT.NameAndProfilePicVisibility.visibilty.Value, APP_OBJECT.AssignmentViewVisibilty.visibilty.Value, APP_OBJECT.ProductExpiryTextVisibility.visibilty.Value);

            Config.UpdateMiscellaneousComponentAvailability(true, APP_OBJECT.NucleiVisibility.visibilty.Value, APP_OBJECT.EnableTimerBasedSync.visibilty.Value, true);
        }
    }
}
