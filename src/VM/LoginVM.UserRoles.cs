/*
 * Turns a logged-in user's record into session state and UI permissions, and handles the login
 * screen's error, skip and single sign-on paths. UpdateUserDetails copies the user fields and maps
 * the type string onto a UserType, then calls SetUserBasedAuthentication. That method drives the
 * shared ComponentVisibilityManager singleton and several Config flags through the small
 * Set...Visibility helpers. Some roles set AssessmentButtonVisibility both in UpdateUserDetails
 * and in SetUserBasedAuthentication, so whichever statement runs last decides the result. The
 * error handlers set AllowLogin back to true and fill LogInErrorMsg so the user can try again.
 */
#region Usings

using System;
using System.Windows;
using System.Runtime.CompilerServices;
using MvvmFoundation.Wpf;
using evranex.com.magic.model;
using evranex.com.magic.enums;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using evranex.Properties;
using Newtonsoft.Json;
using evranex.com.magic.config;
using Microsoft.CSharp.RuntimeBinder;
using evranex.com.utils;
using evranex.com.magic.vm.externalComponents;
using evranex.com.magic.vo;
using FocusVMLib;
using evranex.com.magic.events;
#endregion Usings

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        /// <summary>
        /// To update the user information like first name, last name, title and username
        /// </summary>
        /// <param name="dynObj"></param>
        private bool UpdateUserDetails(dynamic dynObj)
        {
            bool blnIsAdmin = false;
            UserInfo.FirstName = dynObj.firstName;
            UserInfo.LastName = dynObj.lastName;
            UserInfo.Title = dynObj.title;
            UserInfo.GUID = dynObj.guid;
            UpdateUserNamePassword(dynObj);

            // The raw type string is stored in UserTypeInJSON with its original casing, while the
            // switch compares an upper-cased copy, so "learner" and "LEARNER" reach the same case;
            // a null type throws at ToUpper.
            string strType = dynObj.type;
            UserTypeInJSON = strType;

            switch (strType.ToUpper())
            {
                // Each case first sets UserInfo.Type and then passes the original string to
                // SetUserBasedAuthentication, which picks the per-role settings; learner and
                // individual learner share a UserType here but get different Config flags there.
                case "LEARNER":
                case "IND_LEARNER":
                    UserInfo.Type = UserType.INDIVIDUAL_LEARNER;
                    SetUserBasedAuthentication(strType);
                    break;

                case "SCHOOL_ADMIN":
                    UserInfo.Type = UserType.SCHOOL_ADMIN;
                    SetUserBasedAuthentication(strType);
                    break;

                // All eight of these roles collapse to SUPER_PUBLISHER, yet
                // SetUserBasedAuthentication still tells them apart by the string, so each gets
                // its own analytics and bundle-download flags.
                case "SUP_PUBLISHER":
                case "SUP_ADMIN":
                case "CUSTOMER_CARE":
                case "CONTENT_AUTHOR":
                case "REPORT_VIEWER":
                case "PUBLISHER" :
                case "MAGIC_SUPER_ADMIN":
                case "PARENT":
                    UserInfo.Type = UserType.SUPER_PUBLISHER;
                    SetUserBasedAuthentication(strType);
                    break;

                // The admin and assessment buttons are hidden before the role call, but the
                // IND_USER branch of SetUserBasedAuthentication then recomputes
                // AssessmentButtonVisibility from the unread count, so this false lasts only until
                // that call returns.
                case "IND_USER":
                     UserInfo.Type = UserType.INDIVIDUAL_USER;
                    AssessmentManager.Instance.GetCount();
                    string strCount = AssessmentManager.Instance.UnreadAssessmentCount; //// to update the count
                    AccountPanelManager.Instance.AccountVisibility = Config.AccountPanelVisibility;
                    ComponentVisibilityManager.Instance.AdminButtonVisible = false;
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    SetUserBasedAuthentication(strType);
                    break;

                // The false assessment setting stays in force because the IND_TEACHER branch of
                // SetUserBasedAuthentication never touches AssessmentButtonVisibility.
                case "IND_TEACHER":
                    UserInfo.Type = UserType.INDIVIDUAL_USER;
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    AccountPanelManager.Instance.AccountVisibility = Config.AccountPanelVisibility;
                    SetUserBasedAuthentication(strType);
                    break;

                case "ECOM_USER":
                    UserInfo.Type = UserType.INDIVIDUAL_USER;
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    SetUserBasedAuthentication(strType);
                    break;

                // Assessment is hidden after the role call here, so this assignment wins over
                // anything SetUserBasedAuthentication set.
                case "DISTRICT_ADMIN":
                    UserInfo.Type = UserType.DISTRICT_ADMIN;
                    SetUserBasedAuthentication(strType);
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    break;

                // Any unrecognised type lands here together with TEACHER and becomes
                // INDIVIDUAL_USER. SetUserBasedAuthentication also falls to its teacher default
                // for it, but SetResourceButtonVisibility compares the string itself, so an
                // unknown type such as "GUEST" still gets the resource button hidden.
                case "TEACHER":
                default:
                    UserInfo.Type = UserType.INDIVIDUAL_USER;
                    SetUserBasedAuthentication(strType);
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    break;
            }

            return blnIsAdmin;
        }
        /// <summary>
        /// To set the user based authentications
        /// </summary>
        /// <param name="strUserType"></param>
        #region userbasedAuthentication
        private void SetUserBasedAuthentication(string strUserType)
        {
            // Upper-casing here lets callers pass the type in any casing; this upper-cased string
            // is also what SetResourceButtonVisibility receives.
            strUserType = strUserType.ToUpper();
            string strCount;

            // Every branch sets analytics and bundle download from a role-specific Config flag and
            // sets the resource button and teacher notifications. Only some branches touch
            // AdminButtonVisible or AssessmentButtonVisibility, so for the rest those properties
            // keep whatever value they had before this call.
            switch (strUserType)
            {
                case "LEARNER":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityLearner);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadLearner);
                    // Learner roles pass true, but SetResourceButtonVisibility forces the Config
                    // flag false for learners, so the resource button ends hidden.
                    SetResourceButtonVisibility(true, strUserType);
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = Config.AssessmentButtonVisibility;
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;

                    SetTeacherNotificationVisibility(false);
                    break;

                case "IND_LEARNER":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityIndLearner);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadIndLearner);
                    SetResourceButtonVisibility(true, strUserType);
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = Config.AssessmentButtonVisibility;
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = true;
                    SetTeacherNotificationVisibility(false);
                    break;

                case "SCHOOL_ADMIN":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilitySchoolAdmin);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadSchoolAdmin);
                    SetResourceButtonVisibility(false, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    SetTeacherNotificationVisibility(false);
                    break;

                // Unlike the other publisher and admin roles, this branch leaves
                // AdminButtonVisible and AssessmentButtonVisibility unchanged.
                case "SUP_PUBLISHER":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilitySuperPublisher);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadSupPublisher);
                    SetResourceButtonVisibility(false, strUserType);
                    SetTeacherNotificationVisibility(false);
                    break;

                case "SUP_ADMIN":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilitySuperAdmin);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadSupAdmin);
                    SetResourceButtonVisibility(false, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    SetTeacherNotificationVisibility(false);
                    break;

                case "CUSTOMER_CARE":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityCustomerCare);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadCustomerCare);
                    SetResourceButtonVisibility(false, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    SetTeacherNotificationVisibility(false);
                    break;

                case "CONTENT_AUTHOR":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityContentAuthor);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadContentAuthor);
                    SetResourceButtonVisibility(false, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    SetTeacherNotificationVisibility(false);
                    break;

                case "REPORT_VIEWER":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityReportViewer);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadReportViewer);
                    SetResourceButtonVisibility(false, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    SetTeacherNotificationVisibility(false);
                    break;

                case "PARENT":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityParent);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadParent);
                    SetResourceButtonVisibility(false, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    SetTeacherNotificationVisibility(false);
                    break;

                case "PUBLISHER":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityPublisher);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadPublisher);
                    SetResourceButtonVisibility(false, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    SetTeacherNotificationVisibility(false);
                    break;

                case "MAGIC_SUPER_ADMIN":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityMagicSuperAdmin);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadMagicSuperAdmin);
                    SetResourceButtonVisibility(false, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    SetTeacherNotificationVisibility(false);
                    break;

                // The assessment button follows the unread-count string: exactly "0" hides it, and
                // any other text, such as "3", shows it.
                case "IND_USER":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityIndUser);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadIndUser);
                    SetResourceButtonVisibility(false, strUserType);
                    AssessmentManager.Instance.GetCount();
                    strCount = AssessmentManager.Instance.UnreadAssessmentCount; //// to update the count
                    AccountPanelManager.Instance.AccountVisibility = Config.AccountPanelVisibility;
                    ComponentVisibilityManager.Instance.AdminButtonVisible = false;
                    if (strCount == "0")
                    {
                        ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    }
                    else
                    {
                        ComponentVisibilityManager.Instance.AssessmentButtonVisibility = true;
                    }
                    SetTeacherNotificationVisibility(false);
                    break;

                // Only the two teacher branches pass true for notifications; they and the learner
                // branches pass true for resources, and the helpers' own checks still decide the
                // final visibility.
                case "IND_TEACHER":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityIndTeacher);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadIndTeacher);
                    SetResourceButtonVisibility(true, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    SetTeacherNotificationVisibility(true);
                    break;

                case "ECOM_USER":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityEcomUser);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadEcomUser);
                    SetResourceButtonVisibility(false, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = false;
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    SetTeacherNotificationVisibility(false);
                    break;

                case "DISTRICT_ADMIN":
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityDistrictAdmin);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadDistrictAdmin);
                    SetResourceButtonVisibility(false, strUserType);
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    SetTeacherNotificationVisibility(false);
                    break;

                // Unknown types share these teacher settings, including notifications, but not the
                // resource button, which SetResourceButtonVisibility hides for strings other than
                // TEACHER and IND_TEACHER.
                case "TEACHER":
                default:
                    SetAnalyticsButtonVisibility(Config.AnalyticsButtonVisibilityTeacher);
                    SetNucleiBundleDownloadAvailibility(Config.NucleiBundleDownloadTeacher);
                    SetResourceButtonVisibility(true, strUserType);
                    ComponentVisibilityManager.Instance.AdminButtonVisible = Config.AdminButtonVisible;
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                    SetTeacherNotificationVisibility(true);
                    break;
            }
        }
        #endregion userbasedAuthentication

        #region Visibility Managers
        /// <summary>
        /// Analytics Visibility or any other visibility which we are going to reuse
        /// </summary>
        /// <param name="bAllow"></param>
        private void SetAnalyticsButtonVisibility(bool bAllow)
        {
            // Config.AnalyticsButtonVisibility acts as a global switch: when it is false the
            // button is hidden whatever bAllow is, otherwise the role flag decides. Example:
            // global true with role false gives false; global false with role true also gives
            // false.
            ComponentVisibilityManager.Instance.AnalyticsButtonVisibility = !Config.AnalyticsButtonVisibility ? false : bAllow;
        }
        //// End of Analytics Visibility
        private void SetNucleiBundleDownloadAvailibility(bool bAllow)
        {
            // The same gating as analytics: the global NucleiBundleDownload flag must be on before
            // the role flag can enable downloads. The result is written to Config rather than to a
            // UI property, so it persists there until the next role is applied.
            Config.AllowNucleiBundleDownload =  !Config.NucleiBundleDownload ? false : bAllow; 
        }

        private void SetResourceButtonVisibility(bool bAllow, string userType)
        {
            // The three resource flags are read up front and only affect the result for the
            // teacher types.
            bool classResources = ComponentVisibilityManager.Instance.ClassResourceVisibility;
            bool teacherResources = ComponentVisibilityManager.Instance.TeacherResourceVisibility;
            bool myResources = ComponentVisibilityManager.Instance.MyResourceVisibility;

            // The comparison is case-insensitive through ToUpper, so it also works if a caller
            // passes an unnormalised string.
            if (userType.ToUpper() == "LEARNER" || userType.ToUpper() == "IND_LEARNER")
            {
                Config.ResourceButtonVisbility = false;
            }
            else if (userType.ToUpper() == "TEACHER" || userType.ToUpper() == "IND_TEACHER") //// ## Hard coding; It is temp fix for 1.8
            {
                // Counts how many of the three resource sections are enabled; the button shows
                // only when at least two are. Example: class on, teacher off, my on gives 2, so
                // visible; only class on gives 1, so hidden.
                int iResourceCount = 0;
                if(classResources)
                {
                    iResourceCount++;
                }
                if (teacherResources)
                {
                    iResourceCount++;
                }
                if (myResources)
                {
                    iResourceCount++;
                }
                if (iResourceCount>=2) //// Temp Fix for 1.8: Btn dissapear when all 3 configs are false
                {
                    Config.ResourceButtonVisbility = true;
                }
                else
                {
                    Config.ResourceButtonVisbility = false;
                }
                
            }
            else
            {
                Config.ResourceButtonVisbility = false;
            }

            // Both the caller's permission and the computed Config flag must hold; for example, a
            // teacher with two sections on but bAllow false stays hidden.
            // Config.ResourceButtonVisbility itself is overwritten on every call.
            ComponentVisibilityManager.Instance.ResourceButtonVisbility = bAllow && Config.ResourceButtonVisbility;
        }

        private void SetTeacherNotificationVisibility(bool bAllow)
        {
            //// Visible for teachers, & invisible for rest
            //// invisible for learners even if syncflag is off
            if (SyncVM.Instance.SyncFlag)
            {
                // With sync on, notifications also need Config.TeacherNotificationsAvailable; with
                // sync off only the caller's flag counts, so roles passing false stay hidden
                // either way.
                ComponentVisibilityManager.Instance.TeacherNotificationVisibility = bAllow && Config.TeacherNotificationsAvailable;
            }
            else
            {
                ComponentVisibilityManager.Instance.TeacherNotificationVisibility = bAllow;
            }
        }
        #endregion

        private void OnInvalidUserCredentials()
        {
            // Re-enables login and clears both fields so the next attempt starts empty; the error
            // text is prefixed with _strErrorCode.
            AllowLogin = true;

            UserName = string.Empty;
            Password = string.Empty;

            // Errfocus is raised only when it has subscribers, each receiving a fresh EventArgs.
            if (Errfocus != null) Errfocus(this, new EventArgs());

            LogInErrorVisibililty = true;
            LogInErrorMsg = _strErrorCode + Resources.INVALID_USER_CREDENTIALS;
        }

        private void OnInvalidUserName()
        {
            AllowLogin = true;
            UserName = string.Empty;
            Password = string.Empty;

            LogInErrorVisibililty = true;
            LogInErrorMsg = _strErrorCode + Resources.INVALID_USERNAME;
            if (Errfocus != null) Errfocus(this, new EventArgs());
        }

        private void OnInvalidPassword()
        {
            AllowLogin = true;
            // Unlike the other two error handlers, only the password is cleared, so the user name
            // stays for the retry.
            Password = string.Empty;
            LogInErrorVisibililty = true;
            LogInErrorMsg = _strErrorCode + Resources.INVALID_PASSWORD;
            if (Errfocus != null) Errfocus(this, new EventArgs());
        }
        private void OnSynchronizeError(object sender, SynchronizeErrorEventArgs e)
        {
            // The handler removes itself first, so one subscription handles one synchronize error;
            // a later attempt must subscribe again to be notified.
            _objServiceManager.OnSynchronizeError -= OnSynchronizeError;
            AllowLogin = true;
        }
        /// <summary>
        /// To dispatch the login event to whom so ever has registered
        /// </summary>
        /// <param name="handle"></param>
        private void DispatchEvent(EventHandler handle)
        {
            try
            {
                // A null handler means nobody subscribed and nothing is raised. Any exception from
                // a subscriber is caught and dropped, so the caller carries on; subscribers after
                // the failing one in the invocation list are not called.
                if (handle != null) handle(this, new EventArgs());
            }
            catch (Exception)
            {
            }
        }

        private void SkipLoginProcess()
        {
            // Login stays disabled because the session continues as an anonymous user; the
            // UserType is set before the screen is hidden and the user manager is replaced.
            AllowLogin = false;
            UserInfo.Type = UserType.ANONYMOUS_USER;

            HideLoginScreen();
            MainViewModel.Instance.BaseUserManager = new AnonymousUserVM();

            // SetEventsOnLogin runs only after the anonymous manager is installed as
            // BaseUserManager.
            ProductsViewModel.Instance.SetEventsOnLogin();
        }

        private void OnCleverLogin()
        {
            // Offline: restores the login form with focus on the user name, clears the field
            // errors so only the internet-unavailable message shows, and returns without opening
            // the browser.
            if(Network.IsAvailable == false)
            {
                
                AllowLogin = true;
                RaiseMoveFocus("UserName");
                UserErrorVisibililty = false;
                PasswordErrorVisibililty = false;
                LogInErrorVisibililty = true;
                LogInErrorMsg = Resources.INTERNET_UNAVAILABLE;
                return;
            }

            // The processing flag and hidden screen mark a sign-on in progress while the internal
            // browser handles it.
            ProcessingCleverLogIn = true;
            ScreenVisibility = Visibility.Hidden;
            // Every [REDIRECT_URI] placeholder in the configured URL is replaced by
            // Config.CleverRedirectURI; a URL without the placeholder passes through unchanged.
            string strCleverURL = Config.CleverURL.Replace("[REDIRECT_URI]", Config.CleverRedirectURI);
            InternalBrowserManager.Instance.NavigateToURL(strCleverURL);
            DespatchCleverLogInButtonClickEvent(OnCleverLogInButtonClick);
        }

        private void OnClassLinkLogIn()
        {
            // Same offline handling as OnCleverLogin: the form is restored with an error and no
            // navigation happens.
            if (Network.IsAvailable == false)
            {
                AllowLogin = true;
                RaiseMoveFocus("UserName");
                UserErrorVisibililty = false;
                PasswordErrorVisibililty = false;
                LogInErrorVisibililty = true;
                LogInErrorMsg = Resources.INTERNET_UNAVAILABLE;
                return;
            }

            ProcessingClassLinkLogIn = true;
            ScreenVisibility = Visibility.Hidden;

            // This URL is used exactly as configured, with no placeholder substitution, and the
            // same button-click event as the other sign-on path is dispatched.
            InternalBrowserManager.Instance.NavigateToURL(Config.ClassLinkURL);
            DespatchCleverLogInButtonClickEvent(OnCleverLogInButtonClick);
        }

        private void OnGarletixLogin()
        {
            // With a null or empty CampionUserName the method does nothing and shows no message.
            if (!string.IsNullOrEmpty(CampionUserName))
            {
                // The user name is appended to the query string as it is, followed by the device
                // flag and version parameters.
                string strURlWithParams = Config.DomainURL + "api/garletixsso/security/usercheck.json?username=" + CampionUserName + "&isDevice=true&version=2.0";
                // The network check runs after the URL is built but before any request, so offline
                // users get a message and no request is sent.
                bool blnNetwork = MainViewModel.Instance.PingNetwork();
                if(!blnNetwork)
                {
                    CommonUtil.ShowMessage(Resources.INTERNET_UNAVAILABLE);
                    return;
                }
                ServiceManager.Instance.GetGarletixFirstCheck(strURlWithParams);
            }  
        }
    }
}
