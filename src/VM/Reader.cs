/*
 * Keeps a local reader installation current by comparing the version and checksum in its
 * version.xml with what the server offers, then downloading, extracting and verifying reader.zip.
 * Control passes asynchronously from Update through CheckForUpdate and ProcessResponse to
 * OnReaderUpdateResponseSuccess, which raises ConfirmReaderDownload. The confirmation handler
 * calls ReaderDownloadConfirmed, which leads to StartDownload and then DownloadCompleted and
 * Unzip, and Unzip can loop back into CheckForUpdate. Finishing and failure paths call
 * OnUpdateComplete, which hides the popup and raises ReaderUpdateProcessComplete. Version,
 * MD5CheckSum and ServerPath carry state between these steps, and progress and messages go to the
 * shared popup view models.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Threading;
using System.Windows;
using System.Threading;
using evranex.Properties;
using evranex.com.magic.config;
using evranex.com.magic.backgroundTasks;
using evranex.com.magic.model;
using evranex.com.magic.vo.backgroundTasks;
using evranex.com.magic.events;
using evranex.com.magic.vo;

using Ionic.Zip;

namespace evranex.com.magic.vm
{
    public class Reader
    {
        #region public members
        /// <summary>
        /// Raised from OnUpdateComplete once the flow ends, whether the reader was updated, skipped
        /// or failed, so subscribe before calling Update.
        /// </summary>
        public event EventHandler ReaderUpdateProcessComplete;
        /// <summary>
        /// Static, so one subscriber serves every Reader. It is raised when the server reports a
        /// downloadable build, and the handler is expected to answer with ReaderDownloadConfirmed
        /// or ReaderDownloadDenied.
        /// </summary>
        public static event EventHandler ConfirmReaderDownload;

        /// <summary>
        /// Raised when the version check starts and again when unzipping starts, so a listener can
        /// move focus to the popup.
        /// </summary>
        public static event EventHandler focusmanagerreader;
        #endregion public members

        #region variable(s)
        /// <summary>
        /// A single client shared by every download of this reader. StartDownload attaches its
        /// handlers and DownloadCompleted detaches them again.
        /// </summary>
        DownloadFileAsyncExtended _objDownloadClient = new DownloadFileAsyncExtended();
        private DispatcherTimer _objDispatcherTimer;
        private string _strUpdatedVersion;

        /// <summary>
        /// Parent folder of LocalRootPath. reader.zip is stored here, and the archive is extracted
        /// here.
        /// </summary>
        private string _strLocalRootContainer;
        #endregion variable(s)

        #region constructor(s)
        public Reader()
        {

        }

        public Reader(string strReaderName, string strReaderLocalRootPath)
        {
            Name = strReaderName;
            LocalRootPath = strReaderLocalRootPath;
            // String.Replace is ordinal and removes every occurrence. For example, Name "Sapphire"
            // with root "C:\apps\sapphire" gives "C:\apps\", but a root spelled "C:\Apps\Sapphire"
            // is left unchanged.
            _strLocalRootContainer = LocalRootPath.Replace(Name.ToLower(), "");
        }
        #endregion constructor(s)

        #region public properties
        public string Name { get; private set; }

        public string Version { get; private set; }

        /// <summary>
        /// Filled from the md5 element of version.xml and compared after extraction with the hash
        /// computed over the extracted folder.
        /// </summary>
        public string MD5CheckSum { get; private set; }

        public string LocalRootPath { get; private set; }

        /// <summary>
        /// Download URL taken from readerPath in the server response. StartDownload needs it to be
        /// a valid absolute URI.
        /// </summary>
        public string ServerPath { get; private set; }
        #endregion public properties

        #region public methods
        /// <summary>
        /// Entry point of the update flow, with three starting cases: the reader is installed,
        /// nothing is present at all, or a downloaded zip has not been extracted yet.
        /// </summary>
        public void Update()
        {
            MainViewModel.Instance.PopupManager.PopupMessage = Resources.READER_VERSION_CHECKING_MSG;
            MainViewModel.Instance.PopupManager.DisplayMessagePopup = true;

            if (Reader.focusmanagerreader != null)
                Reader.focusmanagerreader(this, new EventArgs());


            using (StreamReader streamReader = null)
            {
                try
                {
                    string filePath = LocalRootPath + "\\version.xml";
                    if (File.Exists(filePath))
                    {
                        Version = ReadVersionInfoFromXML();
                        if (Name.Trim().ToLower().Equals(Resources.SAPPHIRE.ToLower()))
                        {
                            CheckForUpdate();

                        }
                        else
                        {
                            CheckForUpdate();
                        }

                    }
                    else if (!File.Exists(_strLocalRootContainer + "\\reader.zip"))
                    {
                        Version = "1.0";

                        CheckForUpdate();
                    }
                    else
                    {
                        // A zip is cached but not extracted. It is unzipped first, and the server
                        // check runs afterwards.
                        Unzip(true);
                    }
                }
                catch (Exception e)
                {
                    // A failure still ends the flow, so listeners waiting on
                    // ReaderUpdateProcessComplete are released.
                    OnUpdateComplete();
                    evranex.com.utils.HandleException.ExceptionLogging(Config.LogFile, "Update() " + e.Message, e.StackTrace, Config.WriteLog);
                }
            }
        }

        /// <summary>
        /// Called by the ConfirmReaderDownload handler once the user accepts the download.
        /// </summary>
        public void ReaderDownloadConfirmed()
        {
            Download();
        }

        public void ReaderDownloadDenied()
        {
            OnUpdateComplete();
        }

        /// <summary>
        /// Re-extracts the cached zip without asking the server, unless the checksum check after
        /// extraction turns that check on.
        /// </summary>
        public void ForceUnzip()
        {
            Unzip(false);
        }

        /// <summary>
        /// Refreshes Version and MD5CheckSum from disk, logging any parse error instead of
        /// throwing.
        /// </summary>
        public void ConfirmVersion()
        {
            try
            {
                Version = ReadVersionInfoFromXML();
            }
            catch (Exception e)
            {
                evranex.com.utils.HandleException.ExceptionLogging(Config.LogFile, "Reader :: ConfirmVersion() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Returns "0" when version.xml is missing or has no version element. For example,
        /// &lt;reader&gt;&lt;version&gt;2.3&lt;/version&gt;&lt;md5&gt;…&lt;/md5&gt;&lt;/reader&gt;
        /// returns "2.3" and stores the md5 text in MD5CheckSum.
        /// </summary>
        public string ReadVersionInfoFromXML()
        {
            string strVersion = "0";

            string filePath = LocalRootPath + "\\version.xml";
            evranex.com.utils.HandleException.ExceptionLogging(Config.LogFile, "Reader :: ReadVersionInfoFromXML() Version file exist:" + (File.Exists(filePath)), filePath, Config.WriteLog);
            if (File.Exists(filePath))
            {
                XmlTextReader textReader = new XmlTextReader(filePath);
                // With no resolver, external resources such as DTDs referenced by the file are not
                // fetched.
                textReader.XmlResolver = null;
                textReader.WhitespaceHandling = WhitespaceHandling.None;

                // IsStartElement calls MoveToContent, so an XML declaration read here is skipped
                // and the root element is examined next.
                textReader.Read();

                while (!textReader.EOF)
                {
                    if (textReader.IsStartElement())
                    {
                        // Steps inside the root element onto its first child.
                        textReader.Read();

                        // Each ReadElementString consumes one flat child and moves to the next
                        // node. The loop stops at the root's end tag, where IsStartElement then
                        // returns false and the outer loop breaks. A child that contains elements
                        // makes ReadElementString throw.
                        while (textReader.NodeType == XmlNodeType.Element && textReader.NodeType != XmlNodeType.EndElement)
                        {
                            String strName = textReader.Name;
                            String strValue = textReader.ReadElementString(strName);

                            // Element names are matched after trimming and lowercasing, so
                            // <Version> and <MD5> also count. Unknown children are read and
                            // ignored.
                            switch (strName.Trim().ToLower())
                            {
                                case "version":
                                    strVersion = strValue;
                                    break;

                                case "md5":
                                    MD5CheckSum = strValue;

                                    break;
                            }
                        }
                    }
                    else
                        break;
                }

                textReader.Close();
            }

            return strVersion;
        }

        #endregion public methods

        #region private methods
        /// <summary>
        /// Unzip the reader to the fixed installation path
        /// </summary>
        private void Unzip(bool bCheckForUpdateAfterUnzip)
        {
            string strMD5 = string.Empty;
            PopupViewModel.Instance.ProgressBarVisibility = false;
            PopupViewModel.Instance.ShowAnimation = true;
            PopupViewModel.Instance.PopupMessage = Resources.READER_UNZIPPING_MSG;
            PopupViewModel.Instance.DisplayMessagePopup = true;
            // Dispatcher.Invoke runs the focus handler on the UI thread, whichever thread reaches
            // Unzip.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (Reader.focusmanagerreader != null)
                {
                    Reader.focusmanagerreader(this, new EventArgs());
                }
            }));

            string strZipPath = _strLocalRootContainer + "\\reader.zip";
            FileInfo fi = new FileInfo(strZipPath);
            if (fi.Exists)
            {
                try
                {
                    // The archive is checked before the installed folder is deleted, so an
                    // unreadable zip leaves the existing reader in place.
                    bool isZipValid = Ionic.Zip.ZipFile.CheckZip(strZipPath);
                    if (isZipValid)
                    {
                        #region Clean up corrupted reader download
                        if (Directory.Exists(LocalRootPath))
                        {
                            // Deletes the whole installed folder so no files from the old build
                            // remain next to the extracted ones.
                            Directory.Delete(LocalRootPath, true); //added the true since on delete all folder and files will be deleted so no need to loop and delete file and folder one by one.
                        }
                        #endregion Clean up corrupted reader download

                        UnzipTaskVO objUnzipTaskVO = new UnzipTaskVO();
                        objUnzipTaskVO.ZipFilePath = strZipPath;
                        // Extraction goes into the container folder, so the archive is expected to
                        // hold the reader's own folder, which recreates LocalRootPath.
                        objUnzipTaskVO.UnzipPath = _strLocalRootContainer;
                        objUnzipTaskVO.DeleteZipAfterExtraction = false;

                        Unzip objUnzipManager = new Unzip();
                        // The callback runs after extraction finishes and decides whether the flow
                        // ends or goes on to the server.
                        objUnzipManager.StartTask(objUnzipTaskVO, () =>
                        {
                            string strLocalXmlFilePath = LocalRootPath + "\\version.xml";
                            if (File.Exists(strLocalXmlFilePath))
                            {
                                Version = ReadVersionInfoFromXML();
                                // For the Sapphire reader only the web subfolder is hashed; for
                                // any other reader the whole folder is hashed.
                                strMD5 = Name.Trim().ToLower().Equals(Resources.SAPPHIRE.ToLower()) ? evranex.com.utils.CommonUtil.CalculateMd5ForFolder(LocalRootPath + "\\web") : evranex.com.utils.CommonUtil.CalculateMd5ForFolder(LocalRootPath);

                            }
                            // An empty hash (no version.xml after extraction) or a mismatch with
                            // the md5 from version.xml forces a server check, except for a reader
                            // named exactly "Classic" (case-sensitive), which just completes.
                            if (string.IsNullOrEmpty(strMD5) || !strMD5.Equals(MD5CheckSum))
                            {
                                if (!Name.Equals("Classic"))
                                {
                                    // Keeps the version read from disk; only an empty one is
                                    // replaced with "0.1" before it is sent to the server.
                                    Version = !string.IsNullOrEmpty(Version) ? Version : "0.1";
                                    bCheckForUpdateAfterUnzip = true;
                                }
                            }

                            //Check for update from server after unzip when required, otherwise finish
                            if (bCheckForUpdateAfterUnzip)
                            {
                                // Returning here stops OnUpdateComplete from running now; it runs
                                // later, when the server flow finishes.
                                CheckForUpdate();
                                return;
                            }
                            OnUpdateComplete();
                        });
                    }
                    else
                        OnUpdateComplete();
                }
                catch (Exception e)
                {
                    OnUpdateComplete();
                    evranex.com.utils.HandleException.ExceptionLogging(Config.LogFile, "Reader :: Unzip() " + e.Message, e.StackTrace, Config.WriteLog);
                }
            }
            else
                OnUpdateComplete();
        }

        /// <summary>
        /// Offline, the update step is skipped and the flow completes. Otherwise the server reply
        /// is handled asynchronously in ProcessResponse.
        /// </summary>
        private void CheckForUpdate()
        {
            //If network not available dont check for update and continue
            if (utils.Network.IsAvailable)
            {
                //Call the web method now 
                ServiceManager.Instance.DownloadLatestReader(Name, Version, (dynObj) =>
                {
                    ProcessResponse(dynObj);
                });
            }
            else
                OnUpdateComplete();
        }

        /// <summary>
        /// The reply is expected to hold a downloadServiceResponse object with a code. A
        /// non-numeric code fails TryParse and becomes 0, which falls to default.
        /// </summary>
        private void ProcessResponse(dynamic dynObj)
        {
            try
            {
                //Note :-  dynamic objects are not able to use extension methods. currently using this approach
                dynObj = dynObj["downloadServiceResponse"];
                int intStatus;
                Int32.TryParse(dynObj.code.ToString(), out intStatus);

                // Only 200 continues. The listed error codes share the default branch and simply
                // end the flow.
                switch (intStatus)
                {
                    //200 = success
                    case 200:
                        OnReaderUpdateResponseSuccess(dynObj);
                        break;
                    //an error occured while checking for update
                    case 500:
                    case 6001:
                    case 6002:
                    case 6003:
                    case 6004:
                    default:
                        OnUpdateComplete();
                        break;
                }
            }
            catch (Exception e)
            {

                OnUpdateComplete();
                evranex.com.utils.HandleException.ExceptionLogging(Config.LogFile, "Reader :: ProcessResponse() " + e.Message, e.StackTrace, Config.WriteLog);
            }

        }

        /// <summary>
        /// isDownloadable is compared without regard to case, so "True" and "TRUE" both start the
        /// confirmation step. Any other value ends the flow.
        /// </summary>
        private void OnReaderUpdateResponseSuccess(dynamic dynObj)
        {
            try
            {
                string strDownloadableStatus = dynObj.isDownloadable.ToString();
                ServerPath = dynObj.readerPath.ToString();
                _strUpdatedVersion = dynObj.readerVersion.ToString();
                #region Notify knowledge the latest version
                if (strDownloadableStatus.ToUpper() == "true".ToUpper())
                {
                    EventHandler confirmDownload = Reader.ConfirmReaderDownload;
                    if (confirmDownload != null)
                    {
                        Reader.ConfirmReaderDownload(this, new EventArgs());
                    }
                    else
                    {
                        // With no confirmation handler subscribed yet, a one-second timer polls
                        // until one appears instead of dropping the offer.
                        DispatcherTimer objDispatcherTimer = new DispatcherTimer();
                        objDispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                        objDispatcherTimer.Tick += new EventHandler(objDispatcherTimer_Tick);
                        objDispatcherTimer.Start();
                    }
                }
                else
                {
                    OnUpdateComplete();
                }
                #endregion
            }
            catch (Exception e)
            {

                OnUpdateComplete();
                evranex.com.utils.HandleException.ExceptionLogging(Config.LogFile, "Reader :: OnReaderUpdateResponseSuccess() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Each tick stops the timer and either raises the confirmation once a handler exists or
        /// restarts the timer for another second.
        /// </summary>
        private void objDispatcherTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer objDispatcherTimer = (DispatcherTimer)sender;
            objDispatcherTimer.Stop();
            EventHandler confirmDownload = Reader.ConfirmReaderDownload;
            if (confirmDownload != null)
            {
                // Removing a newly created delegate works because delegates compare equal when
                // their target and method match.
                objDispatcherTimer.Tick -= new EventHandler(objDispatcherTimer_Tick);
                Reader.ConfirmReaderDownload(this, new EventArgs());
            }
            else
                objDispatcherTimer.Start();
        }

        /// <summary>
        /// The popup is hidden before listeners run, so a listener may show its own popup.
        /// </summary>
        private void OnUpdateComplete()
        {
            EventHandler updateComplete = ReaderUpdateProcessComplete;
            MainViewModel.Instance.PopupManager.DisplayMessagePopup = false;
            if (updateComplete != null)
                updateComplete(this, new EventArgs());
        }

        /// <summary>
        /// Runs only after the user agrees. Losing the network between the check and the
        /// confirmation ends the flow.
        /// </summary>
        private void Download()
        {
            //This method will get invoked after use confirms that he wishes to download the latest version.
            if (utils.Network.IsAvailable)
            {
                StartDownload(false);
            }
            else
                OnUpdateComplete();
        }

        /// <summary>
        /// bResume is passed through to the download client. Download always starts a fresh
        /// download here.
        /// </summary>
        private void StartDownload(bool bResume)
        {
            MainViewModel.Instance.PopupManager.PopupMessage = Resources.READER_DOWNLOADING_MSG;
            PopupViewModel.Instance.DisplayMessagePopup = true;
            PopupViewModel.Instance.ShowAnimation = false;
            PopupViewModel.Instance.ProgressBarVisibility = true;


            try
            {
                // Handlers are added on every call and removed in DownloadCompleted, so each
                // completed download leaves none behind.
                _objDownloadClient.DownloadProgressChanged += new EventHandler<FileDownloadProgressChangedEventArgs>(DownloadProgressChanged);
                _objDownloadClient.DownloadCompleted += new EventHandler<FileDownloadCompletedEventArgs>(DownloadCompleted);

                _objDownloadClient.ProgressUpdateFrequency = DownloadFileAsyncExtended.UpdateFrequency.EVERY_MB;

                string strDownloadPath = _strLocalRootContainer + "\\reader.zip";

                DownloadParams objDownParams = new DownloadParams();
                // An invalid ServerPath makes the Uri constructor throw, which the catch turns
                // into a finished flow.
                objDownParams.Uri = new Uri(ServerPath);
                objDownParams.Path = strDownloadPath;
                objDownParams.ExtraInfo = Name;

                _objDownloadClient.DowloadFileAsync(ServerPath, strDownloadPath, objDownParams, bResume);
            }
            catch (Exception e)
            {
                OnUpdateComplete();
                evranex.com.utils.HandleException.ExceptionLogging(Config.LogFile, "Reader :: StartDownload() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }

        private void DownloadProgressChanged(object sender, FileDownloadProgressChangedEventArgs e)
        {
            try
            {
                DownloadParams objDownParams = (DownloadParams)(e.userToken);
                objDownParams.TotalByte = e.TotalBytesToReceive;
                objDownParams.ReceivedByte = e.BytesReceived;

                // For example, 3 MB received of 10 MB gives 30.0, shown as 30. Rounding down means
                // 100 shows only when every byte has arrived. A TotalByte of 0 yields Infinity or
                // NaN, which Convert.ToInt32 rejects, and that error is logged.
                double percentage = (double)objDownParams.ReceivedByte / (double)objDownParams.TotalByte * 100;
                ReaderDownloadPercentage = Convert.ToInt32(Math.Floor(percentage));
            }
            catch (Exception exc)
            {
                evranex.com.utils.HandleException.ExceptionLogging(Config.LogFile, "Reader :: DownloadProgressChanged() " + exc.Message, exc.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Static pass-through to the shared popup progress bar, so it reflects whichever reader
        /// updated it last.
        /// </summary>
        public static int ReaderDownloadPercentage
        {
            get
            {
                return PopupViewModel.Instance.ProgressBarValue;
            }
            set
            {
                PopupViewModel.Instance.ProgressBarValue = value;
            }
        }

        /// <summary>
        /// The token is the DownloadParams instance from StartDownload, already filled in by the
        /// progress callbacks.
        /// </summary>
        private void DownloadCompleted(object sender, FileDownloadCompletedEventArgs e)
        {
            DownloadParams objUserToken = (DownloadParams)(e.userToken);
            try
            {
                //Eg: Simple solution :) Since X4Downloader UI thread is after settings all its values(filesize etc.) downloadfileAsync exits and eventhandler is a bit early cuating filesize to be false
                System.Threading.Thread.Sleep(100);

                // Detached first so a later StartDownload does not attach the same handlers twice.
                _objDownloadClient.DownloadProgressChanged -= new EventHandler<FileDownloadProgressChangedEventArgs>(DownloadProgressChanged);
                _objDownloadClient.DownloadCompleted -= new EventHandler<FileDownloadCompletedEventArgs>(DownloadCompleted);

                #region DOWNLOAD COMPLETED - VALIDATE FILE SIZE CHECK UNZIP POST UNZIP DELETE ZIP
                Boolean fileValidated = false;
                //Completed
                if (objUserToken.ReceivedByte == objUserToken.TotalByte && objUserToken.TotalByte != 0)
                {
                    fileValidated = true;
                }

                if (fileValidated)
                {
                    // After a successful download, no second server check follows unless the
                    // checksum mismatch turns it on.
                    Unzip(false);
                }
                else //If download is not complete. Network!!!
                {
                    // An incomplete download while offline shows a message on the login screen
                    // before the flow ends.
                    if (!utils.Network.IsAvailable)
                    {
                        LoginVM.Instance.LogInErrorVisibililty = true;
                        LoginVM.Instance.LogInErrorMsg = Resources.INTERNET_UNAVAILABLE;
                    }
                    OnUpdateComplete();
                }
                #endregion DOWNLOAD COMPLETED - VALIDATE FILE SIZE CHECK UNZIP POST UNZIP DELETE ZIP
            }
            catch (Exception exc)
            {
                evranex.com.utils.HandleException.ExceptionLogging(Config.LogFile, "Reader :: DownloadCompleted() " + exc.Message, exc.StackTrace, Config.WriteLog);
            }
        }

        #endregion private methods

    }
}
