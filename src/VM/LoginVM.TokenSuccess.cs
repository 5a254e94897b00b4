/*
 * Runs the steps that follow a successful token response. It stores the token and updates the user
 * details, then picks a view model from the device view name the server returns. SCREEN_THREE and
 * PARENT users are turned back through OnLoginOfUnallowedUsers, which clears the credentials and
 * shows an error. While SyncVM's SyncFlag is set, the current BaseUserManager is told to Sync
 * instead of being replaced. FindId and UpdateUserNamePassword set the credentials from
 * single-sign-on responses.
 */
using FocusVMLib;
using HtmlAgilityPack;
using Ionic.Zip;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.vm.Analytics;
using evranex.com.utils;
using evranex.Properties;
using MvvmFoundation.Wpf;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Windows;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        #region Private Methods

        /// <summary>
        /// Expects dynObj to carry token and userdetail.userAttribute.deviceViewName. The order
        /// matters: the token is stored and user details are applied before any view model is
        /// built.
        /// </summary>
        private void OnGetTokenSuccess(dynamic dynObj)
        {
            if (SyncVM.Instance.SyncFlag)
            {
                PopulateTenantModuleConfigInfo();
            }
            
            SyncVM.Instance.SaveSyncFile = true;
            Token = dynObj.token;

            if (Config.AllowGetWhiteListURLS)
            {
                GetWhiteListURL();
            }

            // A true result ends the login here. The token and SaveSyncFile have already been set,
            // but visibility, view models, filters, analytics and the timer are all skipped.
            bool bStopLogIn = UpdateUserDetails(dynObj.userdetail);
            if (bStopLogIn)
                return;

            // During a persistent login this server fetch is skipped.
            if (!CommonUtil._bPersistentLogIn)
                FetchExternalLinkInfoFromServer();

            string sScreenType = dynObj.userdetail.userAttribute.deviceViewName;
			//Show/Hide Logo & Library
			ComponentVisibilityManager.Instance.LogoVisibility = true;
			ComponentVisibilityManager.Instance.LibraryVisibility = true;
			ScreenType = sScreenType;

            // Trimming and upper-casing lets values such as " screen_one " match the case labels.
            switch (sScreenType.Trim().ToUpper())
            {
                case "SCREEN_TWO":
                    //To Show/Hide Sync Button
                    if (Config.ShowSync)
                    {
                        ComponentVisibilityManager.Instance.SyncVisibility = true;
                    }

                    if (!SyncVM.Instance.SyncFlag)
                    {
                        if (CommonUtil._bPersistentLogIn)
                            HideLoginScreen();
                        else
                            DispatchEvent(LoginSuccess);

                        // A new manager is created only when not syncing. The sync branch below
                        // relies on BaseUserManager already existing from an earlier login.
                        MainViewModel.Instance.BaseUserManager = new TeacherAndSchoolAdminVM();
                    }
                    else
                    {
                        MainViewModel.Instance.BaseUserManager.Sync();
                    }

                    CommonUtil._bSavePersistentLogInInfo = true;
                    break;

        // Returning here skips filters, analytics, login logging and the unlock timer. Clearing
        // _bSavePersistentLogInInfo keeps these users from being saved for persistent login.
        case "SCREEN_THREE":
        case "PARENT":
        
                    OnLoginOfUnallowedUsers();
                    CommonUtil._bSavePersistentLogInInfo = false;
                    return;

                case "SCREEN_ONE":
                    //To Show/Hide Sync Button
                    if (Config.ShowSync)
                    {
                        ComponentVisibilityManager.Instance.SyncVisibility = true;
                    }

                    if (!SyncVM.Instance.SyncFlag)
                    {
                        
                        if (CommonUtil._bPersistentLogIn)
                            HideLoginScreen();
                        else
                            DispatchEvent(LoginSuccess);

                        MainViewModel.Instance.BaseUserManager = new LearnerVM();
                        // Of the three branches, only the learner branch calls PrepareView after
                        // creating its manager.
                        MainViewModel.Instance.BaseUserManager.PrepareView();
                    }
                    else
                    {
                        MainViewModel.Instance.BaseUserManager.Sync();
                    }

                    CommonUtil._bSavePersistentLogInInfo = true;
                    break;
                // Any other view name, including an empty one, is handled the same way as
                // SCREEN_TWO.
                default:
                    //To Show/Hide Sync Button
                    if (Config.ShowSync)
                    {
                        ComponentVisibilityManager.Instance.SyncVisibility = true;
                    }

                    if (!SyncVM.Instance.SyncFlag)
                    {
                        if (CommonUtil._bPersistentLogIn)
                            HideLoginScreen();
                        else
                            DispatchEvent(LoginSuccess);

                        MainViewModel.Instance.BaseUserManager = new TeacherAndSchoolAdminVM();
                    }
                    else
                    {
                        MainViewModel.Instance.BaseUserManager.Sync();
                    }
                    
                    CommonUtil._bSavePersistentLogInInfo = true;
                    break;
            }

            // Filters come from the server only on a non-persistent login with network. Otherwise
            // they are rebuilt from the stored persistent info.
            if (!CommonUtil._bPersistentLogIn && Network.IsAvailable)
            {
                FiltersViewModel.Instance.CheckForFilters();
            }
            else
            {
                FiltersViewModel.Instance.PopulatePersistentFilterInfo();
            }

            GetVisibilityvalues();

            //Start Synchronization Process
            AnalyticsManager.Instance.StartSynchronizationProcess();
            ProductsViewModel.Instance.SetEventsOnLogin();

            //Log Login & Logout
            if (!CommonUtil._bPersistentLogIn)
            {
                // Persistent logins are not logged as new login events.
                LogLoginLogoutEvent(Verbs.Login, "login");
            }

            // A new timer is created on each successful login. It first fires
            // UnlockScreenTimer_Tick five seconds after Start.
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 5);
            timer.Tick += UnlockScreenTimer_Tick;
            timer.Start();
        }
        private void OnLoginOfUnallowedUsers()
        {
            UserName = string.Empty;
            Password = string.Empty;
            // Re-enables login so the rejected user can try again.
            AllowLogin = true;

            // Focus goes to whichever login form is visible, checking the Campion form first, then
            // the company screen, then the default user name box.
            if (ComponentVisibilityManager.Instance.CampionLogInVisibility)
                RaiseMoveFocus("CampionUserName");
            else if (ComponentVisibilityManager.Instance.CompanyScreenVisibility)
                RaiseMoveFocus("CompanyName");
            else
                RaiseMoveFocus("UserName");

            LogInErrorVisibililty = true;
            // The resource text contains a {{Magic Box}} placeholder, which is replaced with the
            // configured application name.
            LogInErrorMsg = Resources.PUBLISHER_LOGIN_MESSAGE.Replace("{{Magic Box}}", Config.ApplicationName);
        }

        /// <summary>
        /// Returns the id as a string. If reading or converting it throws, for example because the
        /// id is missing, it returns an empty string.
        /// </summary>
        private string FindId(dynamic dynObj)
        {
            string id = "";
            try
            {
                id = dynObj.id.ToString();
            }
            catch { }

            return id;
        }

        private void UpdateUserNamePassword(dynamic dynObj)
        {
            // Only these SSO flows fill the credentials from the response. For a normal login,
            // UserName and Password stay as the user typed them.
            if (ProcessingCleverLogIn || ProcessingSalesForceSSOLogIn ||
                processingGarletixSSO ||
                ProcessingGoogleLogIn ||
                ProcessingClassLinkLogIn || ProcessingTallySSOLogIn)
            {
                UserName = dynObj.userName;

                string result = FindId(dynObj);
                if (!string.IsNullOrEmpty(result))
                {
                    // A response id such as " 42 " becomes the password "42". Without an id, the
                    // user name also serves as the password.
                    Password = result.Trim();
                    return;
                }
                else
                Password = dynObj.userName;
            }
        }
        #endregion
    }
}
