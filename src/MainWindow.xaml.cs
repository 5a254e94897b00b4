/*
 * Binds the single window to MainViewModel, turns the view models' view events into control
 * changes, and turns control events into view-model calls. The constructor subscribes each handler
 * once. Handlers reach the UI thread in one of two ways: most queue their work through Ui, while
 * ShowComponent, OnNavigateToURL, OnLaunchBook and the video handler re-run themselves
 * synchronously through OffUi. One WebBrowser serves both sign-in pages and the reader:
 * OnNavigateToURL remembers a sign-in page's redirect_uri and SignInCode watches navigation for
 * it, while OnLaunchBook loads the reader page and Script sends replies into it. _bReaderOpen,
 * _strBookFile and _arrHeader carry state from opening the reader or a product back to the
 * library, where ShowLibrary restores the header buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.vm;
using evranex.com.magic.vm.Analytics;
using evranex.com.magic.vm.externalComponents;
using evranex.com.utils;
using evranex.stubs;
using FocusVMLib;
using MagicComponent = evranex.com.magic.Component;

namespace evranex
{
    /// <summary>
    /// The one window: its controls are bound to MainViewModel; this code answers the events the view models raise for the view
    /// (components, browser navigation, the reader and its replies, confirmations, popups, focus) and passes clicks to their methods.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Fields
        /// <summary>
        /// _strRedirect holds the redirect_uri of the sign-in page in progress and is null when
        /// none is (SignInCode and OnLibrary reset it). _strProvider is the key SignInCode switches
        /// on. _strBookFile is the decrypted book copy that is deleted when the reader is left.
        /// </summary>
        private string _strRedirect, _strProvider, _strBookFile;
        /// <summary>
        /// _bReaderOpen is true from OnLaunchBook until ShowComponent shows anything else.
        /// _bClosing lets the second close attempt through, once OnClosing has cancelled the
        /// downloads.
        /// </summary>
        private bool _bReaderOpen, _bClosing;
        /// <summary>The header buttons an opened product switches off, as the signed-in user's library first showed them.</summary>
        private bool[] _arrHeader;
        #endregion

        #region Constructor
        /// <summary>Subscribes the view models' view events (they exist already: App builds MainViewModel first).</summary>
        public MainWindow()
        {
            // InitializeComponent must run first, because every control field used below (browser,
            // brdRecorder, lstResources, ...) is assigned by it.
            InitializeComponent();
            // ObjectForScripting is the object the reader page's script reaches as
            // window.external, so the page's requests to the program go through ReaderBridge.
            browser.ObjectForScripting = new evranex.com.magic.view.ReaderBridge();
            MainViewModel objMain = MainViewModel.Instance;
            LoginVM objLogin = LoginVM.Instance;
            ProductsViewModel objProducts = ProductsViewModel.Instance;
            // LoginVM is told once the window's visual tree is ready.
            Loaded += (s, e) => objLogin.ShelfViewLoaded = true;
            // Subscribed here so that each later user view model (login, skip, read-only start)
            // sets up the library through OnMainPropertyChanged.
            objMain.PropertyChanged += OnMainPropertyChanged;
            // MainViewModel can already hold a user before this window exists. Its PropertyChanged
            // has then fired with no listener, so the handler is run by hand.
            if (objMain.BaseUserManager != null)
                OnMainPropertyChanged(objMain, new PropertyChangedEventArgs("BaseUserManager"));

            // A static event that can be raised from any thread; ShowComponent marshals itself
            // through OffUi.
            ComponentViewManager.ShowComponentEvent += (s, e) => ShowComponent(e.Type);
            InternalBrowserManager.Instance.NavigateToURLEvent += OnNavigateToURL;
            // MReadManager's launch request may come off the UI thread; OnLaunchBook re-runs
            // itself on it.
            MReadManager.Instance.LaunchBookEvent += OnLaunchBook;
            // The lock border covers the reader while MReadManager is busy. OnUnblockUI or the
            // hide event takes it away, and leaving the reader also collapses it.
            MReadManager.Instance.DisplayBorderToLockSapphireScreen += (s, e) => Ui(() => brdReaderLock.Visibility = Visibility.Visible);
            MReadManager.Instance.HideBorderToLockSapphireScreen += (s, e) => Ui(() => brdReaderLock.Visibility = Visibility.Collapsed);
            // Only the "Visible" property is acted on, in OnVideoPropertyChanged.
            VideoManager.Instance.PropertyChanged += OnVideoPropertyChanged;

            // Each manager answers a page request by naming the page's script function in
            // ResponseFunction. Script calls it with the data, and an empty name sends nothing.
            AnnotationsManager.Instance.SendData += (s, e) => Script(e.ResponseFunction, e.Data);
            ProductResourcesManager.Instance.InvokeReaderMethodWithProductResourceData += (s, e) => Script(e.ResponseFunction, e.Data);
            // UnblockUI also returns to the library when its arguments ask the browser to close.
            ProductResourcesManager.Instance.UnblockUI += OnUnblockUI;
            TextToSpeech.Instance.InvokeReaderMethodWithResponseData += (s, e) => Script(e.ResponseFunction, e.Data);
            // The synchronized transaction's ID is passed to the page only while the reader is
            // open, because no other page defines transactionSynchronized.
            AnalyticsManager.Instance.TransactionSynchronized += (s, e) => { if (_bReaderOpen) Script("transactionSynchronized", e.Transaction.ID); };
            // The recorded file's path goes to the page first. Collapsing the recorder then brings
            // the browser back through the IsVisibleChanged handler below.
            objMain.RecordAudioVM.AttachAudio += (s, e) => { Script("attachAudio", e.AudioPath); Ui(() => brdRecorder.Visibility = Visibility.Collapsed); };
            // The recorder only opens from here (OnRecorderPropertyChanged). Closing is done by
            // the close button, attach, or ClosePopups.
            objMain.RecordAudioVM.PropertyChanged += OnRecorderPropertyChanged;
            // The browser is a native window drawn over any WPF element: hidden (page kept) while the recorder shows over the reader.
            brdRecorder.IsVisibleChanged += (s, e) => browser.Visibility = brdRecorder.IsVisible ? Visibility.Hidden : Visibility.Visible;

            // The confirmation dialogs below receive the object that raised the event as sender
            // and answer it directly.
            Reader.ConfirmReaderDownload += OnConfirmReaderDownload;
            AppUpgrade.Instance.AppUpgradeConfirmationFromUser += OnAppUpgradeConfirmation;
            // When the installer download fails, the handler falls back to downloading the latest
            // reader.
            AppUpgrade.Instance.OnInstallerDownloadError += (s, e) => ReaderUpdater.Instance.DownloadLatestReader();
            objProducts.ProductOptionalUpdate += OnProductOptionalUpdate;
            objProducts.ProductForceUpdate += OnProductForceUpdate;
            // Navigating to the blank page unloads whatever the shared browser showed.
            objProducts.CloseBrowserInstance += (s, e) => Ui(() => browser.Navigate(InternalBrowserManager.ABOUT_BLANK));
            // After OnClosing cancelled the downloads, the window closes for real once the
            // cancellation is reported. _bClosing then lets OnClosing pass.
            objProducts.ProductsDownloadCancelled += (s, e) => Ui(Close);
            // DisplayBookInfo is static, as is Download_Completed below.
            ProductsViewModel.DisplayBookInfo += (s, e) => Ui(() => ComponentVisibilityManager.Instance.BookInfoVisibility = true);
            // A finished download reloads the shelf only while a signed-in user's library is up,
            // so a download ending during login or in the reader leaves the view alone.
            ProductViewModel.Download_Completed += (s, e) => Ui(() => { if (LibraryShown()) objProducts.GetProductsOnDownloadCompleted(); });

            // LoginVM asks for focus by property name; OnMoveFocus maps the name to a box.
            objLogin.MoveFocus += OnMoveFocus;
            // A PasswordBox has no bindable Password, so when the view model clears its password
            // the box is cleared here. Clear raises PasswordChanged, which writes "" back. The
            // length check stops the handler when the box is already empty.
            objLogin.PropertyChanged += (s, e) => { if (e.PropertyName == "Password" && string.IsNullOrEmpty(objLogin.Password) && pwdLogin.Password.Length > 0) pwdLogin.Clear(); };
            // Logging out closes the same popups as sync, the admin panel and assessments.
            objLogin.OnLogout += ClosePopups;
            objLogin.LoadLanguages += (s, e) => Refresh(lstLanguage);
            // Errfocus is static and puts focus back on the user-name box.
            LoginVM.Errfocus += (s, e) => Ui(() => txtUserName.Focus());
            // Both PSS popups share one border and one pair of boxes, so the PSS and PSSX events
            // go to the same handlers.
            PssViewModel.Instance.DisplayPssPopUpView += OnShowPss;
            PssViewModel.Instance.DisplayPssxPopUpView += OnShowPss;
            PssViewModel.Instance.MoveFocusToPssUserName += (s, e) => Ui(() => txtPssUser.Focus());
            PssViewModel.Instance.MoveFocusToPssxUserName += (s, e) => Ui(() => txtPssUser.Focus());
            PssViewModel.Instance.MoveFocusToPssPassword += (s, e) => Ui(() => pwdPss.Focus());
            PssViewModel.Instance.MoveFocusToPssxPassword += (s, e) => Ui(() => pwdPss.Focus());
            // Opening sync, the admin panel or assessments closes the popups first.
            SyncVM.Instance.CloseOpenedPopUps += ClosePopups;
            AdminPanelManager.Instance.CloseOpenedPopUps += ClosePopups;
            AssessmentManager.Instance.CloseOpenedPopUps += ClosePopups;
            // When these view models rebuild their item lists, Refresh re-reads the bound list.
            SortingVM.RepopulateSortView += (s, e) => Refresh(lstSort);
            ResourceVM.RepopulateResourceView += (s, e) => Refresh(lstResources);
            MultiLanguageViewModel.PopulateMultilanguageView += (s, e) => Refresh(lstLanguage);
            // Mark all as read is enabled while something is unread: after a read and whenever the count changes (the server's reply to Mark all).
            EventHandler objMarkAll = (s, e) => Ui(() => btnMarkAll.IsEnabled = NotificationItemsVM.Instance.UnreadNotifications > 0);
            // Reading one notification raises DisableMarkAllAsRead. For example, reading the last
            // unread of 1 leaves 0, so the button is disabled.
            NotificationItemVM.DisableMarkAllAsRead += objMarkAll;
            // A count change from the server's reply to Mark all runs the same check.
            NotificationItemsVM.Instance.PropertyChanged += (s, e) => { if (e.PropertyName == "UnreadNotifications") objMarkAll(s, e); };
            // The manager's request to reload the photo is queued on the UI thread.
            WebCamManager.Instance.LoadProfileImage += (s, e) => Ui(LoadProfileImage);
        }
        #endregion

        #region Start-up, library and window
        /// <summary>A new user view model (login, skip, read-only start): the library is shown, so it loads, then its header; the help tile joins
        /// each filled shelf.</summary>
        private void OnMainPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Read before the property-name check so the handler also serves the hand-made call in
            // the constructor.
            BaseUserVM objUser = MainViewModel.Instance.BaseUserManager;
            // Reacts only to a new, non-null user; the property goes null on logout.
            if (e.PropertyName != "BaseUserManager" || objUser == null)
                return;
            // Set first, so that LibraryShown can pass for ShowLibrary below.
            ComponentVisibilityManager.Instance.LibraryVisibility = true;
            // ResourceVM reads the signed-in user type when it is built: bound only once there is one, rebuilt for each later user.
            if (LoginVM.Instance.UserTypeInJSON != null && lstResources.GetBindingExpression(ItemsControl.ItemsSourceProperty) == null)
                lstResources.SetBinding(ItemsControl.ItemsSourceProperty, "ResourceViewModel.Items");
            else if (LoginVM.Instance.UserTypeInJSON != null)
                ResourceVM.Instance.RepopulateResourceList();
            // Each time the new user's products arrive, the help book is loaded again through
            // MainViewModel.
            objUser.ProductsAdded += (s, a) => MainViewModel.Instance.LoadHelpBook();
            // Cleared, so a ShowLibrary that runs before the queued work below cannot restore the
            // previous user's header buttons.
            _arrHeader = null;
            // Queued, so it runs after the current property-changed handlers. The order is: the
            // user loads the library; ShowLibrary (with _arrHeader still null, only reading the
            // buttons) shows the header and shelf; then the buttons as now shown are kept for
            // later returns.
            Dispatcher.BeginInvoke(new Action(() => { objUser.LibraryLoaded(); ShowLibrary(); _arrHeader = HeaderButtons(null); }));
        }

        /// <summary>The library is shown again (after sign-in, the Library button, a closed product or book info): the header buttons an opened
        /// product switched off come back, then ProductsViewModel shows the library's header and shelf (or the open folder).</summary>
        private void ShowLibrary()
        {
            // Nothing happens until the library is visible and the user type is known. The second
            // condition covers ProductsViewModel's library view, which needs the user type.
            if (!LibraryShown())
                return;
            // With _arrHeader null, HeaderButtons only reads the buttons. Otherwise, the six
            // values saved at sign-in are put back.
            HeaderButtons(_arrHeader);
            // The open folder is also handled by ProductsViewModel.
            ProductsViewModel.Instance.GetProductsOnBackToLibraryByBookInfo();
        }

        /// <summary>A signed-in user's library is up (ProductsViewModel's library view reads the user type).</summary>
        private static bool LibraryShown()
        {
            // Both conditions are needed: the library panel is visible and LoginVM has a user
            // type.
            return ComponentVisibilityManager.Instance.LibraryVisibility && !string.IsNullOrEmpty(LoginVM.Instance.UserTypeInJSON);
        }

        /// <summary>The header buttons an opened product switches off (assessments, assignments, notifications, teacher notifications, sync,
        /// admin): sets them from arrValues when given; returns them.</summary>
        private static bool[] HeaderButtons(bool[] arrValues)
        {
            // The array order is fixed and shared by both directions: [assessment, assignment,
            // notification, teacher notification, sync, admin]. For example,
            // {true,false,true,false,true,true} restores every button except assignments and
            // teacher notifications.
            ComponentVisibilityManager objCVM = ComponentVisibilityManager.Instance;
            // A null array leaves the buttons as they are, so the call becomes a read.
            if (arrValues != null)
            {
                // arrValues must hold at least six entries; the indexes below assume the order of
                // the returned array.
                objCVM.AssessmentButtonVisibility = arrValues[0];
                objCVM.AssignmentButtonVisibility = arrValues[1];
                objCVM.NotificationVisibility = arrValues[2];
                objCVM.TeacherNotificationVisibility = arrValues[3];
                objCVM.SyncVisibility = arrValues[4];
                objCVM.AdminButtonVisible = arrValues[5];
            }
            // A new array is returned on each call, so the saved _arrHeader is not changed by
            // later reads.
            return new[] { objCVM.AssessmentButtonVisibility, objCVM.AssignmentButtonVisibility, objCVM.NotificationVisibility,
                objCVM.TeacherNotificationVisibility, objCVM.SyncVisibility, objCVM.AdminButtonVisible };
        }

        /// <summary>
        /// Each time the window is activated, the last sync time is checked, but only once a user
        /// view model exists.
        /// </summary>
        private void OnActivated(object sender, EventArgs e)
        {
            // Before login there is no user to sync.
            if (MainViewModel.Instance.BaseUserManager != null)
                SyncVM.Instance.CheckLastSync();
        }

        /// <summary>Cancels running downloads first; ProductsDownloadCancelled closes the window then.</summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Reading aloud stops on every close attempt, including the one that is cancelled for
            // downloads.
            TextToSpeech.Instance.StopReading();
            // Only the first close attempt with downloads running is cancelled. _bClosing makes
            // the attempt from ProductsDownloadCancelled go through.
            if (!_bClosing && ProductsViewModel.Instance.IsAnyDownloadInProgress)
            {
                // Set before the cancellation starts, in case the cancelled event comes back at
                // once.
                _bClosing = true;
                e.Cancel = true;
                // The window stays open until ProductsDownloadCancelled arrives.
                ProductsViewModel.Instance.CancelAllDownloads(true);
            }
        }

        /// <summary>ComponentViewManager: shows one component (browser, reader, video, lock screen) over the library, or the library again.</summary>
        private void ShowComponent(MagicComponent objType)
        {
            // Off the UI thread, the same call runs on the UI thread and waits; this call then
            // returns.
            if (OffUi(() => ShowComponent(objType)))
                return;
            // The reader page runs inside the same browser panel as the internal browser.
            bool bReader = objType == MagicComponent.MedhyaReader;
            // At most one of the browser, video and lock panels is visible. The library type
            // collapses all three.
            pnlBrowser.Visibility = bReader || objType == MagicComponent.InternalBrowser ? Visibility.Visible : Visibility.Collapsed;
            pnlVideo.Visibility = objType == MagicComponent.Video ? Visibility.Visible : Visibility.Collapsed;
            txtLock.Visibility = objType == MagicComponent.LOCK_SCREEN ? Visibility.Visible : Visibility.Collapsed;
            // Showing anything else after the reader (including the internal browser) tears the
            // reader down.
            if (_bReaderOpen && !bReader)
            {
                _bReaderOpen = false;
                TextToSpeech.Instance.StopReading();
                // The reader page is dropped before its book copy is deleted below.
                browser.Navigate(InternalBrowserManager.ABOUT_BLANK);
                brdReaderLock.Visibility = Visibility.Collapsed;
                // The book title that OnLaunchBook put in the header is removed.
                MainViewModel.Instance.HeaderTitle = null;
                // The decrypted copy must not outlive the reader. An IOException is swallowed so
                // that leaving the reader does not fail when the file cannot be removed.
                try { if (File.Exists(_strBookFile)) File.Delete(_strBookFile); } catch (IOException) { }
            }
            // Returning to the library also restores the header and shelf through ShowLibrary.
            if (objType == MagicComponent.Library)
                ShowLibrary();
        }

        /// <summary>Back to the library; a sign-in page closed before login goes back to the login screen, with no sign-in in progress.</summary>
        private void OnLibrary(object sender, RoutedEventArgs e)
        {
            // The library is hidden and the login screen is not visible: a sign-in page opened
            // before login is being closed.
            if (!ComponentVisibilityManager.Instance.LibraryVisibility && LoginVM.Instance.ScreenVisibility != Visibility.Visible)
            {
                // Forgetting the redirect means a code that arrives late is no longer acted on by
                // SignInCode.
                _strRedirect = null;
                LoginVM.Instance.HideCleverLogInScreen();
                LoginVM objLogin = LoginVM.Instance;
                // Every provider's in-progress flag is cleared, because the page could belong to
                // any of them.
                objLogin.ProcessingCleverLogIn = objLogin.ProcessingClassLinkLogIn = objLogin.ProcessingSalesForceSSOLogIn = objLogin.ProcessingGoogleLogIn = objLogin.processingGarletixSSO = objLogin.ProcessingTallySSOLogIn = false;
            }
            else
                ComponentViewManager.ShowComponent(MagicComponent.Library);
        }
        #endregion

        #region Browser, sign-in redirects and the reader
        /// <summary>InternalBrowserManager: opens the URL (posting the form data); a sign-in page's redirect_uri is remembered.</summary>
        private void OnNavigateToURL(object sender, NavigationInfoEventArgs e)
        {
            // Off the UI thread, the call is re-run on the UI thread and waits.
            if (OffUi(() => OnNavigateToURL(sender, e)))
                return;
            // Only a URL whose query has redirect_uri starts a sign-in that SignInCode watches.
            // Other URLs leave the remembered redirect as it is.
            string strRedirect = Query(e.Source, "redirect_uri");
            // Order matters when the provider key is chosen. The source-URL test comes first, so
            // that page gets "tcm" even if its redirect matches another entry. The next three
            // compare the redirect, ClassLinkURL compares the source, and the last two go by
            // LoginVM's in-progress flags. Anything unmatched falls to the default key.
            if (strRedirect != null)
            {
                LoginVM objLogin = LoginVM.Instance;
                _strRedirect = strRedirect;
                _strProvider = e.Source == Config.DRAROVOCleverURL ? "tcm" : strRedirect == Config.CleverRedirectURI ? "clever"
                    : strRedirect == Config.GoogleLoginRedirectURL ? "google" : strRedirect == Config.SalesForceSSORedirectURL ? "salesforce"
                    : e.Source == Config.ClassLinkURL ? "classlink" : objLogin.processingGarletixSSO ? "garletix"
                    : objLogin.ProcessingTallySSOLogIn ? "tally" : "clever";
            }
            // With no form data, a plain GET is made. With data, it is POSTed as a UTF-8 form body
            // with any leading '&' removed; for example "&a=1&b=2" is sent as "a=1&b=2", under a
            // form Content-Type header line.
            if (string.IsNullOrEmpty(e.Data))
                browser.Navigate(e.Source);
            else
                browser.Navigate(new Uri(e.Source), null, Encoding.UTF8.GetBytes(e.Data.TrimStart('&')), "Content-Type: application/x-www-form-urlencoded\r\n");
        }

        /// <summary>
        /// Runs before each browser navigation.
        /// </summary>
        private void OnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            // A navigation to the redirect address carrying a code is cancelled, so that page
            // never loads. Any other navigation shows the loader, which OnLoadCompleted hides.
            if (SignInCode(e.Uri))
                e.Cancel = true;
            else
                MainViewModel.Instance.ShowBrowerNavigatingLoader = true;
        }

        /// <summary>Also on Navigated: IE raises no Navigating for a server's redirect.</summary>
        private void OnNavigated(object sender, NavigationEventArgs e) { SignInCode(e.Uri); }

        /// <summary>The provider redirects to the remembered redirect_uri with ?code=: the matching LoginVM method logs in with it.</summary>
        private bool SignInCode(Uri objUri)
        {
            // A null Uri is handled as an empty string, which has no query and so no code.
            string strURL = objUri == null ? "" : objUri.AbsoluteUri;
            // For example, a URL of the form "<redirect>?code=abc&state=1" gives "abc".
            string strCode = Query(strURL, "code");
            // The URL must start with the remembered redirect (ignoring case), and a sign-in must
            // be in progress.
            if (_strRedirect == null || strCode == null || !strURL.StartsWith(_strRedirect, StringComparison.OrdinalIgnoreCase))
                return false;
            // Cleared before dispatching, so the Navigated event that follows, or a repeated
            // redirect, cannot log in twice.
            _strRedirect = null;
            // Each LoginVM call is queued on the UI thread, not run inside the browser event.
            LoginVM objLogin = LoginVM.Instance;
            switch (_strProvider)
            {
                case "tcm": Ui(() => objLogin.OnTCMCleverResponseReceived(strCode)); break;
                case "google": Ui(() => objLogin.OnGoogleCodeReceived(strCode)); break;
                // This provider gets every query field as a list of "name=value" strings rather
                // than only the code.
                case "salesforce": Ui(() => objLogin.OnSalesForceSSOResponseReceived(new List<string>(objUri.Query.TrimStart('?').Split('&')))); break;
                case "classlink": Ui(() => objLogin.OnClassLinkResponseReceived(strCode)); break;
                case "garletix": Ui(() => objLogin.OnGarletixCodeReceived(strCode)); break;
                case "tally": Ui(() => objLogin.OnTallyCodeReceived(strCode)); break;
                // Any key not listed, including the default chosen in OnNavigateToURL, uses this
                // method.
                default: Ui(() => objLogin.OnCleverResponseReceived(strCode)); break;
            }
            // True tells OnNavigating to cancel the navigation; OnNavigated ignores it.
            return true;
        }

        /// <summary>
        /// Hides the loader that OnNavigating turned on.
        /// </summary>
        private void OnLoadCompleted(object sender, NavigationEventArgs e) { MainViewModel.Instance.ShowBrowerNavigatingLoader = false; }

        /// <summary>MReadManager: opens the downloaded reader (Config.MreadReaderPath) on the decrypted book, with the book's extracted reader
        /// theme; first this book's unsynced annotations go up and the server's copy comes down (both complete offline too).</summary>
        private void OnLaunchBook(object sender, LaunchBookEventArgs e)
        {
            // Off the UI thread, the call is re-run on the UI thread and waits.
            if (OffUi(() => OnLaunchBook(sender, e)))
                return;
            try
            {
                // The book is read from <ProductLocalFilePath>/<ID>/<ID>.html and decrypted with
                // the event's key into a file, whose path is kept for deletion in ShowComponent.
                _strBookFile = SecurityVM.Instance.CreateDecryptedFile(Path.Combine(Config.ProductLocalFilePath, e.ID, e.ID + ".html"), e.Key);
                // The reader's own page in its web folder, as a file URI.
                string strPage = new Uri(Path.Combine(Config.MreadReaderPath, "web", "index.html")).AbsoluteUri;
                // With no theme ID, the path is the theme folder itself; the test on the next
                // lines then leaves the theme out.
                string strTheme = Path.Combine(Config.ReaderThemePath, e.strReaderThemeID ?? "");
                // Set before the asynchronous sync, so that leaving the reader meanwhile clears it
                // and the navigation below is skipped.
                _bReaderOpen = true;
                MainViewModel.Instance.HeaderTitle = e.Title;
                // Each parameter is escaped separately. The book is passed as the decrypted copy's
                // file URI, and the theme parameter is added only when an ID was given and its
                // folder exists.
                string strURL = strPage + "?book=" + Uri.EscapeDataString(new Uri(_strBookFile).AbsoluteUri) + "&id=" + Uri.EscapeDataString(e.ID)
                    + "&user=" + Uri.EscapeDataString(LoginVM.Instance.UserName ?? "") + "&title=" + Uri.EscapeDataString(e.Title ?? "")
                    + (!string.IsNullOrEmpty(e.strReaderThemeID) && Directory.Exists(strTheme) ? "&theme=" + Uri.EscapeDataString(new Uri(strTheme).AbsoluteUri) : "");
                // The order is: this book's annotations are uploaded, then the server's copy is
                // synced, and only when both complete is the page opened, on the UI thread and
                // only if the reader is still open by then.
                AnnotationsManager.Instance.UpdateProductDataOnServer(e.ID, new Action(() => AnnotationsManager.Instance.SyncProductDataWithServer(e.ID,
                    new Action(() => Ui(() => { if (_bReaderOpen) browser.Navigate(strURL); })))));
            }
            catch (Exception ex)
            {
                // Any failure, such as decryption or a bad path, is logged and the reader is not
                // opened.
                HandleException.ExceptionLogging(Config.LogFile, "MainWindow :: OnLaunchBook() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Runs when ProductResourcesManager is done with a reader request.
        /// </summary>
        private void OnUnblockUI(object sender, MReadBrowserEventArgs e)
        {
            Ui(() =>
            {
                // Removes the lock border from the reader's request.
                brdReaderLock.Visibility = Visibility.Collapsed;
                // The reply can also ask to leave the reader, which returns to the library and
                // tears the reader down in ShowComponent.
                if (e.CloseBrowser)
                    ComponentViewManager.ShowComponent(MagicComponent.Library);
            });
        }

        /// <summary>A reply to the page: calls its script function with the data (on the UI thread).</summary>
        private void Script(string strFunction, string strData)
        {
            // An empty function name means the sender expects no reply.
            if (string.IsNullOrEmpty(strFunction))
                return;
            // Queued, because the managers reply from their own threads.
            Ui(() =>
            {
                // InvokeScript throws when the page has no such function or no page is loaded. The
                // error is logged, not raised.
                try { browser.InvokeScript(strFunction, strData); }
                catch (Exception ex) { HandleException.ExceptionLogging(Config.LogFile, "MainWindow :: Script() " + strFunction + " " + ex.Message, ex.StackTrace, Config.WriteLog); }
            });
        }

        /// <summary>The value of a query-string field of the URL, unescaped; null when absent.</summary>
        private static string Query(string strURL, string strName)
        {
            // The query starts after the first '?'; a null URL or one with no '?' gives null.
            int i = strURL == null ? -1 : strURL.IndexOf('?');
            // Fields are split on '&' and the first one whose name matches exactly
            // (case-sensitive) wins. For example, "p?code=x%2By&s=1" with "code" returns "x+y".
            // "code=" returns an empty string, not null.
            if (i >= 0)
                foreach (string strPart in strURL.Substring(i + 1).Split('&'))
                    if (strPart.StartsWith(strName + "="))
                        return Uri.UnescapeDataString(strPart.Substring(strName.Length + 1));
            // Reached when the name is absent.
            return null;
        }
        #endregion

        #region Video
        /// <summary>VideoManager: plays its decrypted Source while visible; releases it before the manager deletes it.</summary>
        private void OnVideoPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only "Visible" is handled; other properties return before any thread hop.
            if (e.PropertyName != "Visible" || OffUi(() => OnVideoPropertyChanged(sender, e)))
                return;
            // Showing sets the source from the manager's path and starts playback.
            if (VideoManager.Instance.Visible)
            {
                video.Source = new Uri(VideoManager.Instance.Source);
                video.Play();
            }
            else
            {
                // Stop then Close releases the media file, and the source is cleared so it is not
                // reopened.
                video.Stop();
                video.Close();
                video.Source = null;
            }
        }
        #endregion

        #region Confirmations
        /// <summary>
        /// Asks a yes/no question with the application's name as caption; true only for Yes.
        /// </summary>
        private static bool Ask(string strQuestion)
        {
            return MessageBox.Show(strQuestion, Config.ApplicationName, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// sender is the Reader that raised the confirmation, and it is told the answer directly.
        /// </summary>
        private void OnConfirmReaderDownload(object sender, EventArgs e)
        {
            Reader objReader = (Reader)sender;
            if (Ask("A new version of the reader is available. Download it now?"))
                objReader.ReaderDownloadConfirmed();
            else
                objReader.ReaderDownloadDenied();
        }

        /// <summary>
        /// Yes starts the installer download; no tells AppUpgrade the offer was discarded.
        /// </summary>
        private void OnAppUpgradeConfirmation(object sender, EventArgs e)
        {
            if (Ask("A new version of " + Config.ApplicationName + " is available. Install it now?"))
                AppUpgrade.Instance.Download();
            else
                AppUpgrade.Instance.AppUpgradeDiscarded();
        }

        /// <summary>
        /// sender is the product being opened.
        /// </summary>
        private void OnProductOptionalUpdate(object sender, EventArgs e)
        {
            ProductViewModel objProduct = (ProductViewModel)sender;
            // Yes upgrades the product and returns to the library instead of opening it.
            if (Ask("An update of '" + objProduct.Name + "' is available. Update it now?"))
            {
                objProduct.UpgradeProduct.Execute(null);
                ComponentViewManager.ShowComponent(MagicComponent.Library);
            }
            else
            {
                // No: the offer is dropped (OptionalUpdate false) and the product is selected
                // again as it stands.
                objProduct.OptionalUpdate = false;
                objProduct.SelectProduct.Execute(null);
            }
        }

        /// <summary>
        /// There is no choice here: the message is shown, the product is selected, and the view
        /// returns to the library.
        /// </summary>
        private void OnProductForceUpdate(object sender, EventArgs e)
        {
            MessageBox.Show("'" + ((ProductViewModel)sender).Name + "' must be updated before it opens.", Config.ApplicationName);
            ((ProductViewModel)sender).SelectProduct.Execute(null);
            ComponentViewManager.ShowComponent(MagicComponent.Library);
        }
        #endregion

        #region Login
        /// <summary>
        /// PasswordBox.Password cannot be bound, so each change is copied to the view model by
        /// hand.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e) { LoginVM.Instance.Password = pwdLogin.Password; }

        /// <summary>
        /// Any name other than "Password" and "GarletixUserName" focuses the user-name box.
        /// </summary>
        private void OnMoveFocus(object sender, MoveFocusEventArgs e)
        {
            // The cast to Control makes the three-way conditional type-check.
            Control objControl = e.FocusedProperty == "Password" ? pwdLogin : e.FocusedProperty == "GarletixUserName" ? (Control)txtCampionUserName : txtUserName;
            Ui(() => objControl.Focus());
        }

        /// <summary>
        /// The argument false is passed to Logout as it stands; its effect is decided in LoginVM.
        /// </summary>
        private void OnLogout(object sender, RoutedEventArgs e) { LoginVM.Instance.Logout(false); }

        /// <summary>Tally sign-in, as the other providers' commands start theirs: its page's code comes back through SignInCode ("tally").</summary>
        private void OnTallyLogIn(object sender, RoutedEventArgs e)
        {
            // The flag makes OnNavigateToURL choose "tally" for this page, whose redirect is not
            // compared.
            LoginVM.Instance.ProcessingTallySSOLogIn = true;
            // The login screen is hidden so that the browser page shows; OnLibrary brings it back
            // if the page is closed.
            LoginVM.Instance.ScreenVisibility = Visibility.Hidden;
            InternalBrowserManager.Instance.NavigateToURL(Config.TallyURL);
        }
        #endregion

        #region Header and library buttons
        /// <summary>Sync asks the server again, also in a restored session, whose stored list only its start loads.</summary>
        private void OnSync(object sender, RoutedEventArgs e)
        {
            // A static flag on CommonUtil shared with the sync code.
            CommonUtil._bPersistentLogIn = false;
            SyncVM.Instance.Sync();
        }
        /// <summary>
        /// The three panel buttons just ask their managers to open.
        /// </summary>
        private void OnAssessments(object sender, RoutedEventArgs e) { AssessmentManager.Instance.OpenAssessment(); }
        private void OnAccount(object sender, RoutedEventArgs e) { AccountPanelManager.Instance.OpenAccountPanel(); }
        private void OnAdmin(object sender, RoutedEventArgs e) { AdminPanelManager.Instance.OpenAdminPanel(); }

        /// <summary>
        /// The filter panel and its close button are toggled together.
        /// </summary>
        private void OnFilters(object sender, RoutedEventArgs e)
        {
            FiltersViewModel objFilters = FiltersViewModel.Instance;
            // Each click toggles the panel.
            objFilters.FilterViewVisibility = !objFilters.FilterViewVisibility;
            objFilters.FilterCloseBtnVisibility = objFilters.FilterViewVisibility;
        }

        /// <summary>
        /// The clicked button's DataContext is the product row it sits on.
        /// </summary>
        private void OnBookInfo(object sender, RoutedEventArgs e)
        {
            BookInfoViewModel.Instance.InitiateValues((ProductViewModel)((FrameworkElement)sender).DataContext);
            ComponentVisibilityManager.Instance.BookInfoVisibility = true;
        }

        /// <summary>
        /// Closing book info re-runs ShowLibrary to restore the header and shelf.
        /// </summary>
        private void OnCloseBookInfo(object sender, RoutedEventArgs e) { ComponentVisibilityManager.Instance.BookInfoVisibility = false; ShowLibrary(); }
        /// <summary>
        /// Leaves the open folder for the library's top level.
        /// </summary>
        private void OnFolderBack(object sender, RoutedEventArgs e) { ProductsViewModel.Instance.GetProductsOnBackToLibrary(); }
        /// <summary>
        /// The collection popup is closed through its view-model flag.
        /// </summary>
        private void OnCloseCollectionPopup(object sender, RoutedEventArgs e) { PopupViewModel.Instance.ShowHideCollectionPopup = false; }

        /// <summary>A notification's action: marks it read and opens what it names (ActionableObjectManager).</summary>
        private void OnNotification(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is the notification row.
            NotificationItemVM objItem = (NotificationItemVM)((FrameworkElement)sender).DataContext;
            // Marked read first, so it stays read even if the action below throws.
            objItem.Clicked.Execute(null);
            // EntityID fills two parameters of PerformAction. A failed action is logged rather
            // than raised.
            try { ActionableObjectManager.Instance.PerformAction(objItem.NotificationCategory, objItem.NotificationType, objItem.EntityID, objItem.EntityID, objItem.EntityTitle, objItem.ObjectID); }
            catch (Exception ex) { HandleException.ExceptionLogging(Config.LogFile, "MainWindow :: OnNotification() " + ex.Message, ex.StackTrace, Config.WriteLog); }
        }
        #endregion

        #region Popups: PSS, LAN, recorder, profile photo
        /// <summary>CloseOpenedPopUps (sync, admin panel, assessments) and logout.</summary>
        private void ClosePopups(object sender, EventArgs e)
        {
            // Queued, because the close events come from other threads.
            Ui(() =>
            {
                // Unchecking the toggle closes the notifications list.
                btnNotifications.IsChecked = false;
                // Collapsing the recorder also shows the browser again through the
                // IsVisibleChanged handler.
                brdPss.Visibility = brdRecorder.Visibility = Visibility.Collapsed;
                PopupViewModel.Instance.ShowHideCollectionPopup = false;
                LanConfigurationInfoViewModel.Instance.Visibility = false;
                WebCamManager.Instance.DisplayWebCam = false;
            });
        }

        /// <summary>
        /// Both PSS events land here.
        /// </summary>
        private void OnShowPss(object sender, EventArgs e)
        {
            Ui(() =>
            {
                // Filling the boxes raises their change handlers, which write the same values back
                // to PssViewModel. Null becomes an empty box.
                txtPssUser.Text = PssViewModel.Instance.ProviderUserName ?? "";
                pwdPss.Password = PssViewModel.Instance.ProviderPassword ?? "";
                brdPss.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Every keystroke is passed on, since the boxes are not bound.
        /// </summary>
        private void OnPssUserChanged(object sender, TextChangedEventArgs e) { PssViewModel.Instance.UpdateUserName(txtPssUser.Text); }
        private void OnPssPasswordChanged(object sender, RoutedEventArgs e) { PssViewModel.Instance.UpdatePassword(pwdPss.Password); }

        /// <summary>
        /// The view model is told before the popup border is hidden.
        /// </summary>
        private void OnClosePss(object sender, RoutedEventArgs e)
        {
            PssViewModel.Instance.OnClosePopup();
            brdPss.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The box is filled from the stored password, because a PasswordBox cannot be bound.
        /// </summary>
        private void OnLanSettings(object sender, RoutedEventArgs e)
        {
            pwdLan.Password = LanConfigurationInfoViewModel.Instance.Password ?? "";
            LanConfigurationInfoViewModel.Instance.Visibility = true;
        }

        /// <summary>
        /// The box's password is copied in before the file is written.
        /// </summary>
        private void OnSaveLan(object sender, RoutedEventArgs e)
        {
            // The view model is passed to its own method as the values to save.
            LanConfigurationInfoViewModel objLan = LanConfigurationInfoViewModel.Instance;
            objLan.Password = pwdLan.Password;
            objLan.Visibility = false;
            objLan.CreateUpdatedUserLanConfigurationFile(objLan);
        }

        /// <summary>
        /// Closing without saving only hides the panel.
        /// </summary>
        private void OnCloseLan(object sender, RoutedEventArgs e) { LanConfigurationInfoViewModel.Instance.Visibility = false; }

        /// <summary>The recorder shows when its recorder or player grid is switched on (header button, or a page's ShowRecorder/PlayAttachedAudio).</summary>
        private void OnRecorderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the two grid properties are acted on, and only while at least one grid is on.
            // This handler shows the recorder but never hides it.
            RecordAudioVM objRecorder = MainViewModel.Instance.RecordAudioVM;
            if ((e.PropertyName == "RecordAudioGridVisibility" || e.PropertyName == "PlayAudioGridVisibility") && (objRecorder.RecordAudioGridVisibility || objRecorder.PlayAudioGridVisibility))
                Ui(() => brdRecorder.Visibility = Visibility.Visible);
        }

        /// <summary>
        /// ShowRecorder gets an empty string here, unlike a page's request, and the recorder is
        /// shown directly.
        /// </summary>
        private void OnRecorder(object sender, RoutedEventArgs e) { MainViewModel.Instance.RecordAudioVM.ShowRecorder(string.Empty); brdRecorder.Visibility = Visibility.Visible; }
        /// <summary>
        /// Each recorder button maps to one RecordAudioVM method.
        /// </summary>
        private void OnRecordStart(object sender, RoutedEventArgs e) { MainViewModel.Instance.RecordAudioVM.OnStartRecordingAudio(); }
        private void OnRecordStop(object sender, RoutedEventArgs e) { MainViewModel.Instance.RecordAudioVM.OnStopRecordingAudio(); }
        private void OnRecordPlay(object sender, RoutedEventArgs e) { MainViewModel.Instance.RecordAudioVM.OnPlayAudio(); }
        private void OnRecordPause(object sender, RoutedEventArgs e) { MainViewModel.Instance.RecordAudioVM.OnPauseAudio(); }
        private void OnRecordStopPlaying(object sender, RoutedEventArgs e) { MainViewModel.Instance.RecordAudioVM.OnStopAudio(); }
        private void OnRecordReplay(object sender, RoutedEventArgs e) { MainViewModel.Instance.RecordAudioVM.OnReplayAudio(); }
        /// <summary>
        /// Attaching raises AttachAudio, which sends the file to the page and closes the recorder.
        /// </summary>
        private void OnRecordAttach(object sender, RoutedEventArgs e) { MainViewModel.Instance.RecordAudioVM.OnAttachAudio(); }

        /// <summary>Closes the recorder; a running recording is stopped first, as the Stop button does.</summary>
        private void OnRecorderClose(object sender, RoutedEventArgs e)
        {
            // A visible start-recording state is treated as a recording that is running.
            if (MainViewModel.Instance.RecordAudioVM.StartRecordingVisibility)
                MainViewModel.Instance.RecordAudioVM.OnStopRecordingAudio();
            // The recorder view is reset so the next opening starts clean.
            MainViewModel.Instance.RecordAudioVM.ResetRecorderView();
            brdRecorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The webcam panel opens showing the user's current photo.
        /// </summary>
        private void OnProfilePhoto(object sender, RoutedEventArgs e)
        {
            WebCamManager.Instance.DisplayWebCam = true;
            LoadProfileImage();
        }

        /// <summary>The webcam (stand-in) grabs a frame into the file WebCamManager uploads; it is shown until uploaded.</summary>
        private void OnTakePhoto(object sender, RoutedEventArgs e)
        {
            // The frame is written to <UserProfileImage>\UserProfileImageToUpload.png, and the
            // returned path is displayed.
            string strFrame = WebCamFrame.Grab(Config.UserProfileImage + "\\UserProfileImageToUpload" + CommonUtil.ConcatenateString(".", "png"));
            BitmapImage objImage = new BitmapImage();
            objImage.BeginInit();
            // OnLoad reads the whole file at EndInit, so the image holds no lock on it and the
            // file can be written again or uploaded.
            objImage.CacheOption = BitmapCacheOption.OnLoad;
            // GetFullPath, because a BitmapImage needs an absolute URI.
            objImage.UriSource = new Uri(Path.GetFullPath(strFrame));
            objImage.EndInit();
            imgProfile.Source = objImage;
        }

        /// <summary>WebCamManager.LoadProfileImage: shows the user's photo from the server.</summary>
        private void LoadProfileImage()
        {
            // Runs when the webcam panel opens and whenever WebCamManager asks for a reload.
            BitmapImage objImage = new BitmapImage();
            objImage.BeginInit();
            // The image cache is bypassed, so the same URL is fetched again after a new photo is
            // uploaded.
            objImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // The request asks for a 150×150 image of this user in the configured tenant, with the
            // name escaped.
            objImage.UriSource = new Uri(Config.ProfileURL + "?tenant=" + Config.Tenant + "&wd=150&ht=150&userName=" + Uri.EscapeDataString(LoginVM.Instance.UserName ?? ""));
            objImage.EndInit();
            imgProfile.Source = objImage;
        }

        /// <summary>
        /// Closing the webcam only clears the manager's flag.
        /// </summary>
        private void OnCloseWebCam(object sender, RoutedEventArgs e) { WebCamManager.Instance.DisplayWebCam = false; }
        #endregion

        #region Helpers
        /// <summary>
        /// Queues the action and returns at once; the order of queued actions is kept.
        /// </summary>
        private void Ui(Action objAction) { Dispatcher.BeginInvoke(objAction); }

        /// <summary>Off the UI thread: runs the action there (waiting) and returns true.</summary>
        private bool OffUi(Action objAction)
        {
            // On the UI thread the caller simply goes on.
            if (Dispatcher.CheckAccess())
                return false;
            // Invoke blocks until the action has run. The action re-enters the caller, which then
            // passes this check, and true tells the caller to stop.
            Dispatcher.Invoke(objAction);
            return true;
        }

        /// <summary>Re-reads a list whose view model rebuilt its items.</summary>
        private void Refresh(ItemsControl objList)
        {
            // Queued, because the rebuild events come from other threads.
            Ui(() =>
            {
                // UpdateTarget re-reads the bound path, which picks up a new collection instance.
                // A list with no binding skips this step.
                BindingExpression objBinding = objList.GetBindingExpression(ItemsControl.ItemsSourceProperty);
                if (objBinding != null)
                    objBinding.UpdateTarget();
                // Items.Refresh redraws the items, which covers items changed in place.
                objList.Items.Refresh();
            });
        }
        #endregion
    }
}
