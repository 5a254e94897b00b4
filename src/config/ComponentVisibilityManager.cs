/*
 * Holds one shared set of boolean flags that the WPF views bind to in order to show or hide the
 * program's screens, header items, buttons, filters, sort options, resource tabs and language
 * choices. Callers reach it through Instance, which creates it lazily because the constructor is
 * private, and switch a component by assigning its property. Every setter goes through Set, which
 * stores the value and raises PropertyChanged under the property's own name so bound views
 * refresh. The Garletix property shares the Campion field, and both names are announced on each
 * change.
 */
using MvvmFoundation.Wpf;

namespace evranex.com.magic.config
{
    /// <summary>Bindable on/off state of the program's components; each change raises PropertyChanged.</summary>
    public class ComponentVisibilityManager : ObservableObject
    {
        #region Fields

        /// <summary>
        /// Backs Instance and stays null until Instance is first read, which creates the object and
        /// keeps it here. Every later caller gets that same object, so flags set by one part of the
        /// program are seen by all bindings.
        /// </summary>
        private static ComponentVisibilityManager _objInstance;

        /// <summary>
        /// This is a mode rather than a visibility, but it is notified through the same Set path as
        /// the other flags and starts false.
        /// </summary>
        private bool _bAccessibility;
        /// <summary>
        /// Starts true, as do the company screen, Campion sign-in, download filter and external
        /// resources flags. Every field without an initializer starts false, so that component
        /// stays hidden until something sets it.
        /// </summary>
        private bool _bShowLoginScreen = true;
        /// <summary>
        /// Starts true so that the company lookup is what a fresh instance shows.
        /// </summary>
        private bool _bCompanyScreenVisibility = true;
        /// <summary>
        /// Backs both CampionLogInVisibility and GarletixLogInVisibility. Writing either property
        /// ends in the Campion setter, which raises PropertyChanged for both names, so a view bound
        /// to either one sees the change.
        /// </summary>
        private bool _bCampionLogInVisibility = true;
        /// <summary>
        /// Starts false, so of the two sign-in flags only Campion is on at start.
        /// </summary>
        private bool _bGoogleLogInVisibility;
        private bool _bUserInfoVisibility;
        /// <summary>
        /// Header, library, browser and sync flags all start false and stay hidden until a caller
        /// sets them.
        /// </summary>
        private bool _bLogoVisibility;
        /// <summary>
        /// Library and internal browser are separate flags, and this class does not keep them
        /// exclusive; setting one leaves the other as it was.
        /// </summary>
        private bool _bLibraryVisibility;
        private bool _bBrowserVisibility;
        private bool _bSyncVisibility;
        /// <summary>
        /// The name ends in Visible rather than Visibility, as do SearchVisible and the title,
        /// Lexile and recent sort flags. Bindings must use the property names exactly as declared,
        /// because nameof ties each notification to them.
        /// </summary>
        private bool _bAdminButtonVisible;
        /// <summary>
        /// Each feature button has its own independent flag, so hiding one button leaves the others
        /// unchanged.
        /// </summary>
        private bool _bAnalyticsButtonVisibility;
        private bool _bAssessmentButtonVisibility;
        private bool _bAssignmentButtonVisibility;
        /// <summary>
        /// Bindings must name the property as declared, ResourceButtonVisbility, because that is
        /// the name its setter raises.
        /// </summary>
        private bool _bResourceButtonVisbility;
        private bool _bNotificationVisibility;
        /// <summary>
        /// Kept apart from NotificationVisibility, so the teacher and general notification buttons
        /// can be shown independently.
        /// </summary>
        private bool _bTeacherNotificationVisibility;
        private bool _bSearchVisible;
        /// <summary>
        /// The scroll bar flag is set separately from the filter button flag; nothing here derives
        /// it from the number of filter buttons.
        /// </summary>
        private bool _bFilterVisibility;
        private bool _bFilterButtonsScrollBarVisibility;
        /// <summary>
        /// Starts true while FilterVisibility starts false. The two flags are independent here, so
        /// any nesting of this group inside the filter UI is decided by the view.
        /// </summary>
        private bool _bDownloadFilterVisibility = true;
        /// <summary>
        /// The sort menu flag and the four per-option flags below are independent of one another.
        /// SortType.DATE has no flag of its own.
        /// </summary>
        private bool _bSortingVisibility;
        private bool _bProductOrderSortVisibility;
        private bool _bTitleSortVisible;
        private bool _bLexileSortVisible;
        private bool _bRecentSortVisible;
        /// <summary>
        /// Tab flags for class, teacher, my and student resources, plus the folder back button.
        /// Each starts false and is set on its own, and no rule here keeps exactly one tab visible.
        /// </summary>
        private bool _bClassResourceVisibility;
        private bool _bTeacherResourceVisibility;
        private bool _bMyResourceVisibility;
        private bool _bStudentResourceTabVisibility;
        private bool _bMyResourcesBackButtonVisibility;
        private bool _bBookInfoVisibility;
        private bool _bPrivacyPolicyViewVisibility;
        private bool _bProductExpiryTextVisibility;
        /// <summary>
        /// Starts true, so external resources, links and LTI tools appear on the shelf unless a
        /// caller turns them off.
        /// </summary>
        private bool _bShowExternalResources = true;
        private bool _bLanPopupVisibility;
        /// <summary>
        /// The language menu flag is independent of the twelve per-language flags below; hiding the
        /// menu leaves them as they are.
        /// </summary>
        private bool _bMultiLanguageVisibility;
        /// <summary>
        /// There is one flag per Languages member, in the same order from Arebic to Urdu. The names
        /// follow that enum's spelling except for French, whose flag is FrechLanguageVisibility.
        /// </summary>
        private bool _bArebicLanguageVisibility;
        private bool _bChineseLanguageVisibility;
        private bool _bDutchLanguageVisibility;
        private bool _bEnglishUsLanguageVisibility;
        private bool _bFrechLanguageVisibility;
        private bool _bGermanLanguageVisibility;
        private bool _bHindiLanguageVisibility;
        private bool _bItalianLanguageVisibility;
        private bool _bJapaneseLanguageVisibility;
        private bool _bKoreanLanguageVisibility;
        private bool _bSpanishLanguageVisibility;
        private bool _bUrduLanguageVisibility;

        #endregion

        #region Instance

        /// <summary>The single instance.</summary>
        public static ComponentVisibilityManager Instance => _objInstance ?? (_objInstance = new ComponentVisibilityManager());

        /// <summary>
        /// Private, so Instance is the only way to obtain the object and the program keeps a single
        /// set of flags.
        /// </summary>
        private ComponentVisibilityManager()
        {
        }

        /// <summary>Stores the value and raises PropertyChanged.</summary>
        private void Set(ref bool bField, bool bValue, string strName)
        {
            // The old value is not compared, so assigning the current value again still raises
            // PropertyChanged and bound views re-read it.
            bField = bValue;
            // strName comes from nameof in each setter, so renaming a property keeps the
            // notification name in step with it.
            RaisePropertyChanged(strName);
        }

        #endregion

        #region Properties

        /// <summary>Accessibility mode chosen by the user (kept in the persistent login).</summary>
        public bool Accessibility { get { return _bAccessibility; } set { Set(ref _bAccessibility, value, nameof(Accessibility)); } }
        /// <summary>The login form is shown once the readers are up to date.</summary>
        public bool ShowLoginScreen { get { return _bShowLoginScreen; } set { Set(ref _bShowLoginScreen, value, nameof(ShowLoginScreen)); } }
        /// <summary>Company (tenant) lookup screen: shown from the start until a company is found.</summary>
        public bool CompanyScreenVisibility { get { return _bCompanyScreenVisibility; } set { Set(ref _bCompanyScreenVisibility, value, nameof(CompanyScreenVisibility)); } }
        /// <summary>Campion (Garletix) sign-in is offered: from the start, as a logout leaves it.</summary>
        public bool CampionLogInVisibility { get { return _bCampionLogInVisibility; } set { Set(ref _bCampionLogInVisibility, value, nameof(CampionLogInVisibility)); RaisePropertyChanged(nameof(GarletixLogInVisibility)); } }
        /// <summary>The same flag as CampionLogInVisibility (Garletix and Campion are one sign-on).</summary>
        public bool GarletixLogInVisibility { get { return _bCampionLogInVisibility; } set { CampionLogInVisibility = value; } }
        /// <summary>Google sign-in is offered.</summary>
        public bool GoogleLogInVisibility { get { return _bGoogleLogInVisibility; } set { Set(ref _bGoogleLogInVisibility, value, nameof(GoogleLogInVisibility)); } }
        /// <summary>User name and picture in the header.</summary>
        public bool UserInfoVisibility { get { return _bUserInfoVisibility; } set { Set(ref _bUserInfoVisibility, value, nameof(UserInfoVisibility)); } }
        /// <summary>Logo in the header.</summary>
        public bool LogoVisibility { get { return _bLogoVisibility; } set { Set(ref _bLogoVisibility, value, nameof(LogoVisibility)); } }
        /// <summary>The library (shelf).</summary>
        public bool LibraryVisibility { get { return _bLibraryVisibility; } set { Set(ref _bLibraryVisibility, value, nameof(LibraryVisibility)); } }
        /// <summary>The internal browser.</summary>
        public bool BrowserVisibility { get { return _bBrowserVisibility; } set { Set(ref _bBrowserVisibility, value, nameof(BrowserVisibility)); } }
        /// <summary>Sync button.</summary>
        public bool SyncVisibility { get { return _bSyncVisibility; } set { Set(ref _bSyncVisibility, value, nameof(SyncVisibility)); } }
        /// <summary>Admin button.</summary>
        public bool AdminButtonVisible { get { return _bAdminButtonVisible; } set { Set(ref _bAdminButtonVisible, value, nameof(AdminButtonVisible)); } }
        /// <summary>Analytics button.</summary>
        public bool AnalyticsButtonVisibility { get { return _bAnalyticsButtonVisibility; } set { Set(ref _bAnalyticsButtonVisibility, value, nameof(AnalyticsButtonVisibility)); } }
        /// <summary>Assessment button.</summary>
        public bool AssessmentButtonVisibility { get { return _bAssessmentButtonVisibility; } set { Set(ref _bAssessmentButtonVisibility, value, nameof(AssessmentButtonVisibility)); } }
        /// <summary>Assignment button.</summary>
        public bool AssignmentButtonVisibility { get { return _bAssignmentButtonVisibility; } set { Set(ref _bAssignmentButtonVisibility, value, nameof(AssignmentButtonVisibility)); } }
        /// <summary>Resources button.</summary>
        public bool ResourceButtonVisbility { get { return _bResourceButtonVisbility; } set { Set(ref _bResourceButtonVisbility, value, nameof(ResourceButtonVisbility)); } }
        /// <summary>Notifications button.</summary>
        public bool NotificationVisibility { get { return _bNotificationVisibility; } set { Set(ref _bNotificationVisibility, value, nameof(NotificationVisibility)); } }
        /// <summary>Teacher notifications button.</summary>
        public bool TeacherNotificationVisibility { get { return _bTeacherNotificationVisibility; } set { Set(ref _bTeacherNotificationVisibility, value, nameof(TeacherNotificationVisibility)); } }
        /// <summary>Search box.</summary>
        public bool SearchVisible { get { return _bSearchVisible; } set { Set(ref _bSearchVisible, value, nameof(SearchVisible)); } }
        /// <summary>Filter button.</summary>
        public bool FilterVisibility { get { return _bFilterVisibility; } set { Set(ref _bFilterVisibility, value, nameof(FilterVisibility)); } }
        /// <summary>Scroll bar of the filter buttons.</summary>
        public bool FilterButtonsScrollBarVisibility { get { return _bFilterButtonsScrollBarVisibility; } set { Set(ref _bFilterButtonsScrollBarVisibility, value, nameof(FilterButtonsScrollBarVisibility)); } }
        /// <summary>Built-in Downloaded / Pending download filter group.</summary>
        public bool DownloadFilterVisibility { get { return _bDownloadFilterVisibility; } set { Set(ref _bDownloadFilterVisibility, value, nameof(DownloadFilterVisibility)); } }
        /// <summary>Sort menu.</summary>
        public bool SortingVisibility { get { return _bSortingVisibility; } set { Set(ref _bSortingVisibility, value, nameof(SortingVisibility)); } }
        /// <summary>Sort by product order.</summary>
        public bool ProductOrderSortVisibility { get { return _bProductOrderSortVisibility; } set { Set(ref _bProductOrderSortVisibility, value, nameof(ProductOrderSortVisibility)); } }
        /// <summary>Sort by title.</summary>
        public bool TitleSortVisible { get { return _bTitleSortVisible; } set { Set(ref _bTitleSortVisible, value, nameof(TitleSortVisible)); } }
        /// <summary>Sort by Lexile level.</summary>
        public bool LexileSortVisible { get { return _bLexileSortVisible; } set { Set(ref _bLexileSortVisible, value, nameof(LexileSortVisible)); } }
        /// <summary>Sort by recently opened.</summary>
        public bool RecentSortVisible { get { return _bRecentSortVisible; } set { Set(ref _bRecentSortVisible, value, nameof(RecentSortVisible)); } }
        /// <summary>Class resources tab.</summary>
        public bool ClassResourceVisibility { get { return _bClassResourceVisibility; } set { Set(ref _bClassResourceVisibility, value, nameof(ClassResourceVisibility)); } }
        /// <summary>Teacher resources tab.</summary>
        public bool TeacherResourceVisibility { get { return _bTeacherResourceVisibility; } set { Set(ref _bTeacherResourceVisibility, value, nameof(TeacherResourceVisibility)); } }
        /// <summary>My resources tab.</summary>
        public bool MyResourceVisibility { get { return _bMyResourceVisibility; } set { Set(ref _bMyResourceVisibility, value, nameof(MyResourceVisibility)); } }
        /// <summary>Student resources tab.</summary>
        public bool StudentResourceTabVisibility { get { return _bStudentResourceTabVisibility; } set { Set(ref _bStudentResourceTabVisibility, value, nameof(StudentResourceTabVisibility)); } }
        /// <summary>Back button of a resources folder.</summary>
        public bool MyResourcesBackButtonVisibility { get { return _bMyResourcesBackButtonVisibility; } set { Set(ref _bMyResourcesBackButtonVisibility, value, nameof(MyResourcesBackButtonVisibility)); } }
        /// <summary>Book information panel.</summary>
        public bool BookInfoVisibility { get { return _bBookInfoVisibility; } set { Set(ref _bBookInfoVisibility, value, nameof(BookInfoVisibility)); } }
        /// <summary>Privacy policy view.</summary>
        public bool PrivacyPolicyViewVisibility { get { return _bPrivacyPolicyViewVisibility; } set { Set(ref _bPrivacyPolicyViewVisibility, value, nameof(PrivacyPolicyViewVisibility)); } }
        /// <summary>Expiry text on product tiles.</summary>
        public bool ProductExpiryTextVisibility { get { return _bProductExpiryTextVisibility; } set { Set(ref _bProductExpiryTextVisibility, value, nameof(ProductExpiryTextVisibility)); } }
        /// <summary>External resources, links and LTI tools on the shelf.</summary>
        public bool ShowExternalResources { get { return _bShowExternalResources; } set { Set(ref _bShowExternalResources, value, nameof(ShowExternalResources)); } }
        /// <summary>Offer to open content from the LAN content server.</summary>
        public bool LanPopupVisibility { get { return _bLanPopupVisibility; } set { Set(ref _bLanPopupVisibility, value, nameof(LanPopupVisibility)); } }
        /// <summary>Language menu.</summary>
        public bool MultiLanguageVisibility { get { return _bMultiLanguageVisibility; } set { Set(ref _bMultiLanguageVisibility, value, nameof(MultiLanguageVisibility)); } }
        /// <summary>Arabic.</summary>
        public bool ArebicLanguageVisibility { get { return _bArebicLanguageVisibility; } set { Set(ref _bArebicLanguageVisibility, value, nameof(ArebicLanguageVisibility)); } }
        /// <summary>Chinese.</summary>
        public bool ChineseLanguageVisibility { get { return _bChineseLanguageVisibility; } set { Set(ref _bChineseLanguageVisibility, value, nameof(ChineseLanguageVisibility)); } }
        /// <summary>Dutch.</summary>
        public bool DutchLanguageVisibility { get { return _bDutchLanguageVisibility; } set { Set(ref _bDutchLanguageVisibility, value, nameof(DutchLanguageVisibility)); } }
        /// <summary>English (US).</summary>
        public bool EnglishUsLanguageVisibility { get { return _bEnglishUsLanguageVisibility; } set { Set(ref _bEnglishUsLanguageVisibility, value, nameof(EnglishUsLanguageVisibility)); } }
        /// <summary>French.</summary>
        public bool FrechLanguageVisibility { get { return _bFrechLanguageVisibility; } set { Set(ref _bFrechLanguageVisibility, value, nameof(FrechLanguageVisibility)); } }
        /// <summary>German.</summary>
        public bool GermanLanguageVisibility { get { return _bGermanLanguageVisibility; } set { Set(ref _bGermanLanguageVisibility, value, nameof(GermanLanguageVisibility)); } }
        /// <summary>Hindi.</summary>
        public bool HindiLanguageVisibility { get { return _bHindiLanguageVisibility; } set { Set(ref _bHindiLanguageVisibility, value, nameof(HindiLanguageVisibility)); } }
        /// <summary>Italian.</summary>
        public bool ItalianLanguageVisibility { get { return _bItalianLanguageVisibility; } set { Set(ref _bItalianLanguageVisibility, value, nameof(ItalianLanguageVisibility)); } }
        /// <summary>Japanese.</summary>
        public bool JapaneseLanguageVisibility { get { return _bJapaneseLanguageVisibility; } set { Set(ref _bJapaneseLanguageVisibility, value, nameof(JapaneseLanguageVisibility)); } }
        /// <summary>Korean.</summary>
        public bool KoreanLanguageVisibility { get { return _bKoreanLanguageVisibility; } set { Set(ref _bKoreanLanguageVisibility, value, nameof(KoreanLanguageVisibility)); } }
        /// <summary>Spanish.</summary>
        public bool SpanishLanguageVisibility { get { return _bSpanishLanguageVisibility; } set { Set(ref _bSpanishLanguageVisibility, value, nameof(SpanishLanguageVisibility)); } }
        /// <summary>Urdu.</summary>
        public bool UrduLanguageVisibility { get { return _bUrduLanguageVisibility; } set { Set(ref _bUrduLanguageVisibility, value, nameof(UrduLanguageVisibility)); } }

        #endregion
    }
}
