/*
 * Acts as the application-wide root view model: a lazily created singleton whose constructor runs
 * start-up housekeeping, opens the database, loads configuration, and then either sets up an
 * anonymous read-only session or fetches the master key. The housekeeping moves per-user files,
 * restores a database backup, rotates logs and clears old content. Many properties only hand out
 * other classes' shared instances, so views can bind to all of them through this one object. A few
 * field-backed properties raise change notifications for header, loader, lock screen, library and
 * user state. CheckPersistentLogIn is called separately after construction: it reads the saved
 * login file, rewrites it encrypted, copies its values into shared static fields and starts
 * automatic login, or else falls back to a fresh tenant lookup.
 */
#region usings

using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.vm.Analytics;
using evranex.com.magic.vm.externalComponents;
using evranex.com.utils;
using evranex.Properties;
using System.Xml;
using System.Threading;
using evranex.com.magic.backgroundTasks;
using evranex.com.magic.vo;
using evranex.com.magic.vo.backgroundTasks;
using MvvmFoundation.Wpf;
using System.Text;
using System.Collections.Generic;
using System.Windows.Threading;
using evranex.com.magic.config;
using System.Linq;

#endregion

namespace evranex.com.magic.vm
{
    /// <summary>
    /// ViewModel class for the main application window.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Set to true by CheckPersistentLogIn when the saved login text contains a
        /// &lt;PollData&gt; element, which makes it post an upgrade popup; nothing in this class
        /// sets it back to false.
        /// </summary>
        public bool isOldVersioned = false;
        /// <summary>
        /// The only instance of this class
        /// </summary>
        private static MainViewModel _objInstance;

        /// <summary>
        /// MainViewModel constructor.
        /// Private because this class is a singleton.
        /// </summary>
        private MainViewModel()
        {
            // Guards the singleton rule: Instance is the normal path here, and this check makes
            // any second construction fail loudly instead of replacing the shared object.
            if (_objInstance != null)
                throw new InvalidOperationException("MainViewModel can only be instantiated once");

            // Assigned before init() because init reads Instance, for example to set
            // BaseUserManager in read-only mode; without this, that read would find null and start
            // another construction.
            _objInstance = this;

            init();
        }

        /// <summary>
        /// Property to provide access to singleton instance.
        /// </summary>
        public static MainViewModel Instance
        {
            get
            {
                // Lazy creation with no locking: whichever caller reads Instance first builds the
                // object and runs the whole of init() on its own thread.
                if (_objInstance == null)
                    _objInstance = new MainViewModel();
                return _objInstance;
            }
        }

        /// <summary>
        /// AppUpgrade - ViewModel class object property.
        /// </summary>
        public AppUpgrade AppUpgradeVM
        {
            // Like many properties below, this returns another class's shared Instance on every
            // read instead of a stored field, so bindings always reach that single object.
            get
            {
                return AppUpgrade.Instance;
            }
        }

        /// <summary>
        /// ComponentVisibilityManager - class object property.
        /// </summary>
        public ComponentVisibilityManager ComponentVisibilityVM
        {
            get
            {
                return ComponentVisibilityManager.Instance;
            }
        }

        /// <summary>
        /// RecordAudioVM - ViewModel class object property.
        /// </summary>
        public RecordAudioVM RecordAudioVM
        {
            get
            {
                return RecordAudioVM.Instance;
            }
        }

        /// <summary>
        /// ProductsVM - ViewModel class object property.
        /// </summary>
        private ProductsViewModel _objProductsVM;
        /// <summary>
        /// Returns the field filled near the end of init(); it stays null in design mode because
        /// init returns before that step, and it raises no change notification.
        /// </summary>
        public ProductsViewModel ProductsVM
        {
            get
            {
                return _objProductsVM;
            }
        }

        /// <summary>
        /// WebCamVM - WebCamManager object property.
        /// </summary>
        public WebCamManager WebCamVM
        {
            get
            {
                return WebCamManager.Instance;
            }
        }

        /// <summary>
        /// ArchiveManager - ArchiveVM object property.
        /// </summary>
        public ArchiveVM ArchiveManager
        {
            get
            {
                return ArchiveVM.Instance;
            }
        }

        /// <summary>
        /// PopupManager - PopupViewModel object property.
        /// </summary>
        public PopupViewModel PopupManager
        {
            get
            {
                return PopupViewModel.Instance;
            }
        }

        /// <summary>
        /// LoginManager - LoginVM object property.
        /// </summary>
        public LoginVM LoginManager
        {
            get
            {
                return LoginVM.Instance;
            }
        }

        /// <summary>
        /// CollectionsVM - CollectionsViewModel object property.
        /// </summary>
        public CollectionsViewModel CollectionsVM
        {
            get
            {
                return CollectionsViewModel.Instance;
            }
        }

        /// <summary>
        /// AssignmentsManager - AssignmentsVM object property.
        /// </summary>
        public AssignmentsVM AssignmentsManager
        {
            get
            {
                return AssignmentsVM.Instance;
            }
        }

        /// <summary>
        /// AssessmentManager - AssessmentManager object property.
        /// </summary>
        public AssessmentManager AssessmentManager
        {
            get
            {
                return AssessmentManager.Instance;
            }
        }

        /// <summary>
        /// SortManager - SortingVM object property.
        /// </summary>
        public SortingVM SortManager
        {
            get
            {
                return SortingVM.Instance;
            }
        }

        /// <summary>
        /// MultiLanguageVM - MultiLanguageViewModel object property.
        /// </summary>
        public MultiLanguageViewModel MultiLanguageVM
        {
            get
            {
                return MultiLanguageViewModel.Instance;
            }
        }

        /// <summary>
        /// Returns object reference for the current logged in user
        /// </summary>
        private BaseUserVM _objBaseUserVM;
        public BaseUserVM BaseUserManager
        {
            get
            {
                return _objBaseUserVM;
            }

            // Raises change notification so bound views refresh; in read-only mode init assigns an
            // anonymous user through this setter.
            set
            {
                _objBaseUserVM = value;

                RaisePropertyChanged("BaseUserManager");
            }
        }

        /// <summary>
        /// Property to show the loader while browser is navigating from one URL to another.
        /// </summary>
        private bool _bBrowserNavigating;
        public bool ShowBrowerNavigatingLoader
        {
            get
            {
                return _bBrowserNavigating;
            }
            set
            {
                _bBrowserNavigating = value;

                RaisePropertyChanged("ShowBrowerNavigatingLoader");
            }
        }
        /// <summary>
        /// Public field backing LibrarySectionFocusVisibility; writing it directly skips the change
        /// notification that the property setter raises.
        /// </summary>
        public bool _LibraryIsEnabled;
        /// <summary>
        /// Property to enable / disable the full library section based on TCM key in Tenant Config Info
        /// </summary>
       
        public bool LibrarySectionFocusVisibility
        {
            get
            {
                return _LibraryIsEnabled;
            }
            set
            {
                _LibraryIsEnabled = value;

                RaisePropertyChanged("LibrarySectionFocusVisibility");
            }
        }

        /// <summary>
        /// InternalBrowserManager - InternalBrowserManager object property.
        /// </summary>
        public InternalBrowserManager InternalBrowserManager
        {
            get
            {
                return InternalBrowserManager.Instance;
            }
        }

        /// <summary>
        /// PDFManager - PDFManager object property.
        /// </summary>
        public PDFManager PDFManager
        {
            get
            {
                return PDFManager.Instance;
            }
        }

        /// <summary>
        /// VideoManager - VideoManager object property.
        /// </summary>
        public VideoManager VideoManager
        {
            get
            {
                return VideoManager.Instance;
            }
        }

        /// <summary>
        /// MReadManager - MReadManager object property.
        /// </summary>
        public MReadManager mReadManager
        {
            get
            {
                return MReadManager.Instance;
            }
        }

        /// <summary>
        /// AccountPanelManager - AccountPanelManager object property.
        /// </summary>
        public AccountPanelManager AccountPanelVM
        {
            get
            {
                return AccountPanelManager.Instance;
            }
        }

        /// <summary>
        /// SyncViewModel - SyncVM object property.
        /// </summary>
        public SyncVM SyncViewModel
        {
            get
            {
                return SyncVM.Instance;
            }
        }

        /// <summary>
        /// FiltersVM - FiltersViewModel object property.
        /// </summary>
        public FiltersViewModel FiltersVM
        {
            get
            {
                return FiltersViewModel.Instance;
            }
        }

        /// <summary>
        /// ResourceViewModel - ResourceVM object property.
        /// </summary>
        public ResourceVM ResourceViewModel
        {
            get
            {
                return ResourceVM.Instance;
            }
        }

        /// <summary>
        /// Starts collapsed, so the lock screen stays hidden until something sets LockScreen to
        /// another value.
        /// </summary>
        private Visibility _vsbltLockScreen = Visibility.Collapsed;
        public Visibility LockScreen
        {
            get
            {
                return _vsbltLockScreen;
            }
            set
            {
                _vsbltLockScreen = value;
                RaisePropertyChanged("LockScreen");
            }
        }

        /// <summary>
        /// PssVM - PssViewModel object property.
        /// </summary>
        public PssViewModel PssVM
        {
            get
            {
                return PssViewModel.Instance;
            }
        }

        /// <summary>
        /// BookInfoVM - BookInfoViewModel object property.
        /// </summary>
        public BookInfoViewModel BookInfoVM
        {
            get
            {
                return BookInfoViewModel.Instance;
            }
        }

        /// <summary>
        /// LanConfigurationInfoViewModel - LanConfigurationInfoViewModel object property.
        /// </summary>
        public LanConfigurationInfoViewModel LanConfigurationInfoViewModel
        {
            get
            {
                return LanConfigurationInfoViewModel.Instance;
            }
        }

        /// <summary>
        /// StudentResourceVM - StudentResourceTabVM object property.
        /// </summary>
        public StudentResourceTabVM StudentResourceVM
        {
            get
            {
                return StudentResourceTabVM.Instance;
            }
        }

        /// <summary>
        /// Backing field for the window header text; the setter always notifies, even when the
        /// value is unchanged.
        /// </summary>
        private string _strHeaderTitle;
        public string HeaderTitle
        {
            get
            {
                return _strHeaderTitle;
            }

            set
            {
                _strHeaderTitle = value;
                RaisePropertyChanged("HeaderTitle");
            }
        }

        #region Method(s)

        /// <summary>
        /// Initialize main window elements and check for scan folder.
        /// </summary>
        private void init()
        {
            //To solve the migration issue 1.0 to Alpha release
            CopyPersistentFiles();

            // These file steps, like CopyPersistentFiles above, run before the design-mode test,
            // so they also run when the view model is created by a designer.
            ManageLogFiles();
            CheckDbBackUp();
            // LicenseManager.UsageMode reports Designtime when a designer hosts the component; in
            // that case init stops right after recording the flag.
            evranex.com.utils.CommonUtil.DesignMode = System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime;

            if (evranex.com.utils.CommonUtil.DesignMode)
                return;

            // Records the constructing thread's id as the main thread; this is the thread that
            // first read Instance.
            CommonUtil.mainThreadId = Thread.CurrentThread.ManagedThreadId;

            // The database is opened before ApplyCulture, which reads the applied language from
            // it.
            evranex.com.magic.model.DatabaseManager.Instance.OpenConnection();

            Config.Load();

            // Only raises the flag here; reading the file and logging in are left to
            // CheckPersistentLogIn.
            if (System.IO.File.Exists(Config.PersistentLogIn))
            {
                CommonUtil._bPersistentLogIn = true;
            }

            // Read-only mode hides the login screen and installs an anonymous user at once.
            // Otherwise the master key is fetched, and only in that mode are analytics sync,
            // annotation auto-sync and the two service event handlers started further down.
            if (Config.ReadOnlyMode)
            {
                LoginVM.Instance.HideLoginScreen();

                Instance.BaseUserManager = new AnonymousUserVM();
            }
            else
            {
                SecurityVM.Instance.GetMasterKey();
            }

            // Runs after the session branch and before the products view model is fetched, so the
            // old content folder is gone before products load.
            ClearOldContentData();

            _objProductsVM = ProductsViewModel.Instance;

            // Culture is applied after configuration and the database are ready, because both are
            // sources for the language code.
            ApplyCulture();

            // Raises the process-wide limit on concurrent HTTP connections per endpoint to 5 for
            // requests that go through ServicePointManager.
            System.Net.ServicePointManager.DefaultConnectionLimit = 5;

            if (!Config.ReadOnlyMode)
            {
                AnalyticsManager.Instance.StartSynchronizationProcess();

                AnnotationsManager.Instance.StartAutoSyncAnnotations();

                // Handlers are attached with +=; since the constructor guard allows only one init,
                // each handler is attached once.
                evranex.com.magic.model.ServiceManager.Instance.DeleteExpiredProducts += DeleteExpiredProductsFromSystem;

                evranex.com.magic.model.ServiceManager.Instance.OnSynchronizeError += OnSynchronizeError;
            }
        }

        /// <summary>
        /// Copying persistent actions file.
        /// </summary>
        private void CopyPersistentFiles()
        {
            // The old location is the configured path with the user segment removed; dots in the
            // user name become underscores, so for user a.b the text a_b\ is cut out. A file found
            // there is moved into the per-user path, and a failed move, such as when the target
            // already exists, is ignored.
            if (File.Exists(Config.FilterInfo.Replace(Environment.UserName.Replace(".", "_") + "\\", "")))
            {
                try
                {
                    File.Move(Config.FilterInfo.Replace(Environment.UserName.Replace(".", "_") + "\\", ""), Config.FilterInfo);
                }
                catch { }
            }

            // Same move from the shared location to the per-user location for the sync-time file.
            if (File.Exists(Config.SyncTimeFilePath.Replace(Environment.UserName.Replace(".", "_") + "\\", "")))
            {
                try
                {
                    File.Move(Config.SyncTimeFilePath.Replace(Environment.UserName.Replace(".", "_") + "\\", ""), Config.SyncTimeFilePath);
                }
                catch { }
            }

            // Same move for the profile image.
            if (File.Exists(Config.ProfileImagePath.Replace(Environment.UserName.Replace(".", "_") + "\\", "")))
            {
                try
                {
                    File.Move(Config.ProfileImagePath.Replace(Environment.UserName.Replace(".", "_") + "\\", ""), Config.ProfileImagePath);
                }
                catch { }
            }

            // Same move for the teacher profile image; each of the four moves is independent, so
            // one failure does not stop the others.
            if (File.Exists(Config.TeacherProfileImagePath.Replace(Environment.UserName.Replace(".", "_") + "\\", "")))
            {
                try
                {
                    File.Move(Config.TeacherProfileImagePath.Replace(Environment.UserName.Replace(".", "_") + "\\", ""), Config.TeacherProfileImagePath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Checking for database backup incase of previous version of database.
        /// </summary>
        private void CheckDbBackUp()
        {
            try
            {
                // A leftover backup wins over the current database: the current file is deleted,
                // ignoring failure, and the backup is renamed into its place. If that delete
                // failed, File.Move throws because the target exists, and the outer catch logs it
                // and skips the folder cleanup below.
                if (File.Exists(Config.DatabaseBackupPath))
                {
                    if (File.Exists(Config.DatabasePath))
                    {
                        try
                        {
                            File.Delete(Config.DatabasePath);
                        }
                        catch { }
                    }

                    File.Move(Config.DatabaseBackupPath, Config.DatabasePath);
                }

                // Recursively removes a temporary installer folder under the common documents
                // directory when it exists.
                string tempUpgradeFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\CalvivikInstaller";
                if (Directory.Exists(tempUpgradeFolder))
                {
                    Directory.Delete(tempUpgradeFolder, true);
                }
            }
            catch (Exception objException)
            {
                HandleException.ExceptionLogging(
                    Config.LogFile,
                    "MainViewModel :: CheckDbBackUp() " + objException.Message,
                    objException.StackTrace,
                    Config.WriteLog);
            }
        }

        /// <summary>
        /// Managing log file with creation date
        /// </summary>
        private void ManageLogFiles()
        {
            // The folder is found by removing the file name from the full path, e.g.
            // C:\logs\app.txt gives C:\logs\; both backup files live in that same folder.
            string strFolderPath = Path.GetFullPath(Config.LogFile).Replace(Path.GetFileName(Config.LogFile), "");
            string strLogFileBackUpPath = strFolderPath + "LogBackUp.txt";
            string strSapphireLogFileBackUpPath = strFolderPath + "SapphireLogBackUp.txt";

            try
            {
                if (File.Exists(Config.LogFile))
                {
                    DateTime creationTime = File.GetCreationTime(Config.LogFile);
                    TimeSpan result = DateTime.Now.Subtract(creationTime);

                    // Rotation happens only when the main log was created more than 30 days ago.
                    // Each backup is deleted before the move because File.Move cannot overwrite,
                    // so at most one backup of each log is kept.
                    if (result.TotalDays > 30)
                    {
                        if (File.Exists(strSapphireLogFileBackUpPath))
                        {
                            File.Delete(strSapphireLogFileBackUpPath);
                        }

                        // The second log is rotated together with the main one, keyed on the main
                        // log's age rather than its own.
                        if (File.Exists(Config.SapphireLogFilePath))
                        {
                            File.Move(Config.SapphireLogFilePath, strSapphireLogFileBackUpPath);
                        }

                        if (File.Exists(strLogFileBackUpPath))
                        {
                            File.Delete(strLogFileBackUpPath);
                        }

                        File.Move(Config.LogFile, strLogFileBackUpPath);
                    }
                }
            }
            catch (Exception objException)
            {
                HandleException.ExceptionLogging(Config.LogFile, "MainViewModel :: ManageLogFiles() " + objException.Message, objException.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Set selected language locale and application culture
        /// </summary>
        private void ApplyCulture()
        {
            // Starts empty; if neither the database nor Config.Locale supplies a code, CultureInfo
            // is built from the empty string, which is the invariant culture.
            string strLanguageCode = string.Empty;

            DataSet datasetLanguage = DatabaseManager.Instance.FetchAppliedLanguage();

            if ((datasetLanguage != null) && (datasetLanguage.Tables.Count > 0))
            {
                // Each row of the LanguageApplied table overwrites the code, so with several rows
                // the last row's Name wins.
                DataRowCollection drcEntries = datasetLanguage.Tables["LanguageApplied"].Rows;
                foreach (DataRow drGroup in drcEntries)
                {
                    strLanguageCode = drGroup["Name"].ToString();
                }
            }

            // Config.Locale is only a fallback, used when the database gave no language.
            if (!(string.IsNullOrEmpty(Config.Locale)) && (string.IsNullOrEmpty(strLanguageCode)))
            {
                strLanguageCode = Config.Locale;
            }

            // Lower-casing, e.g. EN-US to en-us, still resolves the same culture; UI and
            // formatting cultures are set only on the current thread.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(strLanguageCode.ToLower());
            Thread.CurrentThread.CurrentCulture = new CultureInfo(strLanguageCode.ToLower());
        }

        /// <summary>
        /// Read the local server content configuration.
        /// </summary>
        private void GetLocalServerContentDetail()
        {
            // Passes the LAN configuration instance to its own reader so the local server content
            // settings are loaded before login data is restored.
            LanConfigurationInfoViewModel.Instance.ReadLanConfigurationFile(LanConfigurationInfoViewModel.Instance);
        }
        /// <summary>
        /// To checking for the Presistant Login
        /// </summary>
        public void CheckPersistentLogIn()
        {
            // Three outcomes: a readable saved login restores state and logs in automatically; an
            // empty or unreadable file, or no file at all, hides the LAN panel and starts a fresh
            // tenant lookup.
            string strPersistFile = Config.PersistentLogIn;

            if (File.Exists(strPersistFile))
            {
                HandleException.ExceptionLogging(Config.LogFile, "Persitent Phase1","Start", Config.WriteLog);
             
                // LAN configuration is read before the login data, ahead of any call that might
                // use local server settings.
                GetLocalServerContentDetail();

                string resolved = string.Empty;

                // The file may hold either plain XML or text that this method encrypted earlier.
                string raw = File.ReadAllText(strPersistFile);

                if (!string.IsNullOrEmpty(raw))
                {
                    XmlDocument doc = new XmlDocument();
                    try
                    {
                        // Content that parses as XML is used as-is; any parse failure is taken to
                        // mean the file is encrypted, and it is decrypted with the fixed key and
                        // IV strings that are also used for writing below.
                        doc.LoadXml(raw);

                        resolved = raw;
                    }
                    catch (Exception ex)
                    {
                        resolved = CommonUtil.DecryptString(raw, "PERSISTENT_LOGIN_KEY_PLACEHOLDER", "IV_PLACEHOLDER16");
                    }
                }

                // An empty file, or an empty result from decryption, leads to the else branch
                // instead of auto-login.
                if (!string.IsNullOrEmpty(resolved))
                {
                    // The file is rewritten in encrypted form every time, so a plain-XML file
                    // becomes encrypted after the first read; StreamWriter replaces the previous
                    // content.
                    TextWriter writer = new StreamWriter(strPersistFile);

                    if (resolved.Contains("<PollData>")) //Old XML version 1.17 will be having this string
                    {
                        HandleException.ExceptionLogging(Config.LogFile, "Persitent OLD", "1.17 entry", Config.WriteLog);
                        isOldVersioned = true;
                    }
                    writer.Write(CommonUtil.EncryptString(resolved, "PERSISTENT_LOGIN_KEY_PLACEHOLDER", "IV_PLACEHOLDER16"));
                    writer.Close();

                    // These flags are set before parsing: the sync file is not saved, the bundle
                    // download counts as complete, and persistent login is marked on.
                    SyncVM.Instance.SaveSyncFile = false;

                    NucleiBundleVM.Instance.NucleiBundleDownloadProcessComplete = true;

                    CommonUtil._bPersistentLogIn = true;

                    XmlTextReader reader = new XmlTextReader(new StringReader(resolved));

                    // Whitespace nodes are skipped so the loops below meet only elements, text and
                    // end tags.
                    reader.WhitespaceHandling = WhitespaceHandling.None;

                    //Reading the XML and filling the data for auto login
                    reader.Read();
                    // After the first Read the reader is at the root; the inner Read moves to its
                    // first child, and each ReadElementString consumes one child and moves on, so
                    // the inner loop ends at the root's end tag.
                    while (!reader.EOF)
                    {
                        try
                        {
                            HandleException.ExceptionLogging(Config.LogFile, "Persitent Phase2", "Start", Config.WriteLog);
                            // If no start element is found, the method returns here, before any of
                            // the login steps below.
                            if (!reader.IsStartElement())
                            {
                                return;
                            }

                            reader.Read();
                            // Keeps reading while the reader sits on a child element; the end tag
                            // of the root stops the loop.
                            while (reader.NodeType == XmlNodeType.Element && reader.NodeType != XmlNodeType.EndElement)
                            {
                                try
                                {
                                    HandleException.ExceptionLogging(Config.LogFile, "Persitent Phase3", "Start", Config.WriteLog);
                                    string elementName = reader.Name;
                                    // ReadElementString returns the element's text and moves past
                                    // its end tag; an exception for one element is swallowed by
                                    // the empty catch.
                                    string elementData = reader.ReadElementString(elementName);

                                    // Element names are compared in lower case, so UserName and
                                    // username match; unknown names are read and dropped, and a
                                    // repeated name overwrites the earlier value.
                                    switch (elementName.ToLower())
                                    {
                                        case "username":
                                            LoginManager.UserName = elementData;
                                            break;

                                        case "password":
                                            LoginManager.Password = elementData;
                                            break;

                                        case "accessibility":
                                            // Any value containing True, case-sensitive, turns
                                            // accessibility on; anything else turns it off.
                                            ComponentVisibilityManager.Instance.Accessibility = elementData.Contains("True");
                                            break;

                                        case "deviceconfiginfo":
                                            // This and the following cases copy raw response
                                            // strings into static CommonUtil fields that other
                                            // classes share.
                                            CommonUtil._strDeviceConfigInfo = elementData;
                                            break;

                                        case "tenantconfiginfo":
                                            CommonUtil._strTenantConfigInfo = elementData;
                                            break;

                                        case "userdetails":
                                            CommonUtil._strUserDetails = elementData;
                                            break;

                                        case "externallinkinfo":
                                            CommonUtil._strExternalLinkInfo = elementData;
                                            break;

                                        case "productlist":
                                            CommonUtil._strProducts = elementData;
                                            break;

                                        case "notifications":
                                            CommonUtil._strNotificationsResponse = elementData;
                                            break;

                                        case "assessmentassignmentcount":
                                            CommonUtil._strAssessmentAssignmentCountResponse = elementData;
                                            break;

                                        case "cleverdata":
                                            CommonUtil._strCleverResponseData = elementData;
                                            break;

                                        case "tcmcleverdata":
                                            CommonUtil._strTCMCleverResponseData = elementData;
                                            break;

                                        case "salesforcedata":
                                            CommonUtil._strSalesForceSSOResponseData = elementData;
                                            break;

                                        case "googledata":
                                            CommonUtil._strGoogleResponseData = elementData;
                                            break;
                                        case "garletixdata":
                                            CommonUtil._strGarletixResponseData = elementData;
                                            break;
                                        case "tallydata":
                                            CommonUtil._strTallySSOResponseData = elementData;
                                            break;
                                        default:

                                            break;

                                    }
                                }
                                catch
                                {

                                }
                            }
                            
                        }
                        catch
                        {

                        }
                        // The reader is closed inside the outer loop, right after the first pass
                        // over the root's children, and the login steps follow in that same pass.
                        reader.Close();
                        // The popup text is set through the dispatcher so the bound property
                        // changes on the UI thread; Invoke waits until that is done.
                        if (Instance.isOldVersioned) {
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                PopupViewModel.Instance.PopupMessage = "app is upgrading on window activated";
                            }
                               ));
                        }
                        // Tenant domain and module config are rebuilt from the restored static
                        // strings, manual login is disabled, and only then does the persistent
                        // login run, followed by the reader config.
                        LoginVM.Instance.PopulateTenantDomainConfigInfo();
                        LoginVM.Instance.PopulateTenantModuleConfigInfo();

                        LoginVM.Instance.AllowLogin = false;

                        LoginVM.Instance.PersistentLogIn();

                        ReaderConfig.Instance.ReadReaderConfig();
                    }
                }
                else
                {
                    // Fallback when the saved file gives nothing usable: hide the LAN panel, allow
                    // the sync file to be saved, show the waiting text, request the tenant domain
                    // config with an empty argument, and write an updated LAN configuration file.
                    LanConfigurationInfoViewModel.Instance.Visibility = false;
                    SyncVM.Instance.SaveSyncFile = true;
                    LoginVM.Instance.LogingInText = "Please Wait...";

                    ServiceManager.Instance.GetTenantDomainConfigInfo("");

                    LanConfigurationInfoViewModel.CreateUpdatedUserLanConfigurationFile(LanConfigurationInfoViewModel.Instance);
                }
            }
            else
            {
                // Same fallback as above when no saved login file exists.
                LanConfigurationInfoViewModel.Instance.Visibility = false;
                SyncVM.Instance.SaveSyncFile = true;
                LoginVM.Instance.LogingInText = "Please Wait...";

                ServiceManager.Instance.GetTenantDomainConfigInfo("");

                LanConfigurationInfoViewModel.CreateUpdatedUserLanConfigurationFile(LanConfigurationInfoViewModel.Instance);
            }
        }

        /// <summary>
        /// Error event listener for Service Manager
        /// </summary>
        /// <param name="sender">Instance of the object from which this event is dispatched.</param>
        /// <param name="e">Argument holding the error object.</param>
        private void OnSynchronizeError(object sender, SynchronizeErrorEventArgs e)
        {
            // Shows the service's synchronization error message directly to the user.
            CommonUtil.ShowMessage(e.Message);
        }

        /// <summary>
        /// calling DeleteExpiredProduct
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteExpiredProductsFromSystem(object sender, EventArgs e)
        {
            // Expired-product cleanup uses the server's date rather than the local clock, together
            // with the product and thumbnail folders, and hands the work to the shared
            // DeleteExpiredProducts task with a null second argument.
            DeleteExpiredProductsTaskVO vo = new DeleteExpiredProductsTaskVO();

            vo.SystemDate = ServiceManager.Instance.GetServerDate();
            vo.ProductPath = Config.ProductLocalFilePath;
            vo.ThumbnailPath = Config.GridThumbnailPath;

            DeleteExpiredProducts.Instance.StartTask(vo, null);
        }

        //V1.1
        /// <summary>
        /// Delete files which are no more required in EvraNex 1.1 version.
        /// </summary>
        private void ClearOldContentData()
        {
            try
            {
                // Deletes each top-level file one by one, ignoring failures, then the whole
                // directory recursively; a failure there is also ignored, so start-up goes on.
                DirectoryInfo directory = new DirectoryInfo(Config.EvraNexContent);

                if (directory.Exists)
                {
                    foreach (FileInfo file in directory.GetFiles())
                    {
                        try
                        {
                            File.Delete(file.FullName);
                        }
                        catch { }
                    }

                    directory.Delete(true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a numbered list under the localized heading, e.g. A and B give the heading, a
        /// blank line, then 1. A and 2. B on their own lines; an empty list shows only the heading.
        /// </summary>
        public void ShowProductResourcesLockedMessage(List<string> lstAppNames)
        {
            StringBuilder sbMessage = new StringBuilder();
            sbMessage.Append(Resources.PRODUCTS_RESOURCES_LOCKED);
            sbMessage.Append(Environment.NewLine);

            int iProducts = 0;
            foreach (string strPName in lstAppNames)
            {
                iProducts++;
                sbMessage.Append(Environment.NewLine);
                sbMessage.Append(iProducts);
                sbMessage.Append(". ");
                sbMessage.Append(strPName);
            }

            CommonUtil.ShowMessage(sbMessage.ToString());
        }

        /// <summary>
        /// External App 
        /// To create dummy product for help book
        /// </summary>
        public void LoadHelpBook()
        {
            try
            {
                // Builds an in-memory product entry for help instead of loading one; the fixed ID
                // help and the external app type mark it.
                Product objHelpProduct = new Product();
                objHelpProduct.ID = "help";
                objHelpProduct.Name = " Help";
                objHelpProduct.ThumbnailHeight = 170;
                objHelpProduct.ThumbnailWidth = 136;
                objHelpProduct.IsArchivable = false;
                objHelpProduct.IsProductExtracted = false;
                objHelpProduct.IsDownloaded = true;
                objHelpProduct.Type = ProductType.EXTERNAL_APP;
                objHelpProduct.ShowReadingLevelInfo = false;
                objHelpProduct.CollectionChangable = false;
                // The modification date is set 100 years from now in the invariant yyyy/MM/dd
                // HH:mm:ss.fff format, so it compares later than any current timestamp in that
                // format.
                objHelpProduct.ModifiedDate = DateTime.Now.AddYears(100).ToString("yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

                // Added through the products view model set in init; any exception from building
                // or adding is logged, not rethrown.
                _objProductsVM.AddProduct(objHelpProduct);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(
                    Config.LogFile,
                    "LoadHelpBook() " + ex.Message,
                    ex.StackTrace,
                    Config.WriteLog);
            }
        }

        /// <summary>
        /// To ensure the availability of internet
        /// </summary>
        /// <returns> true if internet available, false otherwise</returns>
        public bool PingNetwork()
        {
            try
            {
                // Only a DNS lookup of Config.PingHost: success means the name resolved, possibly
                // from a cache, not that the host answers; any exception returns false.
                System.Net.Dns.GetHostEntry(Config.PingHost);
                return true;
            }
            catch (Exception eX)
            {
                return false;
            }
        }

        #endregion #region Method(s)
    }
}
