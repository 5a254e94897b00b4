/*
 * Drives the teacher and school-admin session through startup and sync, along one of two paths
 * chosen by CommonUtil._bPersistentLogIn. On a fresh login, Init pulls reader config,
 * notifications, assessment counts and LRS details from the services. When key sync then
 * completes, the handler asks the service manager to activate teacher products for the SAPPHIRE
 * reader's version. On a persistent login those fetches are skipped: cached notification and
 * profile-image data are replayed when key sync completes, and LibraryLoaded calls
 * OnSynchronizeComplete directly. Both paths end in OnSynchronizeComplete, which loads filters,
 * picks a resource type, finishes the sync and saves the persistent login data.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using evranex.com.utils;
using evranex.com.magic.model;
using evranex.com.magic.config;
using evranex.com.magic.commands;
using evranex.com.magic.enums;
using System.Diagnostics;
using System.Data.Linq;
using evranex.com.magic.events;
using Newtonsoft.Json;
using evranex.com.magic.vm;
using evranex.Properties;
using FocusVMLib;

namespace evranex.com.magic.vm
{
    public class TeacherAndSchoolAdminVM : BaseUserVM
    {
        #region LifeCycle
        public TeacherAndSchoolAdminVM()
        {
            Init();
        }
        #endregion LifeCycle

        #region InstanceMethods
        /// <summary>
        /// Runs from the constructor and again from Sync, so event wiring and the notifications
        /// manager are set on every call. The network fetches are skipped for a persistent login
        /// because their results are restored from cached data in OnKeySyncProcessComplete.
        /// </summary>
        private void Init()
        {
            SetEvents();
            NotificationsManager = NotificationItemsVM.Instance;

            if (!CommonUtil._bPersistentLogIn)
            {
                ReaderConfig.Instance.FetchReaderConfigJSON();
                NotificationsManager.GetNotifications();
                AssessmentManager.Instance.GetCount();
                ReaderConfig.Instance.DecideNucleiVisibility();
                ReaderConfig.Instance.FetchLRSDetails();
            }
        }

        /// <summary>
        /// Base sync runs first, then Init repeats the fetches, and the master key is requested
        /// last.
        /// </summary>
        public override void Sync()
        {
            base.Sync();
            Init();

            SecurityVM.Instance.GetMasterKey();
        }

        public override void PrepareView()
        {
            base.PrepareView();

            SecurityVM.Instance.GetMasterKey();
        }

        public override void LibraryLoaded()
        {
            base.LibraryLoaded();

            // With a persistent login no server sync runs, so the completion handler is invoked
            // here by hand with a null sender and null args.
            if (CommonUtil._bPersistentLogIn)
            {
                OnSynchronizeComplete(null, null);

            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion InstanceMethods

        #region OtherMethods
        protected override void OnKeySyncProcessComplete(object sender, EventArgs e)
        {
            try
            {
                base.OnKeySyncProcessComplete(sender, e);

                if (CommonUtil._bPersistentLogIn)
                {
                    WebCamManager.Instance.ProfileImageFlag = true;
                    WebCamManager.Instance.LoadDownloadedProfileImage();

                    // Replays the cached notifications response. When none was stored, the JSON
                    // {"code": 0} is parsed instead, so the handler still receives an object.
                    NotificationsManager.ProcessNotificationsResponse(
                        JsonConvert.DeserializeObject(string.IsNullOrEmpty(CommonUtil._strNotificationsResponse) ? "{\"code\": 0}" : CommonUtil._strNotificationsResponse));

                    LoadDownloadedThumbnails();
                    DispatchProductsAddedEvent();
                    FiltersViewModel.Instance.LoadFilterView();
                }
                else
                {
                    // The reader list is filled on demand before it is searched for the entry
                    // named by Resources.SAPPHIRE, whose version is sent with the activation
                    // request.
                    if (ReaderUpdater.Instance.LstAllReaders.Count == 0)
                    {
                        ReaderUpdater.Instance.Readers();
                    }

                    Reader reader = ReaderUpdater.Instance.LstAllReaders.Find(objTemp => objTemp.Name == Resources.SAPPHIRE);

                    _objServiceManager.ActivateTeacherProducts(LoginVM.Instance.UserName, LoginVM.Instance.Token, reader.Version.ToString());

                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "LearnerVM :: OnKeySyncProcessComplete() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        protected override void OnSynchronizeComplete(object sender, System.EventArgs e)
        {
            base.OnSynchronizeComplete(sender, e);

            FiltersViewModel.Instance.LoadFilterView();
            SetResourceOnSyncComplete();

            if (Config.NucleiBundleAccess)
            {
                NucleiBundleVM.Instance.GetNucleiInfoFromServer();
            }

            SyncVM.Instance.OnSyncComlete(true);
            ProductsViewModel.Instance.DownloadReaderThemes();
            LoginVM.Instance.SavePersistenLogInData();
        }

        /// <summary>
        /// Picks at most one resource type, in the order class, teacher, my. If class resources are
        /// visible, the other two are not checked, and when none is visible no resource is set.
        /// </summary>
        private static void SetResourceOnSyncComplete()
        {
            if (ComponentVisibilityManager.Instance.ClassResourceVisibility)
            {
                ResourceVM.Instance.SetResource(ResourceType.CLASS, true);
            }
            else if (ComponentVisibilityManager.Instance.TeacherResourceVisibility)
            {
                ResourceVM.Instance.SetResource(ResourceType.TEACHER, true);
            }
            else if (ComponentVisibilityManager.Instance.MyResourceVisibility)
            {
                ResourceVM.Instance.SetResource(ResourceType.MY, true);
            }
        }
        #endregion OtherMethods
    }
}
