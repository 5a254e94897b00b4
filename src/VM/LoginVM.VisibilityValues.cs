/*
 * Derives four visibility flags from the tenant configuration JSON and the user type, mostly
 * combining a tenant switch with a check against a list of user types.
 */
using System;
using MvvmFoundation.Wpf;
using System.Windows.Forms;
using System.Windows;
using FocusVMLib;
using HtmlAgilityPack;
using Microsoft.Win32;
using Newtonsoft.Json;
using WinInterop = System.Windows.Interop;

using System.Windows.Media.Animation;
using System.Speech;
using NAudio.Wave;
using csecure;
using evranex.com.utils;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        public void GetVisibilityvalues() {
            // The config is parsed as dynamic, so a missing key along these paths shows up only at
            // run time when the property access or bool cast fails.
            dynamic appObject = Newtonsoft.Json.JsonConvert.DeserializeObject(CommonUtil._strTenantConfigInfo);
            dynamic appSettings = appObject.AppSettings.APP_OBJECT;
            dynamic assessmentSetting = appSettings.AssessmentVisibilty.visibilty;
            // The string comparisons are exact and case-sensitive. A "TEACHER" user gets false
            // here even when the tenant switch is on.
            AssessmentVisibility = (bool)assessmentSetting.Value && ((UserTypeInJSON.Equals("LEARNER")) || (UserTypeInJSON.Equals("IND_USER")) || (UserTypeInJSON.Equals("IND_LEARNER")));
            dynamic assignmentViewSetting = appSettings.AssignmentViewVisibilty.visibilty;
            AssignmentVisibility = (bool)assignmentViewSetting.Value && ((UserTypeInJSON.Equals("LEARNER"))||(UserTypeInJSON.Equals("IND_LEARNER")));
            dynamic notificationvisibility = appSettings.NotificationsVisibilty.visibilty;
            // Either tenant switch is enough. For example, NotificationsVisibilty false with
            // TeacherNotificationsVisibilty true still gives a LEARNER true.
            NotificationVisibility = ((bool)notificationvisibility.Value || (bool)appSettings.TeacherNotificationsVisibilty.visibilty.Value) && ((UserTypeInJSON.Equals("TEACHER")) || (UserTypeInJSON.Equals("IND_TEACHER")) || (UserTypeInJSON.Equals("LEARNER")) || (UserTypeInJSON.Equals("IND_LEARNER")));
            // Unlike the other flags, this depends only on the user type, not on any tenant
            // setting.
            AdminVisibility = UserTypeInJSON.Equals("IND_TEACHER") || UserTypeInJSON.Equals("TEACHER") || UserTypeInJSON.Equals("SCHOOL_ADMIN") || UserTypeInJSON.Equals("DISTRICT_ADMIN");

        }
    }
}
