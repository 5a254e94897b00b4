using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;

using evranex.com.magic;
using evranex.com.magic.config;
using evranex.com.magic.constants;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.vm;
using evranex.com.magic.vm.Analytics;
using Newtonsoft.Json.Linq;
using Xunit;
using static Magic.Tests.TestSupport;

namespace Magic.Tests
{
    /// <summary>The content jobs (analytics, annotations, sync, reader config, profile photo, LAN settings, PSS) through the view
    /// models that load under Mono, against the stand-in server and a fresh data folder. Where a job's entry point reads LoginVM or
    /// MainViewModel (which cannot load here), the test starts at the ServiceManager reply handler that entry point hands over.</summary>
    [Collection("Database")]
    public class ContentJobTests : IClassFixture<ContentServerFixture>, IDisposable
    {
        private readonly ContentServerFixture _objServer;
        private readonly DatabaseManager _objDb = DatabaseManager.Instance;
        private readonly ServiceManager _objSM;
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the tenant from before
        /// the constructor sets "magic", and Dispose puts it back.
        /// </summary>
        private readonly string _strTenant = Config.Tenant;

        public ContentJobTests(ContentServerFixture objServer)
        {
            NoContext();
            _objSM = ServiceManager.Instance;
            _objServer = objServer;
            Config.ServerURL = objServer.URL;
            Config.Tenant = "magic";
            FreshDatabase(objServer.Folder, Securer("content-tests-master-key"));
        }

        public void Dispose()
        {
            Config.Tenant = _strTenant;
            // The "Database" collection makes xUnit run these tests one after another, since they
            // share the DatabaseManager singleton. Closing its connections here lets the next test
            // open its own fresh file.
            _objDb.CloseAllConnections();
        }

        #region -- helpers --
        /// <summary>Hands a ServiceManager reply to the view model's private reply handler (what its public method's callback does) and waits for it.</summary>
        private static void Reply(Action<Action<dynamic>> objCall, object objVM, string strHandler, Func<object, object[]> objArgs = null)
        {
            // Null if no non-public instance method has this name; the Invoke in the callback then
            // throws.
            MethodInfo objMethod = objVM.GetType().GetMethod(strHandler, BindingFlags.Instance | BindingFlags.NonPublic);
            ManualResetEvent objDone = new ManualResetEvent(false);
            // objDone is set only after the handler returns, so the asserts after Reply see its
            // effects. A handler that throws never sets it. By default the reply is the one
            // argument; objArgs maps it into handlers that take more.
            objCall(r => { objMethod.Invoke(objVM, objArgs == null ? new object[] { r } : objArgs(r)); objDone.Set(); });
            Wait(objDone);
        }

        /// <summary>Runs this thread's dispatcher (DispatcherTimers tick) until objDone holds or iMilliseconds pass.</summary>
        internal static void Pump(Func<bool> objDone, int iMilliseconds)
        {
            DispatcherFrame objFrame = new DispatcherFrame();
            DateTime dtEnd = DateTime.UtcNow.AddMilliseconds(iMilliseconds);
            DispatcherTimer objPoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            // The end time is checked only on a tick, so the frame can run up to about 50 ms past
            // iMilliseconds.
            objPoll.Tick += (s, e) => { if (objDone() || DateTime.UtcNow > dtEnd) objFrame.Continue = false; };
            objPoll.Start();
            Dispatcher.PushFrame(objFrame);
            // Stopped after the frame ends so the poll does not keep ticking into a later Pump's
            // frame.
            objPoll.Stop();
        }
        #endregion

        /// <summary>Analytics: statements the reader and HTML content hand over (a statement, or the content's transactionID/data wrapper) are
        /// stored and sent to the LRS by the sync process, which reports each one and the end. (StatementGenerator builds none here:
        /// CreateProductActivity and CreateLogInOutStatement read LoginVM.Instance.UserTypeInJSON.)</summary>
        [Fact]
        public void AnalyticsStatementsAreStoredAndSentToTheLRS()
        {
            NoContext();
            // New ids on each run keep the LRS Contains checks from matching another test's
            // statements on the shared server.
            string strID = Guid.NewGuid().ToString(), strWrapped = Guid.NewGuid().ToString();
            Func<string, string> objStatement = s => new JObject { ["id"] = s, ["actor"] = new JObject { ["name"] = "alice" }, ["verb"] = new JObject { ["id"] = "http://x/verbs/played" }, ["object"] = new JObject { ["id"] = "http://x/game/1001" } }.ToString();
            AnalyticsManager objAnalytics = AnalyticsManager.Instance;
            objAnalytics.AddTransactionData(objStatement(strID), "product");
            objAnalytics.AddTransactionData(new JObject { ["transactionID"] = strWrapped, ["data"] = objStatement(strWrapped) }.ToString(), "onStatementSent");
            // Not JSON, so nothing is stored: the assert below expects only the first two rows, in
            // the order they were added.
            objAnalytics.AddTransactionData("not json", "product");
            Assert.Equal(new[] { strID, strWrapped }, _objDb.FetchTincanTransactions().Tables[0].Rows.Cast<DataRow>().Select(r => r["ID"].ToString()));

            List<string> lstSent = new List<string>();
            ManualResetEvent objDone = new ManualResetEvent(false);
            // AdditionalInfo carries the second argument given to AddTransactionData ("product",
            // "onStatementSent").
            EventHandler<TransactionSynchronizedEventArgs> objSent = (s, e) => lstSent.Add(e.Transaction.ID + " " + e.Transaction.AdditionalInfo);
            EventHandler objSynched = (s, e) => objDone.Set();
            objAnalytics.TransactionSynchronized += objSent;
            objAnalytics.AnalyticsDataSynched += objSynched;
            try
            {
                objAnalytics.StartSynchronizationProcess();
                Wait(objDone);
            }
            finally
            {
                // AnalyticsManager is a singleton, so handlers left attached would fire in later
                // tests.
                objAnalytics.TransactionSynchronized -= objSent;
                objAnalytics.AnalyticsDataSynched -= objSynched;
            }

            Assert.Equal(new[] { strID + " product", strWrapped + " onStatementSent" }, lstSent);
            Assert.Empty(_objDb.FetchTincanTransactions().Tables[0].Rows);
            using (WebClient objClient = new WebClient())
            {
                string strLRS = objClient.DownloadString(_objServer.URL + "api/statements");
                Assert.Contains(strID, strLRS);
                Assert.Contains(strWrapped, strLRS);
            }
        }

        /// <summary>Annotations: the reader's bridge calls save an annotation (reply to its function with the transaction id), fetch it back
        /// (a page bookmark gets its strip id and title) and find the auto-bookmark; the auto sync uploads the unsynced ones and marks them
        /// synced. (The product sync reply cannot run here: OnSyncProductDataWithServerResponseReceived reads
        /// LoginVM.Instance.UserName before it wraps the server's annotations.)</summary>
        [Fact]
        public void AnnotationsAreSavedFetchedForTheReaderAndSyncedWithTheServer()
        {
            NoContext();
            AnnotationsManager objAnnotations = AnnotationsManager.Instance;
            // Under Mono that handler cannot be compiled; left subscribed it would stop ServiceManager's other subscribers of the reply.
            _objSM.SyncProductDataWithServerResponseRecieved -= (EventHandler<RestServiceResponseEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<RestServiceResponseEventArgs>), objAnnotations, "OnSyncProductDataWithServerResponseReceived");
            // Prefixed unique ids keep the server-side Contains checks from matching another run's
            // annotations.
            string strMark = "m-" + Guid.NewGuid().ToString("N"), strAuto = "a-" + Guid.NewGuid().ToString("N");
            List<AnnotationResponseEventArgs> lstReplies = new List<AnnotationResponseEventArgs>();
            EventHandler<AnnotationResponseEventArgs> objReply = (s, e) => lstReplies.Add(e);
            ManualResetEvent objUploaded = new ManualResetEvent(false);
            int iUploads = 0;
            EventHandler<RestServiceResponseEventArgs> objServerReply = (s, e) => { Interlocked.Increment(ref iUploads); objUploaded.Set(); };
            objAnnotations.SendData += objReply;
            try
            {
                objAnnotations.SaveDataInProductsInfoTable("{\"transactionId\":\"" + strMark + "\",\"userName\":\"alice\",\"content_id\":\"1001\",\"object_id\":\"5\",\"type_id\":\"1\",\"action\":\"add\",\"path\":\"5\",\"responseFunction\":\"onSaved\"}");
                objAnnotations.SaveDataInProductsInfoTable("{\"transactionId\":\"" + strAuto + "\",\"userName\":\"alice\",\"content_id\":\"1001\",\"object_id\":\"9\",\"type_id\":8,\"type\":\"autobookmark\",\"pageTitle\":\"Chapter 2\",\"action\":\"add\"}");
                objAnnotations.FetchDataFromProductsInfoTable("{\"userName\":\"alice\",\"content_id\":\"1001\",\"object_id\":\"5\",\"type_id\":\"1\",\"responseFunction\":\"onView\"}");

                // The save reply comes first. The view reply is taken as the last one, whatever
                // else is sent in between.
                Assert.Equal(JSPropertyType.saveAnnotations, lstReplies[0].DataType);
                Assert.Equal(strMark + " onSaved", lstReplies[0].Data + " " + lstReplies[0].ResponseFunction);
                AnnotationResponseEventArgs objView = lstReplies.Last();
                Assert.Equal(JSPropertyType.viewAnnotations + " onView", objView.DataType + " " + objView.ResponseFunction);
                JObject objMark = JObject.Parse(objView.Data);
                // A page bookmark for object_id 5 comes back with path "bookmarkStrip_5" and title
                // "Page 5".
                Assert.Equal("bookmarkStrip_5 Page 5 " + strMark, objMark["path"] + " " + objMark["title"] + " " + objMark["transactionId"]);
                // The responseFunction given at save time is not returned with the data.
                Assert.Null(objMark["responseFunction"]);
                // Only transactionId and pageTitle come back for the auto-bookmark, although
                // type_id was saved as a number and is looked up as a string.
                Assert.Equal("{\"transactionId\":\"" + strAuto + "\",\"pageTitle\":\"Chapter 2\"}",
                    objAnnotations.FetchAutoBookMarkInfo("{\"userName\":\"alice\",\"content_id\":\"1001\",\"type_id\":\"8\"}"));

                // Attached only now, so the save and fetch calls above are not counted as uploads.
                _objSM.UpdateProductDataResponseRecieved += objServerReply;
                objAnnotations.StartAutoSyncAnnotations();
                objAnnotations.StartAutoSyncAnnotations();   // while the first sync runs: no second sync
                Wait(objUploaded);
                // Gives a second upload time to arrive. Without this wait, iUploads being 1 would
                // not show that only one sync ran.
                Thread.Sleep(1000);
            }
            finally
            {
                objAnnotations.SendData -= objReply;
                _objSM.UpdateProductDataResponseRecieved -= objServerReply;
            }

            Assert.Equal(1, iUploads);
            Assert.Empty(_objDb.FetchDirtyDataOfAnnotation().Tables["ProductInformation"].Rows);
            string strServer = Post("SyncProductDataWithServer", new NameValueCollection { { "userName", "alice" }, { "productId", "1001" } }).ToString();
            Assert.Contains(strMark, strServer);
            Assert.Contains(strAuto, strServer);
        }

        /// <summary>Data sync, the 24-hour sync once the reader is updated: a missing or empty sync-time file is written with the time now and a
        /// recent one is left alone. (The sync itself, from the button, an old file or CheckForForceSync, cannot run here: SyncVM.Sync reads
        /// MainViewModel.Instance.PopupManager and CheckForForceSync LoginVM.Instance.ScreenVisibility.)</summary>
        [Fact]
        public void AutoSyncKeepsARecentSyncTimeAndWritesAMissingOne()
        {
            NoContext();
            // ReaderUpdater is a singleton; the flag is restored in finally.
            bool bReaderUpdated = ReaderUpdater.Instance.ReaderUpdateProcessCompleted;
            try
            {
                ReaderUpdater.Instance.ReaderUpdateProcessCompleted = true;
                Directory.CreateDirectory(Config.UserResourcePath);
                // One hour old: within 24 hours, in the invariant format the sync-time file is
                // parsed with below.
                string strRecent = DateTime.UtcNow.AddHours(-1).ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                File.WriteAllText(Config.SyncTimeFilePath, strRecent);
                SyncVM.Instance.CheckLastSync();
                // Runs the dispatcher the whole 1.2 s, so any timer CheckLastSync starts gets to
                // tick before the file is checked.
                Pump(() => false, 1200);
                Assert.Equal(strRecent, File.ReadAllText(Config.SyncTimeFilePath));
                Assert.False(SyncVM.Instance.SyncFlag);

                foreach (bool bEmpty in new[] { true, false })
                {
                    if (bEmpty)
                        File.WriteAllText(Config.SyncTimeFilePath, "");
                    else
                        File.Delete(Config.SyncTimeFilePath);
                    SyncVM.Instance.CheckLastSync();
                    // Waits for the file to be written again, up to 5 s. An empty file and a
                    // missing one must both end up holding a time.
                    Pump(() => File.Exists(Config.SyncTimeFilePath) && File.ReadAllText(Config.SyncTimeFilePath) != "", 5000);
                    DateTime dtSaved = DateTime.ParseExact(File.ReadAllText(Config.SyncTimeFilePath), "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    // Compared with UtcNow, so the saved time is expected in UTC.
                    Assert.True(Math.Abs((DateTime.UtcNow - dtSaved).TotalMinutes) < 1);
                }
            }
            finally
            {
                ReaderUpdater.Instance.ReaderUpdateProcessCompleted = bReaderUpdated;
            }
        }

        /// <summary>Reader config, Nuclei visibility and LRS details from the replies ReaderConfig's callbacks get (its Fetch methods read LoginVM.Instance.Token/UserName): the reader
        /// config is saved and the tenant's audio-recording switch applied, the Nuclei visibility is stored and written into the saved
        /// config, the LRS details are kept; refused requests change nothing.</summary>
        [Fact]
        public void ReaderConfigNucleiVisibilityAndLRSDetailsComeFromTheServer()
        {
            NoContext();
            ReaderConfig objReaderConfig = ReaderConfig.Instance;
            string strToken = Token();
            string strFile = Config.ReaderConfigFilePath + GlobalConstants.READER_CONFIG_JSON_FILE_NAME;
            bool bSync = Config.SyncProductResources, bNuclei = Config.NucleiBundleAccess;
            try
            {
                // Set false first, so the assert after the good reply shows that the reply
                // switched both on.
                Config.UpdateSyncProductResourcesStatus(false);
                // A refused token must not create the config file.
                Reply(cb => _objSM.FetchReaderConfigJSON("expired", cb), objReaderConfig, "ProcessResponse");
                Assert.False(File.Exists(strFile));
                Reply(cb => _objSM.FetchReaderConfigJSON(strToken, cb), objReaderConfig, "ProcessResponse");
                Assert.True(Config.SyncProductResources && Config.SyncProductResourcesTeacherSubmission);

                Config.NucleiBundleAccess = false;
                Reply(cb => _objSM.FetchNucleiConfigJSON("nobody", cb), objReaderConfig, "ProcessNucleiResponse");
                Assert.False(Config.NucleiBundleAccess);
                // Turns every true in the saved config false, so the assert below shows that the
                // Nuclei reply wrote the flag back into it.
                File.WriteAllText(strFile, File.ReadAllText(strFile).Replace("true", "false"));
                Reply(cb => _objSM.FetchNucleiConfigJSON("alice", cb), objReaderConfig, "ProcessNucleiResponse");
                Assert.True(Config.NucleiBundleAccess);
                // configReaderJson is a string holding a JSON array, so it is parsed a second
                // time.
                JArray objSaved = JArray.Parse((string)JObject.Parse(File.ReadAllText(strFile))["configReaderJson"]);
                Assert.True((bool)objSaved[0]["magic"]["Collaboration"]["enabled"]);

                // Cleared so the refused reply can be seen to leave it null.
                objReaderConfig.LRSCOnfig = null;
                Reply(cb => _objSM.FetchLRSDetailsJSON("expired", cb), objReaderConfig, "ProcessLRSJSON");
                Assert.Null(objReaderConfig.LRSCOnfig);
                Reply(cb => _objSM.FetchLRSDetailsJSON(strToken, cb), objReaderConfig, "ProcessLRSJSON");
                Assert.Equal(_objServer.URL + "api/", (string)JObject.Parse(objReaderConfig.LRSCOnfig)["endpoint"]);

                // A game hands them on in one script block however often it is launched (under Mono the first launch fails whole on
                // ProductResourcesManager, the later ones at Open on LoginVM: neither can load here).
                string strPage = Config.ProductLocalFilePath + "1008/indexmb.html";
                Directory.CreateDirectory(Path.GetDirectoryName(strPage));
                File.WriteAllText(strPage, "<html><body><p>Number Hunt</p></body></html>");
                ProductViewModel objGame = new ProductViewModel(new evranex.com.magic.vo.Product { ID = "1008", Name = "Number Hunt", Type = ProductType.MGAME });
                for (int i = 0; i < 3; i++)
                    Assert.ThrowsAny<Exception>(() => typeof(ProductsViewModel).GetMethod("LaunchProduct", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ProductsViewModel.Instance, new object[] { objGame, EventArgs.Empty }));
                // Splitting on the script text and skipping the first part counts its occurrences.
                // For "a X b X c" that gives 2, so Single means three launches wrote it once.
                Assert.Single(File.ReadAllText(strPage).Split(new[] { "window.scormData=" + objReaderConfig.LRSCOnfig }, StringSplitOptions.None).Skip(1));

                // The Nuclei bundles the server lists: a bundle folder without its version file is downloaded again, and the process ends.
                NucleiBundleVM objNuclei = NucleiBundleVM.Instance;
                // Reset so the assert below shows that this run reached the end.
                objNuclei.NucleiBundleDownloadProcessComplete = false;
                Directory.CreateDirectory(Config.NucleiBundlePath + "nuclei\\mathtools");
                Reply(cb => _objSM.GetNucleiInfoFromServer(cb), objNuclei, "ProcessResponse");
                Pump(() => objNuclei.NucleiBundleDownloadProcessComplete, 10000);
                Assert.True(objNuclei.NucleiBundleDownloadProcessComplete);
            }
            finally
            {
                Config.UpdateSyncProductResourcesStatus(bSync);
                Config.NucleiBundleAccess = bNuclei;
            }
        }

        /// <summary>Profile photo, the fetch replies WebCamManager handles: no image on the server clears ProfileImageFlag; an uploaded one is
        /// saved and sets it and ProfileImageDownloadComplete. (Upload and fetch start in OnUploadProfileImageButtonClick and
        /// FetchProfileImage, which read LoginVM.Instance.UserName.)</summary>
        [Fact]
        public void ProfileImageFlagsFollowTheServersImage()
        {
            NoContext();
            WebCamManager objCam = WebCamManager.Instance;
            // Auto-reset, so the second Wait needs a new fetch reply and is not released by the
            // first.
            AutoResetEvent objFetched = new AutoResetEvent(false);
            EventHandler<RestServiceResponseEventArgs> objHandler = (s, e) => objFetched.Set();
            _objSM.FetchProfileImageResponseReceived += objHandler;
            try
            {
                // Set first so the assert shows that the fetch for "pat", who has no image,
                // cleared it.
                objCam.ProfileImageFlag = true;
                _objSM.FetchProfileImage(Config.Tenant, "150", "150", "pat");
                Wait(objFetched);
                Assert.False(objCam.ProfileImageFlag);

                using (WebClient objClient = new WebClient())
                    objClient.UploadData(Config.UploadProfileImageURL.Replace("[USERNAME]", "alice").Replace("[TENANT]", Config.Tenant), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
                objCam.ProfileImageDownloadComplete = false;
                _objSM.FetchProfileImage(Config.Tenant, "150", "150", "alice");
                Wait(objFetched);
                // The download completes after the reply event, so the test polls for up to 5 s.
                Assert.True(SpinWait.SpinUntil(() => objCam.ProfileImageDownloadComplete, 5000));
                Assert.True(objCam.ProfileImageFlag && File.Exists(Config.ProfileImagePath));
            }
            finally
            {
                _objSM.FetchProfileImageResponseReceived -= objHandler;
            }
        }

        /// <summary>LAN settings: the LAN content-server settings the view saves are read back at the next start; a file without the three keys
        /// changes nothing, and reading always closes the settings view.</summary>
        [Fact]
        public void LanSettingsAreSavedAndReadBack()
        {
            LanConfigurationInfoViewModel objLan = LanConfigurationInfoViewModel.Instance;
            // The view model is a singleton; the values are put back in finally.
            string[] arrBefore = { objLan.LocalContentPath, objLan.UserName, objLan.Password };
            try
            {
                objLan.LocalContentPath = @"\\lan-server\content";
                objLan.UserName = "lanuser";
                // The quote checks that the password survives writing and reading the file.
                objLan.Password = "lan\"pass";
                objLan.CreateUpdatedUserLanConfigurationFile(objLan);
                // None of the other saved values contains "pass", so this shows the password is
                // not written as plain text.
                Assert.DoesNotContain("pass", File.ReadAllText(Config.LANContentServerFilePath));
                objLan.LocalContentPath = objLan.UserName = objLan.Password = null;
                // Set first so the assert shows that reading closes the view.
                objLan.Visibility = true;
                objLan.ReadLanConfigurationFile(objLan);
                Assert.Equal(new[] { @"\\lan-server\content", "lanuser", "lan\"pass" }, new[] { objLan.LocalContentPath, objLan.UserName, objLan.Password });
                Assert.False(objLan.Visibility);

                // Password is missing, so none of the three values change.
                File.WriteAllText(Config.LANContentServerFilePath, "{\"LocalContentPath\":\"x\",\"UserName\":\"y\"}");
                objLan.ReadLanConfigurationFile(objLan);
                Assert.Equal("lanuser", objLan.UserName);
            }
            finally
            {
                objLan.LocalContentPath = arrBefore[0];
                objLan.UserName = arrBefore[1];
                objLan.Password = arrBefore[2];
            }
        }

        /// <summary>PSS tools, from the provider-info reply (Open, GetPssDetails, OnSave and Launch read LoginVM.Instance.Token): the credentials
        /// saved for a PSS tool fill the popup, which is shown and then closed by the view.</summary>
        [Fact]
        public void PssToolShowsTheSavedProviderCredentials()
        {
            NoContext();
            string strToken = Token();
            ManualResetEvent objSaved = new ManualResetEvent(false);
            // The body uses unquoted keys and an escaped quote in the password (p"w), which must
            // come back unchanged.
            _objSM.SavePssUserNamePassword(Config.SavePssUrl, "{data:{providerUserPassword:\"p\\\"w\",providerUserName:\"bob\",toolId:\"77\",token:\"" + strToken + "\"}}", r => objSaved.Set());
            Wait(objSaved);

            PssViewModel objPss = PssViewModel.Instance;
            int iShown = 0;
            EventHandler objShown = (s, e) => iShown++;
            objPss.DisplayPssPopUpView += objShown;
            try
            {
                Reply(cb => _objSM.GetuserProviderInfo(Config.GetPssURL.Replace("[TOOLID]", "77").Replace("[TOKEN]", strToken), cb),
                      objPss, "ProcessUserProviderInfo", r => new object[] { "2002", r, "77" });
            }
            finally
            {
                objPss.DisplayPssPopUpView -= objShown;
            }
            Assert.Equal("2002 77 bob p\"w PSS", string.Join(" ", objPss.ID, objPss.LaunchToolId, objPss.ProviderUserName, objPss.ProviderPassword, objPss.ToolType));
            Assert.Contains("Poll Maker", objPss.HeaderText);
            // Exactly one popup event for one reply.
            Assert.True(iShown == 1 && objPss.PssPopupVisibility);
            objPss.OnClosePopup();
            Assert.False(objPss.PssPopupVisibility);
        }

        /// <summary>A PSSX tool the user saved nothing for yet (alice's 1014, tool 78): the provider-info reply opens the popup that asks
        /// for the credentials, with empty ones and the tool's name and type.</summary>
        [Fact]
        public void PssxToolWithNothingSavedAsksForTheCredentials()
        {
            NoContext();
            string strToken = Token();
            PssViewModel objPss = PssViewModel.Instance;
            int iShown = 0;
            EventHandler objShown = (s, e) => iShown++;
            objPss.DisplayPssxPopUpView += objShown;
            try
            {
                Reply(cb => _objSM.GetuserProviderInfo(Config.GetPssURL.Replace("[TOOLID]", "78").Replace("[TOKEN]", strToken), cb),
                      objPss, "ProcessUserProviderInfo", r => new object[] { "1014", r, "78" });
            }
            finally
            {
                objPss.DisplayPssxPopUpView -= objShown;
            }
            // The empty name and password join as empty strings, which gives three spaces between
            // "78" and "PSSX".
            Assert.Equal("1014 78   PSSX", string.Join(" ", objPss.ID, objPss.LaunchToolId, objPss.ProviderUserName, objPss.ProviderPassword, objPss.ToolType));
            Assert.Contains("Math Practice Portal", objPss.HeaderText);
            Assert.True(iShown == 1 && objPss.PssxPopupVisibility);
            objPss.OnClosePopup();

            // The service may answer null (not "") for credentials never saved: the same popup, with empty ones.
            objPss.DisplayPssxPopUpView += objShown;
            Reply(cb => _objSM.GetuserProviderInfo(Config.GetPssURL.Replace("[TOOLID]", "78").Replace("[TOKEN]", strToken), cb), objPss, "ProcessUserProviderInfo", r =>
            {
                JToken objInfo = ((JToken)r).SelectToken("externalToolValueServiceRes.thirdPartyUserInfoVO");
                objInfo["providerUserName"] = objInfo["providerUserPassword"] = null;
                return new object[] { "1014", r, "78" };
            });
            objPss.DisplayPssxPopUpView -= objShown;
            // Null credentials give the same popup and come out as "" rather than null.
            Assert.True(iShown == 2 && objPss.ProviderUserName == "" && objPss.ProviderPassword == "");
            objPss.OnClosePopup();
        }

        /// <summary>An audio recording's duration (ProductResourcesManager.FindAudioDuration, which cannot load here) reads durationString from
        /// WMPLib: the hand-written interfaces must be called by dispatch id, not by a vtable slot they do not declare.</summary>
        [Fact]
        public void MediaDurationIsReadByDispatchId()
        {
            MethodInfo objNewMedia = typeof(WMPLib.WindowsMediaPlayer).GetMethod("newMedia");
            Type objMedia = objNewMedia.ReturnType;
            foreach (Type objType in new[] { objMedia, typeof(WMPLib.WindowsMediaPlayer) })
                Assert.Equal(ComInterfaceType.InterfaceIsIDispatch, objType.GetCustomAttribute<InterfaceTypeAttribute>().Value);
            // The ids are pinned here; a changed id breaks the late-bound call.
            Assert.Equal(758, objMedia.GetProperty("durationString").GetGetMethod().GetCustomAttribute<DispIdAttribute>().Value);
            Assert.Equal(41, objNewMedia.GetCustomAttribute<DispIdAttribute>().Value);
        }
    }
}
