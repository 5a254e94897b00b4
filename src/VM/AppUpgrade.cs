/*
 * Runs the app's self-upgrade: it sends the running assembly's version to the server, reads the
 * reply and then either waits for a listener to confirm an upgrade, reports that no installer is
 * coming, or starts a sync when the main view model flags the app as old-versioned.
 * CheckForAppUpgrade sets LocalRootPath and hands ProcessResponse to ServiceManager as the reply
 * callback, so it must run before Download or AppUpgradeDiscarded use that folder. Download
 * fetches either Setup.msi or Installer.zip, reports progress into the splash progress bar, and on
 * a full download either launches the setup or unzips and launches installer.exe before raising
 * ExitApplicationEvent. Every failure path ends in OnUpdateError, which sets
 * AppUpgradeProcessCompleted and raises OnInstallerDownloadError.
 */
using System;
using System.Windows.Threading;
using evranex.com.magic.config;
using evranex.com.magic.backgroundTasks;
using evranex.com.magic.model;
using evranex.com.utils;
using System.IO;
using System.Reflection;
using evranex.com.magic.vo;
using evranex.com.magic.vo.backgroundTasks;
using evranex.Properties;

namespace evranex.com.magic.vm
{
    public class AppUpgrade
    {
        private DispatcherTimer _objTimer;
        private static AppUpgrade _objInstance;
        private DownloadFileAsyncExtended _objDownloadClient = new DownloadFileAsyncExtended();

        public static AppUpgrade Instance
        {
            // Creates the one shared instance on first read and returns that same instance
            // afterwards.
            get { return _objInstance ?? (_objInstance = new AppUpgrade()); }
        }
        public EventHandler AppUpgradeConfirmationFromUser;
        public EventHandler ExitApplicationEvent;
        /// <summary>
        /// Static backing delegate, so subscribers are shared by the whole class; it is raised each
        /// time this class shows a popup (version check, old-version wait, download, unzip).
        /// </summary>
        private static EventHandler _objAppUpgradeFocus;
        public static event EventHandler appupgradefocus { add { _objAppUpgradeFocus += value; } remove { _objAppUpgradeFocus -= value; } }
        public EventHandler OnInstallerDownloadError;
        public bool AppUpgradeProcessCompleted;
        public String ServerPath { get; private set; }
        public String LocalRootPath { get; private set; }
        /// <summary>
        /// Holds no value of its own: reads and writes go straight to the popup view model's splash
        /// progress bar.
        /// </summary>
        public int SetupDownloadPercentage { get { return PopupViewModel.Instance.SplashScreenProgressBarValue; } set { PopupViewModel.Instance.SplashScreenProgressBarValue = value; } }

        // Dynamic object
        private void ProcessResponse(dynamic dynObj)
        {
            try
            {
                int nResponseCode;
                // A code that fails to parse leaves nResponseCode at 0 and falls to the error
                // branch; a reply without "status" throws on the dynamic access and is caught
                // below.
                Int32.TryParse(dynObj["status"].code.ToString(), out nResponseCode);

                switch (nResponseCode)
                {
                    case 200:
                        OnValidateAppUpgradeResponseSuccess(dynObj);
                        break;
                    default:
                        OnUpdateError();
                        break;
                }
            }
            catch (Exception e)
            {
                OnUpdateError();                
                HandleException.ExceptionLogging(Config.LogFile, "AppUpgrade :: ProcessResponse() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }

        // Dynamic object
        private void OnValidateAppUpgradeResponseSuccess(dynamic dynObj)
        {
            try
            {
                // In the old-version case no timer starts, so neither the confirmation nor the
                // download-error event is raised from here; only the wait popup and a sync
                // (skipped if one is already running) happen.
                if (MainViewModel.Instance.isOldVersioned)
                {
                    PopupViewModel.Instance.DisplayMessagePopup = true;
                    PopupViewModel.Instance.PopupMessage = "Please wait while app is upgrading";
                    if (_objAppUpgradeFocus != null)
                        _objAppUpgradeFocus(this, new EventArgs());
                    if (!SyncVM.Instance.SyncFlag)
                        SyncVM.Instance.Sync();
                }
                else
                {
                    String strValue = dynObj["data"].updaterequire.ToString();

                    // Searches the lower-cased text of "data" for "packageurl" to choose a key: if
                    // it is present, packageUrl wins over downloadurl.
                    Boolean bHasPackageUrl = dynObj["data"].ToString().ToLower().Contains("packageurl");
                    ServerPath = bHasPackageUrl ? dynObj["data"].packageUrl.ToString() : dynObj["data"].downloadurl.ToString();

                    // Comparison ignores case, so "True" or "TRUE" also count; an upgrade also
                    // needs a non-empty URL, otherwise the no-upgrade timer runs.
                    if (strValue.ToUpper() == "true".ToUpper() && !String.IsNullOrEmpty(ServerPath))
                    {
                        // The one-second timer defers the confirmation event to the dispatcher and
                        // lets it retry until a handler is attached.
                        _objTimer = new DispatcherTimer();
                        _objTimer.Interval = new TimeSpan(0, 0, 1);
                        _objTimer.Tick += objTimer_Tick;
                        _objTimer.Start();
                    }
                    else
                    {
                        _objTimer = new DispatcherTimer();
                        _objTimer.Interval = new TimeSpan(0, 0, 1);
                        _objTimer.Tick += objTimerShowView_Tick;
                        _objTimer.Start();
                    }
                }
            }
            catch (Exception e)
            {
                OnUpdateError();
                HandleException.ExceptionLogging(Config.LogFile, "AppUpgrade :: OnValidateAppUpgradeResponseSuccess() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Each tick detaches and stops the timer; if nobody is subscribed to
        /// AppUpgradeConfirmationFromUser it re-attaches and restarts, polling every second until a
        /// subscriber appears, then raises the event once.
        /// </summary>
        private void objTimer_Tick(object sender, EventArgs e)
        {
            _objTimer = (DispatcherTimer)sender;
            _objTimer.Tick -= objTimer_Tick;
            _objTimer.Stop();
            if (AppUpgradeConfirmationFromUser != null) AppUpgradeConfirmationFromUser(this, new EventArgs());
            else { _objTimer.Tick += objTimer_Tick; _objTimer.Start(); }
        }

        private void objTimerShowView_Tick(object sender, EventArgs e)
        {
            _objTimer = (DispatcherTimer)sender;
            _objTimer.Tick -= objTimerShowView_Tick;
            _objTimer.Stop();
            // Same polling as objTimer_Tick, but before raising OnInstallerDownloadError it
            // removes the local installer folder and everything in it.
            if (OnInstallerDownloadError != null)
            {
                if (Directory.Exists(LocalRootPath))
                    Directory.Delete(LocalRootPath, true);
                OnInstallerDownloadError(this, new EventArgs());
            }
            else { _objTimer.Tick += objTimerShowView_Tick; _objTimer.Start(); }
        }

        private void OnUpdateComplete(Boolean bPackageDownloaded = false)
        {
            // Invoke runs the block synchronously on the application's dispatcher thread, so calls
            // from download or unzip callbacks touch the view models there.
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                      new Action(
                                      delegate
                                      {
                                          AppUpgradeProcessCompleted = true;
                                          HandleException.ExceptionLogging(Config.LogFile, "app upgrade done 0", "0", Config.WriteLog);
                                          PopupViewModel.Instance.DisplaySplashScreenMessagePopup = false;

                                          // True only from the unzip path, which launches the
                                          // extracted Installer\installer.exe; the plain setup
                                          // path launches the downloaded Setup.msi.
                                          if (bPackageDownloaded)
                                              System.Diagnostics.Process.Start(LocalRootPath + @"\Installer\installer.exe");
                                          else
                                              System.Diagnostics.Process.Start(LocalRootPath + @"\Setup.msi");

                                          // Waits one second after starting the installer before
                                          // raising the exit event.
                                          System.Threading.Thread.Sleep(1000);

                                          ExitApplication();
                                      }));
        }

        private void OnUpdateError(String strMessage = "")
        {
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                          new Action(
                          delegate
                          {
                              // The process is marked completed on failure too; an empty message
                              // skips the message box, so discarding or a bad status reply fails
                              // silently apart from the event.
                              AppUpgradeProcessCompleted = true;

                              PopupViewModel.Instance.DisplaySplashScreenMessagePopup = false;
                              if (!String.IsNullOrEmpty(strMessage))
                                  CommonUtil.ShowMessage(strMessage);

                              if (OnInstallerDownloadError != null)
                                  OnInstallerDownloadError(this, new EventArgs());
                          }));
        }

        /// <summary>
        /// Deletes the download folder, then ends through the error path with no message so
        /// listeners receive OnInstallerDownloadError.
        /// </summary>
        public void AppUpgradeDiscarded()
        {
            if(Directory.Exists(LocalRootPath))
                Directory.Delete(LocalRootPath, true);

            OnUpdateError();
        }

        public void Download()
        {
            // Offline check happens before any popup is shown or handler attached, so no download
            // state is set up in that case.
            if (!Network.IsAvailable)
            {
                OnUpdateError(Resources.INTERNET_UNAVAILABLE);
                return;
            }

            StartDownload(false);
        }

        /// <summary>
        /// bResume is passed straight to DowloadFileAsync; Download always passes false.
        /// </summary>
        private void StartDownload(Boolean bResume)
        {

            PopupViewModel.Instance.DisplaySplashScreenMessagePopup = true;
            MainViewModel.Instance.PopupManager.SplashScreenPopupMessage = evranex.Properties.Resources.APP_UPGRADE_MSG_TEXT;
            PopupViewModel.Instance.SplashScreenProgressBarVisibility = true;

            MainViewModel.Instance.PopupManager.PopupMessage = evranex.Properties.Resources.APP_UPGRADE_MSG_TEXT;
            PopupViewModel.Instance.ShowAnimation = false;
            PopupViewModel.Instance.ProgressBarVisibility = true;
            if (_objAppUpgradeFocus != null) _objAppUpgradeFocus(this, new EventArgs());


            // Download the new setup
            try
            {
                // Handlers are attached on every call and detached in DownloadCompleted or in the
                // catch below.
                _objDownloadClient.DownloadProgressChanged += DownloadProgressChanged;
                _objDownloadClient.DownloadCompleted += DownloadCompleted;
                _objDownloadClient.ProgressUpdateFrequency = DownloadFileAsyncExtended.UpdateFrequency.ALERT_ON_TIME;
            
                String strLocalPath = String.Empty;
                DownloadParams objParam = new DownloadParams();
                // Any ".zip" in the URL selects the package route: for example ".../app.zip?v=2"
                // saves Installer.zip tagged "Package", while ".../setup.msi" saves Setup.msi
                // tagged "Setup"; DownloadCompleted branches on this tag.
                if (ServerPath.Contains(".zip"))
                {
                    strLocalPath = LocalRootPath + @"\Installer.zip";
                    objParam.ExtraInfo = "Package";
                }
                else
                {
                    strLocalPath = LocalRootPath + @"\Setup.msi";
                    objParam.ExtraInfo = "Setup";
                }

                objParam.Uri = new Uri(ServerPath);
                objParam.Path = strLocalPath;
                _objDownloadClient.DowloadFileAsync(ServerPath, strLocalPath, objParam, bResume);
            }
            catch (Exception e)
            {
                _objDownloadClient.DownloadProgressChanged -= DownloadProgressChanged;
                _objDownloadClient.DownloadCompleted -= DownloadCompleted;
                OnUpdateError("COD500: " + Resources.ERROR_500_OTHERS);
                HandleException.ExceptionLogging(Config.LogFile, "AppUpgrade :: StartDownload() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }

        private void DownloadProgressChanged(Object sender, FileDownloadProgressChangedEventArgs e)
        {
            try
            {
                // The token is the DownloadParams built in StartDownload; storing the byte counts
                // on it is what DownloadCompleted later checks for a full download.
                DownloadParams param = (DownloadParams)e.userToken;
                param.TotalByte = e.TotalBytesToReceive;
                param.ReceivedByte = e.BytesReceived;

                // Example: 512 of 2048 bytes gives 25.0, shown as 25; flooring keeps 2047 of 2048
                // at 99. A total of 0 yields NaN or infinity, Convert throws, and the catch only
                // logs it.
                double fPer = ((double)param.ReceivedByte / (double)param.TotalByte) * 100;
                SetupDownloadPercentage = Convert.ToInt32(Math.Floor(fPer));
                Reader.ReaderDownloadPercentage = Convert.ToInt32(Math.Floor(fPer));
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "AppUpgrade :: DownloadProgressChanged() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void DownloadCompleted(Object sender, FileDownloadCompletedEventArgs e)
        {
            DownloadParams param = (DownloadParams)e.userToken;
            try
            {
                // Pauses 100 ms before detaching the handlers and reading the final byte counts.
                System.Threading.Thread.Sleep(100);

                _objDownloadClient.DownloadProgressChanged -= DownloadProgressChanged;
                _objDownloadClient.DownloadCompleted -= DownloadCompleted;


                // Success needs the last progress event to show received equal to a non-zero
                // total; if no progress event ever fired both counts stay 0 and this falls to the
                // error branches.
                if (param.ReceivedByte == param.TotalByte && param.TotalByte != 0 && param.ExtraInfo.Equals("Setup"))
                {
                    OnUpdateComplete();
                }
                else if (param.ReceivedByte == param.TotalByte && param.TotalByte != 0 && param.ExtraInfo.Equals("Package"))
                {
                    Unzip();
                }
                else
                    if (!Network.IsAvailable)
                    {
                        OnUpdateError(Resources.INTERNET_UNAVAILABLE);
                    }
                    else
                    {
                        OnUpdateError("COD500: " + Resources.ERROR_500_OTHERS);
                    }
            }
            catch (Exception ex)
            {
                OnUpdateError("COD500: " + Resources.ERROR_500_OTHERS);
                HandleException.ExceptionLogging(Config.LogFile, "AppUpgrade :: DownloadCompleted() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Switches the popup from the progress bar to the animation, validates the downloaded zip
        /// with Ionic's CheckZip, extracts it into LocalRootPath while keeping the zip, and
        /// succeeds only if Installer\installer.exe exists afterwards.
        /// </summary>
        private void Unzip()
        {
            PopupViewModel.Instance.ProgressBarVisibility = false;
            PopupViewModel.Instance.ShowAnimation = true;
            PopupViewModel.Instance.PopupMessage = Resources.APP_UNZIPPING_MSG;
            PopupViewModel.Instance.DisplayMessagePopup = true;
            if (_objAppUpgradeFocus != null) _objAppUpgradeFocus(this, new EventArgs());

            string strZipPath = LocalRootPath + @"\Installer.zip";
            var objLocalInstaller = new FileInfo(strZipPath);

            if (objLocalInstaller.Exists)
            {
                try
                {
                    // Check if file not corrupt.
                    bool bIsValid = Ionic.Zip.ZipFile.CheckZip(strZipPath);
                    if (bIsValid)
                    {
                        UnzipTaskVO objUnzip = new UnzipTaskVO
                        {
                            ZipFilePath = strZipPath,
                            UnzipPath = LocalRootPath,
                            DeleteZipAfterExtraction = false,
                        };
                        Unzip objWorkingTasks = new Unzip();
                        // The callback runs when extraction finishes; a missing installer.exe
                        // after extraction is reported as the generic 500 error.
                        objWorkingTasks.StartTask(objUnzip, () =>
                        {
                            if (File.Exists(LocalRootPath + @"\Installer\installer.exe"))
                                OnUpdateComplete(true);
                            else
                                OnUpdateError("COD500: " + Resources.ERROR_500_OTHERS);
                        });
                    }
                    else
                        OnUpdateError("COD500: " + Resources.ERROR_500_OTHERS);
                }
                catch (Exception ex)
                {
                    OnUpdateError("COD500: " + Resources.ERROR_500_OTHERS);
                    HandleException.ExceptionLogging(Config.LogFile, "AppUpgrade :: Unzip() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
            }
            else
                OnUpdateError("COD500: " + Resources.ERROR_500_OTHERS);
        }

        /// <summary>
        /// Copies the delegate to a local before the null check, and clears the old-version flag
        /// before listeners are told to exit.
        /// </summary>
        private void ExitApplication()
        {
            var objExitApplicationEvent = ExitApplicationEvent;
            MainViewModel.Instance.isOldVersioned = false;
            if (objExitApplicationEvent != null) objExitApplicationEvent(this, new EventArgs());
        }

        /// <summary>
        /// Entry point of the upgrade flow: resets AppUpgradeProcessCompleted, shows the
        /// version-check popup and prepares the CommonDocuments\MagicswInstaller folder that all
        /// later paths build on. An exception here is only logged, not routed through
        /// OnUpdateError, so the completed flag stays false.
        /// </summary>
        public void CheckForAppUpgrade()
        {
            try
            {
                MainViewModel.Instance.PopupManager.DisplaySplashScreenMessagePopup = false;
                AppUpgradeProcessCompleted = false;

                MainViewModel.Instance.PopupManager.PopupMessage = evranex.Properties.Resources.APP_VERSION_CHECKING_MSG;
                PopupViewModel.Instance.DisplayMessagePopup = true;
                if (_objAppUpgradeFocus != null) _objAppUpgradeFocus(this,new EventArgs());
                PopupViewModel.Instance.ShowAnimation = true;
                PopupViewModel.Instance.ProgressBarVisibility = false;

                LocalRootPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\MagicswInstaller";
                if (!Directory.Exists(LocalRootPath))
                    Directory.CreateDirectory(LocalRootPath);
                Action<dynamic> objResponseHandler = dynObj =>
                {
                    ProcessResponse(dynObj);
                };
                Assembly objAssembly = Assembly.GetExecutingAssembly();
                String AppVersionName = objAssembly.GetName().Version.Major + "." + objAssembly.GetName().Version.Minor + "." + objAssembly.GetName().Version.Build;
                ServiceManager.Instance.ValidateLatestAppVersionFromServer(AppVersionName, objResponseHandler);
            }
            catch (Exception e)
            {
                HandleException.ExceptionLogging(Config.LogFile, "AppUpgrade :: CheckForAppUpgrade() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }
    }
}
