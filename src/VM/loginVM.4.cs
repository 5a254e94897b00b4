using System;
using model;
using MvvmFoundation.Wpf;
using System.Windows.Forms;
using model.lps.process;
using nlogger;
using model.logger;
using System.Windows;
using model.util;
using model.dis.process;
using model.metadata;
using FocusVMLib;
using tincan;
using tincan.local;
using HtmlAgilityPack;
using tincan.verbs;
using tincan.model;
using Microsoft.Win32;
using Newtonsoft.Json;
using model.internalservice;
using WinInterop = System.Windows.Interop;

using evranex.com.csecure.utils;
using System.Windows.Media.Animation;
using magic.classes;
using System.Speech;
using NAudio.Wave;
using csecure;
using evranex.com.utils;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        public void GetVisibilityvalues() {
            dynamic appObject = Newtonsoft.Json.JsonConvert.DeserializeObject(CommonUtil._strTenantConfigInfo);
            dynamic appSettings = appObject.AppSettings.APP_OBJECT;
            dynamic AssmnetVisibilty = appSettings.AssessmentVisibilty.visibilty;
            AssessmentVisibility = (bool)AssmnetVisibilty.Value && ((UserTypeInJSON.Equals("LEARNER")) || (UserTypeInJSON.Equals("IND_USER")) || (UserTypeInJSON.Equals("IND_LEARNER")));
            dynamic AssigmntViewvisibilty = appSettings.AssignmentViewVisibilty.visibilty;
            AssignmentVisibility = (bool)AssigmntViewvisibilty.Value && ((UserTypeInJSON.Equals("LEARNER"))||(UserTypeInJSON.Equals("IND_LEARNER")));
            dynamic notificationvisibility = appSettings.NotificationsVisibilty.visibilty;
            NotificationVisibility = ((bool)notificationvisibility.Value || (bool)appSettings.TeacherNotificationsVisibilty.visibilty.Value) && ((UserTypeInJSON.Equals("TEACHER")) || (UserTypeInJSON.Equals("IND_TEACHER")) || (UserTypeInJSON.Equals("LEARNER")) || (UserTypeInJSON.Equals("IND_LEARNER")));
            AdminVisibility = UserTypeInJSON.Equals("IND_TEACHER") || UserTypeInJSON.Equals("TEACHER") || UserTypeInJSON.Equals("SCHOOL_ADMIN") || UserTypeInJSON.Equals("DISTRICT_ADMIN");

        }
    }
}
