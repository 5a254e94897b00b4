using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using evranex.com.magic.enums;

namespace evranex.com.magic.config
{
    /// <summary>The program's settings: paths under one data folder, server URL templates, feature flags and the tenant's UI configuration.</summary>
    public static class Config
    {
        #region Fields

        /// <summary>The platform's folder separator ("\" on Windows).</summary>
        private static readonly string S = Path.DirectorySeparatorChar.ToString();

        /// <summary>
        /// Set only through DataFolder, so it always ends with exactly one separator.
        /// </summary>
        private static string _strDataFolder;

        /// <summary>Sign-in and lookup addresses read from App.config by Load(); null means the default built from ServerURL.</summary>
        private static string _strConfigServerURL, _strClassLinkURL, _strCleverURL, _strDRAROVOCleverURL, _strGoogleLoginURL, _strSalesForceSSOURL;
        private static string _strTallyURL;

        #endregion

        #region Constructor

        /// <summary>Takes the data folder from App.config ("DataFolder"), else %ProgramData%\Magic, so that every path is valid before Load().</summary>
        static Config()
        {
            // All static initializers (S, ApplicationName) run before this body, so both are set
            // here.
            string strFolder = ConfigurationManager.AppSettings["DataFolder"];
            // Example: "C:\ProgramData" + "\" + "Magic", and the setter adds "\", giving
            // "C:\ProgramData\Magic\".
            DataFolder = string.IsNullOrEmpty(strFolder) ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + S + ApplicationName : strFolder;
        }

        #endregion

        #region Settings

        /// <summary>Base URL of the content server, ending with "/" (App.config "ServerURL"); empty until Load().</summary>
        public static string ServerURL { get; set; } = "";
        /// <summary>Tenant name (App.config, then the tenant configuration).</summary>
        public static string Tenant { get; set; } = "";
        /// <summary>Application id sent for the tenant's module configuration.</summary>
        public static string AppID { get; set; } = "";
        /// <summary>Device type sent with analytics and download reports.</summary>
        public static string DeviceType { get; set; } = "desktop";
        /// <summary>Company name the user looked up.</summary>
        public static string CompanyName { get; set; }
        /// <summary>The tenant's web domain, ending with "/" (set from the tenant configuration).</summary>
        public static string DomainURL { get; set; } = "";
        /// <summary>Content path of a LAN content server (none by default).</summary>
        public static string LocalContentPath { get; set; } = "";
        /// <summary>Host whose name lookup tells that the network is up (App.config "PingHost"; on a live install: www.google.com).</summary>
        public static string PingHost { get; set; } = "127.0.0.1";
        public static string ApplicationName { get; } = "Magic";
        public static string SupportEmail { get; } = "support@magic.example";
        /// <summary>Culture used when the user chose no language.</summary>
        public static string Locale { get; } = "en-US";
        /// <summary>Appended after the tenant in the assessment landing-page parameters.</summary>
        public static string AssessmentSuffix { get; } = "|assessment=true";
        public static string GoogleLoginClientID { get; } = "magic-desktop";
        public static string GoogleLoginResponseType { get; } = "code";
        public static string SalesForceSSOClientID { get; } = "magic-desktop";
        public static string SalesForceSSOResponseType { get; } = "code";
        public static ApplicationSecurityType ApplicationSecurityType { get; set; } = ApplicationSecurityType.AES;

        #endregion

        #region Paths

        /// <summary>Folder holding every data file, ending with a separator (created by its first writer: the database, the log).</summary>
        public static string DataFolder
        {
            get { return _strDataFolder; }
            // Example: "D:\data//" and "D:\data" both become "D:\data\". A null value throws here.
            set { _strDataFolder = value.TrimEnd('\\', '/') + S; }
        }

        /// <summary>Folder of the program's executable (no trailing separator).</summary>
        public static string ApplicationPath => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        /// <summary>
        /// DataFolder already ends with a separator, so file names are appended directly.
        /// </summary>
        public static string DatabasePath => DataFolder + "Magic.db";
        /// <summary>The copy SecurityVM keeps while re-keying; restored over the database at the next start.</summary>
        public static string DatabaseBackupPath => DatabasePath + "bckup";
        public static string LogFile => DataFolder + "Log.txt";
        public static string SapphireLogFilePath => DataFolder + "SapphireLog.txt";
        public static string TenantInfo => DataFolder + "TenantInfo.json";
        public static string LANContentServerFilePath => DataFolder + "LANConfiguration.txt";
        /// <summary>Download folder of Nuclei bundles (callers add "\Nuclei"); removed at start.</summary>
        public static string EvraNexContent => DataFolder + "EvraNexContent";
        /// <summary>
        /// Folder paths that end with S take file names directly; those without one need the
        /// separator added by the caller.
        /// </summary>
        public static string ProductLocalFilePath => DataFolder + "Products" + S;
        /// <summary>Where product zips are extracted (each holds an &lt;ID&gt; folder).</summary>
        public static string ProductUnzipPath => ProductLocalFilePath;
        public static string ProductSessionDataPath => DataFolder + "ProductSessionData" + S;
        public static string GridThumbnailPath => DataFolder + "Thumbnails" + S;
        public static string ReaderThemePath => DataFolder + "ReaderThemes" + S;
        public static string ReaderConfigFilePath => DataFolder + "ReaderConfig" + S;
        /// <summary>The Sapphire reader's folder; its parent holds reader.zip.</summary>
        public static string MreadReaderPath => DataFolder + "Readers" + S + "sapphire";
        public static string NucleiBundlePath => DataFolder + "NucleiBundles" + S;
        public static string AttachmentsFolder => DataFolder + "Attachments" + S;
        /// <summary>Folder of the webcam picture to upload (callers add "\file").</summary>
        public static string UserProfileImage => DataFolder + "UserProfileImage";
        /// <summary>HTML audio player shipped with the program.</summary>
        public static string AudioPlayerPath => ApplicationPath + S + "AudioPlayer" + S + "index.html";
        /// <summary>The program's help page, opened by the Help tile.</summary>
        public static string HelpPath => ApplicationPath + S + "Help" + S + "index.html";
        /// <summary>The Windows user's folder: &lt;data&gt;Users\&lt;user name with . as _&gt;\ (callers strip "&lt;user&gt;\" to find pre-per-user files).</summary>
        public static string UserResourcePath => DataFolder + "Users" + S + Environment.UserName.Replace(".", "_") + S;
        /// <summary>
        /// UserResourcePath is rebuilt on every read, so these per-user paths follow the current
        /// Windows account.
        /// </summary>
        public static string FilterInfo => UserResourcePath + "FilterInfo.json";
        public static string SyncTimeFilePath => UserResourcePath + "SyncTime.txt";
        public static string PersistentLogIn => UserResourcePath + "PersistentLogIn.dat";
        public static string WhiteListPath => UserResourcePath + "WhiteList.json";
        public static string ProfileImagePath => UserResourcePath + "ProfileImage.png";
        public static string TeacherProfileImagePath => UserResourcePath + "TeacherProfileImages" + S;

        #endregion

        #region URLs

        /// <summary>ServerURL + "api/" + strPath.</summary>
        private static string Api(string strPath) => ServerURL + "api/" + strPath;

        /// <summary>Host of the company lookup (App.config "ConfigServerURL", else ServerURL).</summary>
        public static string ConfigServerURL => _strConfigServerURL ?? ServerURL;
        /// <summary>
        /// Every URL property is rebuilt on each read, so it follows later changes to ServerURL.
        /// Before Load() they give relative "api/…" strings. Bracketed tokens stay as written,
        /// since nothing in this class substitutes them.
        /// </summary>
        public static string AdminURL => Api("AdminURL?tenant=[TENANT]");
        public static string StudentPortalURLBase => Api("StudentPortalURLBase");
        /// <summary>Home page of the xAPI actor account (callers add "/tenant=").</summary>
        public static string TeacherProductActivationURL => Api("TeacherProductActivationURL");
        public static string DownloadCompeteStatusURL => Api("DownloadCompeteStatusURL");
        public static string ReaderThemeDownloadURL => Api("ReaderThemeDownloadURL?tenant=[TENANT]&readerThemeId=[READER_THEME_ID]");
        public static string ProductResourceUploadURL => Api("ProductResourceUploadURL?" + RESOURCE_QUERY);
        public static string ProductResourceTeacherSubmissionUploadURL => Api("ProductResourceTeacherSubmissionUploadURL?" + RESOURCE_QUERY + "&hotSpotId=[HOT_SPOT_ID]&status=[STATUS]");
        public static string ProductResourceDeleteURL => Api("ProductResourceDeleteURL?" + RESOURCE_QUERY);
        public static string ProductResourceTeacherSubmissionURL => Api("ProductResourceTeacherSubmissionURL?" + RESOURCE_QUERY + "&hotSpotId=[HOT_SPOT_ID]");
        public static string UploadProfileImageURL => Api("UploadProfileImageURL?tenant=[TENANT]&userName=[USERNAME]");
        /// <summary>Profile picture (callers add "?tenant=…").</summary>
        public static string ProfileURL => Api("ProfileURL");
        public static string PssValidataURL => Api("PssValidataURL?toolId=[TOOLID]&token=[TOKEN]");
        public static string GetPssURL => Api("GetPssURL?toolId=[TOOLID]&token=[TOKEN]");
        public static string SavePssUrl => Api("SavePssUrl");
        public static string ExternalURL => Api("ExternalURL?token=[TOKEN]&productId=[PRODUCT_ID]");
        public static string LTIToolURL => Api("LTIToolURL?productId=[PRODUCT_ID]&token=[TOKEN]");
        /// <summary>Base of the Nuclei module paths the server lists.</summary>
        public static string NucleiServerURL => ServerURL + "files/nuclei/";
        /// <summary>
        /// An App.config value replaces the whole URL, query included; the placeholders exist only
        /// in the default.
        /// </summary>
        public static string CleverURL => _strCleverURL ?? Api("CleverURL?redirect_uri=[REDIRECT_URI]");
        public static string CleverRedirectURI => Api("CleverRedirectURI");
        public static string DRAROVOCleverURL => _strDRAROVOCleverURL ?? Api("DRAROVOCleverURL?redirect_uri=" + CleverRedirectURI);
        public static string ClassLinkURL => _strClassLinkURL ?? Api("ClassLinkURL?scope=full&redirect_uri=" + Uri.EscapeDataString(Api("ClassLinkRedirectURL")) + "&client_id=magic-desktop&response_type=code");
        public static string GoogleLoginURL => _strGoogleLoginURL ?? Api("GoogleLoginURL?" + SSO_QUERY);
        public static string GoogleLoginRedirectURL => Api("GoogleLoginRedirectURL");
        public static string SalesForceSSOURL => _strSalesForceSSOURL ?? Api("SalesForceSSOURL?" + SSO_QUERY);
        public static string SalesForceSSORedirectURL => Api("SalesForceSSORedirectURL");
        /// <summary>Tally's sign-in page; its redirect_uri receives the code.</summary>
        public static string TallyURL => _strTallyURL ?? Api("TallyURL?redirect_uri=" + Api("SignInDone"));

        /// <summary>
        /// Shared by the four ProductResource URLs, so changing it changes all of them. Constants
        /// may be used above their declaration.
        /// </summary>
        private const string RESOURCE_QUERY = "token=[TOKEN]&productId=[PRODUCTID]&objectId=[OBJECT_ID]&pageTitle=[PAGE_TITLE]&resourceType=[RESOURCE_TYPE]&action=[ACTION]";
        /// <summary>
        /// Shared by the Google and Salesforce default sign-in URLs.
        /// </summary>
        private const string SSO_QUERY = "redirect_uri=[REDIRECT_URI]&response_type=[RESPONSE_TYPE]&client_id=[CLIENT_ID]";

        #endregion

        #region Flags

        /// <summary>
        /// Passed to HandleException.ExceptionLogging as its write switch (see FileDeleter).
        /// </summary>
        public static bool WriteLog { get; set; } = true;
        /// <summary>Not-for-resale mode: no login, content and key from the local store (App.config "ReadOnlyMode", read by Load()).</summary>
        public static bool ReadOnlyMode { get; set; }
        /// <summary>
        /// Load() does not read this one, so it keeps its default unless code sets it.
        /// </summary>
        public static bool ReadOnlyModeDebug { get; set; }
        public static bool AnalyticsEnabled { get; set; } = true;
        public static bool MReadOfflineEnabled { get; set; } = true;
        public static bool ContentUpdateNotification { get; set; } = true;
        public static bool AllowGetWhiteListURLS { get; set; } = true;
        public static bool AppUpgradeAvailable { get; set; } = true;
        public static bool StudentResourceTabVisibility { get; set; } = true;
        public static bool TitleAuthorVisbility { get; set; } = true;
        public static bool _bCampionLogInVisibility;
        /// <summary>Set by the tenant's header configuration.</summary>
        public static bool ShowSync { get; set; } = true;
        public static bool AnalyticsButtonVisibility { get; set; } = true;
        public static bool AccountPanelVisibility { get; set; }
        public static bool AdminButtonVisible { get; set; }
        public static bool AssessmentButtonVisibility { get; set; }
        public static bool TeacherNotificationsAvailable { get; set; }
        /// <summary>Set by LoginVM from the role and the resource tabs.</summary>
        public static bool ResourceButtonVisbility { get; set; }
        /// <summary>Nuclei licence of the user (ReaderConfig).</summary>
        public static bool NucleiBundleAccess { get; set; }
        /// <summary>The tenant allows Nuclei bundles (module configuration).</summary>
        public static bool NucleiBundleDownload { get; set; }
        /// <summary>Nuclei download allowed for the logged-in role (LoginVM).</summary>
        public static bool AllowNucleiBundleDownload { get; set; }
        /// <summary>Audio recordings are synchronised (reader configuration).</summary>
        public static bool SyncProductResources { get; set; }
        /// <summary>
        /// Always set together with SyncProductResources by UpdateSyncProductResourcesStatus.
        /// </summary>
        public static bool SyncProductResourcesTeacherSubmission { get; set; }

        #endregion

        #region Role permissions

        /// <summary>Analytics button per role (learners: the tenant's student analytics option).</summary>
        public static bool AnalyticsButtonVisibilityLearner { get; set; }
        /// <summary>
        /// Written together with AnalyticsButtonVisibilityLearner from the single student analytics
        /// option.
        /// </summary>
        public static bool AnalyticsButtonVisibilityIndLearner { get; set; }
        /// <summary>
        /// No method in this class changes the flags of these roles, so they keep these defaults
        /// unless set elsewhere.
        /// </summary>
        public static bool AnalyticsButtonVisibilityTeacher { get; set; } = true;
        public static bool AnalyticsButtonVisibilityIndTeacher { get; set; } = true;
        public static bool AnalyticsButtonVisibilitySchoolAdmin { get; set; } = true;
        public static bool AnalyticsButtonVisibilityDistrictAdmin { get; set; } = true;
        public static bool AnalyticsButtonVisibilitySuperAdmin { get; set; } = true;
        public static bool AnalyticsButtonVisibilitySuperPublisher { get; set; } = true;
        public static bool AnalyticsButtonVisibilityPublisher { get; set; } = true;
        public static bool AnalyticsButtonVisibilityMagicSuperAdmin { get; set; } = true;
        public static bool AnalyticsButtonVisibilityContentAuthor { get; set; } = true;
        public static bool AnalyticsButtonVisibilityCustomerCare { get; set; } = true;
        public static bool AnalyticsButtonVisibilityReportViewer { get; set; } = true;
        /// <summary>
        /// Parent, e-commerce and individual users start without the analytics button.
        /// </summary>
        public static bool AnalyticsButtonVisibilityParent { get; set; }
        public static bool AnalyticsButtonVisibilityEcomUser { get; set; }
        public static bool AnalyticsButtonVisibilityIndUser { get; set; }

        /// <summary>Nuclei bundle download per role (all roles that open content).</summary>
        public static bool NucleiBundleDownloadLearner { get; set; } = true;
        /// <summary>
        /// No method in this class changes these role flags.
        /// </summary>
        public static bool NucleiBundleDownloadIndLearner { get; set; } = true;
        public static bool NucleiBundleDownloadTeacher { get; set; } = true;
        public static bool NucleiBundleDownloadIndTeacher { get; set; } = true;
        public static bool NucleiBundleDownloadSchoolAdmin { get; set; } = true;
        public static bool NucleiBundleDownloadDistrictAdmin { get; set; } = true;
        public static bool NucleiBundleDownloadSupAdmin { get; set; } = true;
        public static bool NucleiBundleDownloadSupPublisher { get; set; } = true;
        public static bool NucleiBundleDownloadPublisher { get; set; } = true;
        public static bool NucleiBundleDownloadMagicSuperAdmin { get; set; } = true;
        public static bool NucleiBundleDownloadContentAuthor { get; set; } = true;
        public static bool NucleiBundleDownloadCustomerCare { get; set; } = true;
        public static bool NucleiBundleDownloadReportViewer { get; set; } = true;
        public static bool NucleiBundleDownloadParent { get; set; } = true;
        public static bool NucleiBundleDownloadEcomUser { get; set; } = true;
        public static bool NucleiBundleDownloadIndUser { get; set; } = true;

        #endregion

        #region Load and updates

        /// <summary>Reads App.config appSettings: ServerURL (default http://127.0.0.1:8085/), Tenant, AppID, DeviceType, PingHost and the sign-in/lookup hosts.</summary>
        public static void Load()
        {
            NameValueCollection objSettings = ConfigurationManager.AppSettings;
            // The local default applies only when the key is missing. A key present but empty
            // stays "".
            string strServerURL = objSettings["ServerURL"] ?? "http://127.0.0.1:8085/";
            ServerURL = strServerURL.Length == 0 || strServerURL.EndsWith("/") ? strServerURL : strServerURL + "/";
            // The ?? keeps the current value only when the key is missing; an empty value
            // overwrites it with "".
            Tenant = objSettings["Tenant"] ?? Tenant;
            AppID = objSettings["AppID"] ?? AppID;
            DeviceType = objSettings["DeviceType"] ?? DeviceType;
            // Any value other than "true" in any case sets false, including a missing key, so each
            // Load() resets the flag.
            ReadOnlyMode = "true".Equals(objSettings["ReadOnlyMode"], StringComparison.OrdinalIgnoreCase);
            PingHost = objSettings["PingHost"] ?? PingHost;
            // Setting() turns empty values into null, so the ?? fallbacks in the URL properties
            // apply to blank entries as well.
            _strConfigServerURL = Setting(objSettings, "ConfigServerURL");
            _strClassLinkURL = Setting(objSettings, "ClassLinkURL");
            _strCleverURL = Setting(objSettings, "CleverURL");
            _strDRAROVOCleverURL = Setting(objSettings, "DRAROVOCleverURL");
            _strGoogleLoginURL = Setting(objSettings, "GoogleLoginURL");
            _strSalesForceSSOURL = Setting(objSettings, "SalesForceSSOURL");
            _strTallyURL = Setting(objSettings, "TallyURL");
        }

        /// <summary>The setting's value, or null when it is missing or empty.</summary>
        private static string Setting(NameValueCollection objSettings, string strKey)
        {
            string strValue = objSettings[strKey];
            return string.IsNullOrEmpty(strValue) ? null : strValue;
        }

        /// <summary>Applies the tenant's domain configuration: its web domain (http or https) and its name.</summary>
        public static void UpdateTenantDomainConfigInfo(string tenantPrimaryDomain, string homeWorkS3Path, string consumerKey, string tenantName,
            string nucleiDomain, bool httpsEnabled, bool studentPortalV2Enabled, object contentMetaFilterList)
        {
            DomainURL = (httpsEnabled ? "https://" : "http://") + tenantPrimaryDomain + "/";
            // Overwrites the Tenant read from App.config; a null name leaves Tenant null.
            Tenant = tenantName;
        }

        /// <summary>Sort options of the tenant; bEnable (student or teacher sort) gates them all.</summary>
        public static void UpdateSortVisibilty(bool bEnable, bool bProductOrder, bool bTitle, bool bLexile, bool bRecent)
        {
            ComponentVisibilityManager objCVM = ComponentVisibilityManager.Instance;
            // When bEnable is false, all four sort options are hidden whatever their own flags
            // say.
            objCVM.ProductOrderSortVisibility = bEnable && bProductOrder;
            objCVM.TitleSortVisible = bEnable && bTitle;
            objCVM.LexileSortVisible = bEnable && bLexile;
            objCVM.RecentSortVisible = bEnable && bRecent;
        }

        /// <summary>Header components of the tenant. User image, logo, library, help and "powered by" drive no flag (the screens set those).</summary>
        public static void UpdateHeaderConponentVisibility(bool bSearch, bool bAssignment, bool bAssessment, bool bNotification, bool bAdmin, bool bSync,
            bool bUserImage, bool bLogo, bool bLibrary, bool bHelp, bool bAnalytics, bool bPoweredBy, bool bAccount)
        {
            ComponentVisibilityManager objCVM = ComponentVisibilityManager.Instance;
            objCVM.SearchVisible = bSearch;
            objCVM.AssignmentButtonVisibility = bAssignment;
            // bNotification drives two flags: this one and TeacherNotificationsAvailable.
            objCVM.NotificationVisibility = bNotification;
            AssessmentButtonVisibility = bAssessment;
            TeacherNotificationsAvailable = bNotification;
            AdminButtonVisible = bAdmin;
            ShowSync = bSync;
            AnalyticsButtonVisibility = bAnalytics;
            AccountPanelVisibility = bAccount;
        }

        /// <summary>Shelf components of the tenant: resource tabs, settings (the LAN content server), student analytics, product expiry text; the other options drive no flag.</summary>
        public static void UpdateShelfComponentVisbility(bool bClassResources, bool bTeacherResources, bool bMyResources, bool bFilters, bool bSettings,
            bool bStudentAnalytics, bool bNameAndProfilePic, bool bInkPad, bool bPollView, bool bShelf, bool bNameAndProfilePic2, bool bAssignmentView, bool bProductExpiryText)
        {
            ComponentVisibilityManager objCVM = ComponentVisibilityManager.Instance;
            objCVM.ClassResourceVisibility = bClassResources;
            objCVM.TeacherResourceVisibility = bTeacherResources;
            objCVM.MyResourceVisibility = bMyResources;
            // The settings option shows or hides the LAN content server popup.
            objCVM.LanPopupVisibility = bSettings;
            objCVM.ProductExpiryTextVisibility = bProductExpiryText;
            // Both learner roles take the same student analytics option.
            AnalyticsButtonVisibilityLearner = bStudentAnalytics;
            AnalyticsButtonVisibilityIndLearner = bStudentAnalytics;
        }

        /// <summary>Other features of the tenant: Nuclei bundles (the caller passes true first and last).</summary>
        public static void UpdateMiscellaneousComponentAvailability(bool bFirst, bool bNuclei, bool bTimerBasedSync, bool bLast)
        {
            // Only bNuclei is used; the other arguments are ignored.
            NucleiBundleDownload = bNuclei;
        }

        /// <summary>Language menu of the tenant: the menu itself, then each language in the Languages order.</summary>
        public static void UpdateMultilanguageVisibility(bool bMultiLanguage, bool bArabic, bool bChinese, bool bDutch, bool bEnglishUS, bool bFrench,
            bool bGerman, bool bHindi, bool bItalian, bool bJapanese, bool bKorean, bool bSpanish, bool bUrdu)
        {
            // Positional booleans: callers must pass them in exactly this order, or a language
            // shows under another's switch.
            ComponentVisibilityManager objCVM = ComponentVisibilityManager.Instance;
            objCVM.MultiLanguageVisibility = bMultiLanguage;
            objCVM.ArebicLanguageVisibility = bArabic;
            objCVM.ChineseLanguageVisibility = bChinese;
            objCVM.DutchLanguageVisibility = bDutch;
            objCVM.EnglishUsLanguageVisibility = bEnglishUS;
            objCVM.FrechLanguageVisibility = bFrench;
            objCVM.GermanLanguageVisibility = bGerman;
            objCVM.HindiLanguageVisibility = bHindi;
            objCVM.ItalianLanguageVisibility = bItalian;
            objCVM.JapaneseLanguageVisibility = bJapanese;
            objCVM.KoreanLanguageVisibility = bKorean;
            objCVM.SpanishLanguageVisibility = bSpanish;
            objCVM.UrduLanguageVisibility = bUrdu;
        }

        /// <summary>Audio recordings (learner uploads and teacher submissions) are synchronised when the reader configuration enables them.</summary>
        public static void UpdateSyncProductResourcesStatus(bool bEnabled)
        {
            SyncProductResources = bEnabled;
            SyncProductResourcesTeacherSubmission = bEnabled;
        }

        #endregion
    }
}
