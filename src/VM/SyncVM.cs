/*
 * Coordinates a full resynchronization of the reader through a shared singleton. Sync resets the
 * UI, cancels downloads, records the current sort and resource choices, flags which SSO login is
 * being replayed and then asks ServiceManager for the tenant domain configuration. OnSyncComlete
 * ends the cycle: it clears SyncFlag, writes a UTC timestamp file when requested and restores the
 * popup, focus and student-resources tab. CheckLastSync polls on a 500 ms DispatcherTimer until
 * the reader update finishes, then CheckForAutoSync reads that timestamp file and starts Sync once
 * it is more than 24 hours old. SyncFlag is the shared state that blocks re-entry and is mirrored
 * into ServiceManager.Syncing.
 */
using System;
using System.Text;
using System.IO;
using MvvmFoundation.Wpf;
using System.Windows;
using evranex.Properties;
using Newtonsoft.Json;
using System.Windows.Threading;
using System.Windows.Controls;

using System.Data;
using Newtonsoft.Json.Linq;

using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.enums;
using evranex.com.magic.vo;
using evranex.com.utils;
using System.Speech.Synthesis;

namespace evranex.com.magic.vm
{
    /// <summary>
    /// Singleton view model; callers reach it through Instance and share its SyncFlag, SaveSyncFile
    /// and captured selections.
    /// </summary>
    public class SyncVM : ObservableObject
    {
        #region Properties
        /// <summary>
        /// Backing field for Instance, created lazily on first access and then reused.
        /// </summary>
        private static SyncVM _objInstance;
        /// <summary>
        /// Public backing field of SyncFlag; writing it directly skips the ServiceManager mirroring
        /// and the change notification that the property setter performs.
        /// </summary>
        public bool _bSync = false;
        /// <summary>
        /// Created once by CheckLastSync and stopped and restarted by it and by its Tick handler.
        /// </summary>
        private DispatcherTimer _objLastSyncTimer;
        /// <summary>
        /// Captured when Sync starts, from the selected sort item or DATE when none is selected.
        /// </summary>
        public SortType SelectedSortTypeOnSync;
        /// <summary>
        /// Captured when Sync starts; keeps its previous value, or the enum default on the first
        /// sync, when no resource item is selected.
        /// </summary>
        public ResourceType SelectedResourceTypeOnSync;

        public static SyncVM Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new SyncVM();
                }
                return _objInstance;
            }
        }

        public bool SyncFlag
        {
            get
            {
                return _bSync;
            }
            set
            {
                _bSync = value;
                // Mirrored so ServiceManager sees whether a sync is running.
                ServiceManager.Instance.Syncing = _bSync;
                RaisePropertyChanged("SyncFlag");
            }
        }
        #endregion

        #region Functions
        #region Sync
        /// <summary>
        /// This method initializes the synchronize functinality only visible when it is run for the second time 
        /// (not the first time after the installation)
        /// </summary>
        public void Sync()
        {
            try
            {
                // Re-entry guard: while a sync is in progress a further call does nothing, so
                // repeated triggers from CheckForForceSync or the timer start only one cycle.
                if (!SyncFlag)
                {
                    CloseOpenedPopups();
                    MainViewModel.Instance.PopupManager.PopupMessage = Resources.THUMBNAILS_FETCHED_MSG;
                    ComponentVisibilityManager.Instance.StudentResourceTabVisibility = false;
                    FiltersViewModel.Instance.FilterCloseBtnVisibility = false;
                    FiltersViewModel.Instance.FilterViewVisibility = false;
                    ComponentVisibilityManager.Instance.PrivacyPolicyViewVisibility = false;

                    if (ComponentVisibilityManager.Instance.BookInfoVisibility)
                    {
                        ComponentVisibilityManager.Instance.BookInfoVisibility = false;
                    }
                    if (ComponentVisibilityManager.Instance.MyResourcesBackButtonVisibility)
                    {
                        ComponentVisibilityManager.Instance.MyResourcesBackButtonVisibility = false;
                    }
                    // SaveSyncFile lets OnSyncComlete write the timestamp file; RevertSync clears
                    // it again.
                    SaveSyncFile = true;
                    SyncFlag = true;
                    BaseUserVM.SynchronizeComplete = false;
                    SelectedSortTypeOnSync = SortType.DATE;
                    // Find returns the first item marked Selected; with none selected the DATE
                    // default set just above is kept.
                    SortItemVM objSelectedSortItem = SortingVM.Instance.Items.Find(objSortItem => objSortItem.Selected);
                    if (objSelectedSortItem != null)
                    {
                        SelectedSortTypeOnSync = objSelectedSortItem.Type;
                    }
                    else
                    {
                        SelectedSortTypeOnSync = SortType.DATE;
                    }
                    ResourceItemVM objSelectedResourceItem = ResourceVM.Instance.Items.Find(objResourceItem => objResourceItem.Selected);
                    if (objSelectedResourceItem != null)
                    {
                        SelectedResourceTypeOnSync = objSelectedResourceItem.Type;
                    }
                    // Subscribers reset their filter view counts before the filters themselves are
                    // cleared below.
                    if (ResetFilterViewCount != null)
                    {
                        ResetFilterViewCount(this, new EventArgs());
                    }
                    MainViewModel.Instance.PopupManager.PopupMessage = Resources.THUMBNAILS_FETCHED_MSG;
                    MainViewModel.Instance.PopupManager.DisplayMessagePopup = true;

                    if (focusControlevent != null)
                    {
                        focusControlevent(this, new EventArgs());
                    }
                    ClearFilters();

                    // Running downloads are cancelled before Reset so the product list is not
                    // reset under an active download.
                    if (ProductsViewModel.Instance.IsAnyDownloadInProgress)
                    {
                        ProductsViewModel.Instance.CancelAllDownloads(false);
                    }
                    ProductsViewModel.Instance.Reset();                    

                    MainViewModel.Instance.PopupManager.PopupMessage = Resources.THUMBNAILS_FETCHED_MSG;
                    MainViewModel.Instance.PopupManager.DisplayMessagePopup = true;
                    // The master key is requested before the login flags and tenant configuration
                    // request that follow.
                    SecurityVM.Instance.GetMasterKey(); 
                    // Only the first non-empty response in this order sets a login flag; for
                    // example, when both ClassLink and Google data are present only
                    // ProcessingClassLinkLogIn is set. A Clever response equal to the literal JSON
                    // with a null CleverResponse is skipped and falls through to the next check.
                    if (!string.IsNullOrEmpty(CommonUtil._strCleverResponseData) && !CommonUtil._strCleverResponseData.Equals("{\"CleverResponse\": null}"))
                    {
                        LoginVM.Instance.ProcessingCleverLogIn = true;
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strClassLinkResponseData))
                    {
                        LoginVM.Instance.ProcessingClassLinkLogIn = true;
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strDRAROVOCleverResponseData))
                    {
                        LoginVM.Instance.ProcessingCleverLogIn = true;
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strSalesForceSSOResponseData))
                    {
                        LoginVM.Instance.ProcessingSalesForceSSOLogIn = true;
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strGoogleResponseData))
                    {
                        LoginVM.Instance.ProcessingGoogleLogIn = true;
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strGarletixResponseData))
                    {
                        LoginVM.Instance.processingGarletixSSO = true;
                    }
                    else if (!string.IsNullOrEmpty(CommonUtil._strTallySSOResponseData))
                    {
                        LoginVM.Instance.ProcessingTallySSOLogIn = true;
                    }
                  
                    // Requests the tenant domain configuration with an empty argument as the last
                    // step of starting the cycle.
                    ServiceManager.Instance.GetTenantDomainConfigInfo("");

                }
            }
            catch (Exception ex)
            {
                // An exception raised after SyncFlag was set leaves the flag set until
                // OnSyncComlete or RevertSync clears it, so later Sync calls stay blocked.
                HandleException.ExceptionLogging(Config.LogFile, "SyncViewModel ==> Sync() ::: " + ex.Message, string.Empty, Config.WriteLog);
            }
        }

        /// <summary>
        /// Raised by Sync on this instance; subscribers reset their filter view counts.
        /// </summary>
        public event EventHandler ResetFilterViewCount;
        /// <summary>
        /// Static event raised by Sync with this instance as sender.
        /// </summary>
        public static event EventHandler focusControlevent;

        /// <summary>
        /// Shows the student resources tab only when the config enables it, the user type is
        /// LEARNER or IND_LEARNER and My Resources is visible, selecting the class resources
        /// sub-tab; every other case hides the tab.
        /// </summary>
        private static void ShowHideStudentResourcesTab()
        {
            string strUserType = LoginVM.Instance.UserTypeInJSON;
            if (Config.StudentResourceTabVisibility)
            {
                if ((strUserType == "LEARNER" || strUserType == "IND_LEARNER") && ComponentVisibilityManager.Instance.MyResourceVisibility)
                {
                    ComponentVisibilityManager.Instance.StudentResourceTabVisibility = true;
                    StudentResourceTabVM.Instance.SharedReourceSelected = false;
                    StudentResourceTabVM.Instance.ClassReourceSelected = true;
                    return;
                }
            }
            ComponentVisibilityManager.Instance.StudentResourceTabVisibility = false;
        }
        /// <summary>
        /// This method finishes the synchronize functionality, saves the sync. time if required and hides the popup message
        /// </summary>
        public void OnSyncComlete(bool bSaveSyncTime)
        {
            // The flag is cleared first, so the steps below and anything they trigger already see
            // that no sync is running.
            SetSyncFlagToFalse();
            // The timestamp is written only when the caller asks for it and Sync set SaveSyncFile;
            // RevertSync clears that field, so a reverted cycle writes nothing.
            if (bSaveSyncTime && SaveSyncFile)
            {
                SaveSyncTime();
            }
            ReaderConfig.Instance.DecideNucleiVisibility();
            ReaderConfig.Instance.FetchLRSDetails();
            PopupViewModel.Instance.HidePopUpMessage();
            ShowHideStudentResourcesTab();
            // Static event raised with null sender and arguments so subscribers can restore focus
            // after the sync.
            if (RevertSyncFocus != null)
            {
                RevertSyncFocus(null, null);
            }
        }

        /// <summary>
        /// Raised with null sender and arguments by CloseOpenedPopups at the start of Sync.
        /// </summary>
        public event EventHandler CloseOpenedPopUps;
        public static event EventHandler RevertSyncFocus;

        /// <summary>
        /// This method creates a new timer object and checks for last sync. based on the event which occured
        /// </summary>
        public void CheckLastSync()
        {
            // The first call creates and starts the timer; later calls stop and start it, which
            // restarts the 500 ms interval instead of adding another handler.
            if (_objLastSyncTimer == null)
            {
                _objLastSyncTimer = new DispatcherTimer();
                _objLastSyncTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                _objLastSyncTimer.Tick += new EventHandler(objDispatcherTimer_Tick);
                _objLastSyncTimer.Start();
            }
            else
            {
                _objLastSyncTimer.Stop();
                _objLastSyncTimer.Start();
            }
        }

        /// <summary>
        /// This method deletes the last sync. file
        /// </summary>
        public void DeleteLastSyncTimeFile()
        {
            // Deletes only when the file exists at the per-user path.
            if (System.IO.File.Exists(Config.SyncTimeFilePath))
            {
                System.IO.File.Delete(Config.SyncTimeFilePath);
            }
        }
        #endregion

        /// <summary>
        /// This method checks the device config and tenant config information and performs Sync() if required
        /// </summary>
        public bool CheckForForceSync()
        {
            // Returns true when any of the four checks called Sync; after the first call the
            // SyncFlag guard makes further calls do nothing.
            bool blnSync = false;
            try
            {
                // The login screen is hidden before any check runs, whatever the outcome.
                LoginVM.Instance.ScreenVisibility = Visibility.Hidden;
                if (string.IsNullOrEmpty(CommonUtil._strDeviceConfigInfo))
                {
                    Instance.Sync();
                    blnSync = true;
                }

                // The empty-string fallback keeps a null config string from reaching the
                // deserializer; a missing result or a code of 0 counts as needing a sync.
                dynamic objDeviceConfig = JsonConvert.DeserializeObject(CommonUtil._strDeviceConfigInfo ?? "");
                if (objDeviceConfig == null || objDeviceConfig.code == 0)
                {
                    Instance.Sync();
                    blnSync = true;
                }

                //For tenant code
                if (string.IsNullOrEmpty(CommonUtil._strTenantConfigInfo))
                {
                    Instance.Sync();
                    blnSync = true;
                }
                
                // The tenant configuration is checked the same way as the device configuration
                // above.
                dynamic objTenantConfig = JsonConvert.DeserializeObject(CommonUtil._strTenantConfigInfo ?? "");
                if (objTenantConfig == null || objTenantConfig.code == 0)
                {
                    Instance.Sync();
                    blnSync = true;
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "SyncVM ==> CheckForForceSync() ::: " + ex.Message, string.Empty, Config.WriteLog);
                // Any exception makes the method return false, even if Sync had already been
                // started by an earlier check.
                blnSync = false;
            }
            return blnSync;
        }

        /// <summary>
        /// This method revert the values of variables which are set in the begin of synchronization. if revert is called at wrong time 
        /// then user will not be authenticated so call it at proper location
        /// </summary>
        private void RevertSync()
        {
            try
            {
                FiltersViewModel.Instance.FilterCloseBtnVisibility = true;
                FiltersViewModel.Instance.FilterViewVisibility = true;
                ComponentVisibilityManager.Instance.PrivacyPolicyViewVisibility = true;
                SaveSyncFile = false;
                SyncFlag = false;
                BaseUserVM.SynchronizeComplete = true;                
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "SyncVM ==> RevertSync() ::: " + ex.Message, string.Empty, Config.WriteLog);
            }
        }


        /// <summary>
        /// Gate for writing the timestamp in OnSyncComlete: set by Sync, cleared by RevertSync.
        /// </summary>
        public bool SaveSyncFile;
        /// <summary>
        /// Routes through the SyncFlag setter so ServiceManager and bindings are updated.
        /// </summary>
        private void SetSyncFlagToFalse()
        {
            SyncFlag = false;
        }

        private void CloseOpenedPopups()
        {
            if (CloseOpenedPopUps != null)
            {
                CloseOpenedPopUps(null, null);
            }
        }

        /// <summary>
        /// This method creates a synchronize file and saves it. This file is used to keep track of the synchronization process
        /// </summary>
        private void SaveSyncTime()
        {
            // Writes the current UTC time as "yyyy/MM/dd HH:mm:ss" using the invariant culture,
            // which is the format CheckForAutoSync splits apart.
            StringBuilder sbSyncTime = new StringBuilder();
            try
            {
                if (!Directory.Exists(Config.UserResourcePath))
                {
                    Directory.CreateDirectory(Config.UserResourcePath);
                }
                // The legacy path is SyncTimeFilePath with the user-name segment removed, dots in
                // the name becoming underscores; for user "a.b" the text "a_b\" is removed. A file
                // found there is moved into the per-user location.
                if (System.IO.File.Exists(Config.SyncTimeFilePath.Replace(System.Environment.UserName.Replace(".", "_") + "\\", "")))
                {
                    // When the two paths differ, the per-user file is deleted first so Move does
                    // not fail on an existing destination.
                    if (Config.SyncTimeFilePath != Config.SyncTimeFilePath.Replace(Environment.UserName.Replace(".", "_") + "\\", ""))
                        DeleteLastSyncTimeFile();
                    System.IO.File.Move(Config.SyncTimeFilePath.Replace(Environment.UserName.Replace(".", "_") + "\\", ""), Config.SyncTimeFilePath);
                }
                sbSyncTime.Append(DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                // Any earlier file is removed so Create starts from an empty file.
                DeleteLastSyncTimeFile();
                using (FileStream fs = System.IO.File.Create(Config.SyncTimeFilePath))
                {
                    // GetBytes returns only the encoded text and no byte-order mark, so the file
                    // holds just the timestamp.
                    Byte[] buffer = new UTF8Encoding(true).GetBytes(sbSyncTime.ToString());
                    fs.Write(buffer, 0, buffer.Length);
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "SyncViewModel ==> SaveSyncTime() ::: " + ex.Message, string.Empty, Config.WriteLog);
            }
        }

        /// <summary>
        /// Each tick stops the timer; it stays stopped while a sync runs, runs the auto-sync check
        /// once the reader update has completed, and otherwise restarts to poll again in 500 ms.
        /// </summary>
        private void objDispatcherTimer_Tick(object sender, EventArgs e)
        {
            _objLastSyncTimer.Stop();
            if (SyncFlag)
            {
                return;
            }
            if (ReaderUpdater.Instance.ReaderUpdateProcessCompleted)
            {
                CheckForAutoSync();
                _objLastSyncTimer.Stop();
            }
            else
            {
                _objLastSyncTimer.Start();
            }
        }

        /// <summary>
        /// This method check for the sync. time file existence and starts the sync. process if the file is not present
        /// </summary>
        private void CheckForAutoSync()
        {
            // Moves a legacy timestamp file into the per-user path, then starts Sync when the
            // stored time is more than 24 hours old; a missing or empty file is only stamped with
            // the current time.
            try
            {
                if (System.IO.File.Exists(Config.SyncTimeFilePath.Replace(Environment.UserName.Replace(".", "_") + "\\", "")))
                {
                    if (!Directory.Exists(Config.UserResourcePath))
                    {
                        Directory.CreateDirectory(Config.UserResourcePath);
                    }
                    // Move throws if the per-user file already exists; the catch below then writes
                    // a fresh timestamp.
                    System.IO.File.Move(Config.SyncTimeFilePath.Replace(Environment.UserName.Replace(".", "_") + "\\", ""), Config.SyncTimeFilePath);
                }
                if (System.IO.File.Exists(Config.SyncTimeFilePath))
                {
                    string strSyncInformation = System.IO.File.ReadAllText(Config.SyncTimeFilePath);
                    if (string.IsNullOrEmpty(strSyncInformation))
                    {
                        SaveSyncTime();
                    }
                    else
                    {
                        // The text is split on the space into date and time, then on '/' and ':'
                        // into year, month, day, hour, minute and second, matching the format
                        // SaveSyncTime writes.
                        string[] strDate = System.IO.File.ReadAllText(Config.SyncTimeFilePath).Split(' ')[0].Split('/');
                        string[] strTime = System.IO.File.ReadAllText(Config.SyncTimeFilePath).Split(' ')[1].Split(':');
                        DateTime objSyncTime = new DateTime(Convert.ToInt32(strDate[0]), Convert.ToInt32(strDate[1]), Convert.ToInt32(strDate[2]),
                            Convert.ToInt32(strTime[0]), Convert.ToInt32(strTime[1]), Convert.ToInt32(strTime[2]));
                        objSyncTime.ToUniversalTime();
                        // The stored values were written from UtcNow, so subtracting them from
                        // UtcNow gives the elapsed time.
                        TimeSpan objTime = DateTime.UtcNow.Subtract(objSyncTime);
                        // Strictly greater than 24 hours: an age of exactly 24 hours does not
                        // trigger a sync.
                        if (objTime.TotalHours > 24)
                        {
                            Sync();
                        }
                    }
                }
                else
                {
                    SaveSyncTime();
                }
            }
            catch (Exception ex)
            {
                // A malformed file is overwritten with the current time, so the next automatic
                // sync waits another 24 hours instead of starting now.
                SaveSyncTime();
                HandleException.ExceptionLogging(Config.LogFile, "SyncViewModel ==> CheckLastSync() ::: " + ex.Message, string.Empty, Config.WriteLog);
            }
        }

        #endregion

        #region clear filter on sync
        /// <summary>
        /// Hides the filter view and its clear-all control, then calls Dispose on the filters view
        /// model; Sync calls this after resetting the filter view counts.
        /// </summary>
        private void ClearFilters()
        {
            FiltersViewModel.Instance.FilterViewVisibility = false;
            FiltersViewModel.Instance.ClearAllVisibility = false;
            FiltersViewModel.Instance.Dispose();
        }
        #endregion
    }
}
