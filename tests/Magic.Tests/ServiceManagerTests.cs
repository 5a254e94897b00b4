/*
 * Drives each ServiceManager conversation against the server the fixture runs, the way the view
 * models use it, and checks the codes and fields in the JSON replies. Each test subscribes to the
 * matching reply event or passes a callback, starts the request, and awaits the reply through a
 * TaskCompletionSource that Within limits to 20 seconds. ServiceManager and DatabaseManager are
 * singletons shared by every test, so each handler a test adds is removed in a finally block. The
 * constructor re-points Config at the fixture and rebuilds the database before each test, and
 * Dispose closes the database connections afterwards.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using csecure.com.security;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static Magic.Tests.TestSupport;

namespace Magic.Tests
{
    /// <summary>ServiceManager against the stand-in server, as the view models call it: one test per conversation with its error paths.</summary>
    [Collection("Database")]
    public class ServiceManagerTests : IClassFixture<ContentServerFixture>, IDisposable
    {
        /// <summary>
        /// Shared by every test in the class; supplies the server's base URL and the folder that
        /// holds the database.
        /// </summary>
        private readonly ContentServerFixture _objServer;
        /// <summary>
        /// The singleton keeps its event subscriptions between tests, which is why every handler
        /// below is unsubscribed once its reply arrives.
        /// </summary>
        private readonly ServiceManager _objSM = ServiceManager.Instance;
        private readonly DatabaseManager _objDb = DatabaseManager.Instance;

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs before every test.
        /// </summary>
        public ServiceManagerTests(ContentServerFixture objServer)
        {
            _objServer = objServer;
            // Every request URL ServiceManager builds starts from Config.ServerURL, so this points
            // them all at the fixture's server.
            Config.ServerURL = objServer.URL;
            // The company check in the sign-in test compares the reply's appId with this same
            // string.
            Config.AppID = "MAGIC-DESKTOP";
            // One securer built from a fixed key is given to both the database and ServiceManager,
            // so content each of them encrypts can be read by the other.
            SecurityManager objSecurer = Securer("service-tests-master-key");
            FreshDatabase(objServer.Folder, objSecurer);
            _objSM.SetContentSecurer(objSecurer);
        }

        public void Dispose()
        {
            // Runs after each test and releases the singleton's open connections, so they do not
            // carry over into the next test's fresh database.
            _objDb.CloseAllConnections();
        }

        #region -- helpers --
        /// <summary>Awaits a task for at most 20 s.</summary>
        private static async Task<T> Within<T>(Task<T> objTask)
        {
            // WhenAny completes with whichever task finishes first; if the 20 s delay wins, the
            // assert fails with the message. The reply task is not cancelled in that case.
            Assert.True(await Task.WhenAny(objTask, Task.Delay(20000)) == objTask, "no reply within 20 s");
            // The reply task has already finished by this point, so this await returns its result
            // at once, or rethrows the exception it ended with.
            return await objTask;
        }

        /// <summary>Runs objCall and returns the reply event's args.</summary>
        private static async Task<RestServiceResponseEventArgs> Reply(Action<EventHandler<RestServiceResponseEventArgs>> objAdd,
            Action<EventHandler<RestServiceResponseEventArgs>> objRemove, Action objCall)
        {
            // TrySetResult keeps only the first reply; later raises of the same event are ignored
            // rather than throwing.
            TaskCompletionSource<RestServiceResponseEventArgs> objReply = new TaskCompletionSource<RestServiceResponseEventArgs>();
            EventHandler<RestServiceResponseEventArgs> objHandler = (s, e) => objReply.TrySetResult(e);
            // The handler is attached before the request starts, so a reply raised synchronously
            // inside objCall is still caught.
            objAdd(objHandler);
            try
            {
                objCall();
                return await Within(objReply.Task);
            }
            finally
            {
                // This also runs when Within's assert fails, so a timed-out test leaves no stray
                // handler on the singleton.
                objRemove(objHandler);
            }
        }

        /// <summary>Runs objCall and returns the reply event's Response (Task&lt;JToken&gt; crashes Mono 6.8 on arm64).</summary>
        private static async Task<object> Answer(Action<EventHandler<RestServiceResponseEventArgs>> objAdd,
            Action<EventHandler<RestServiceResponseEventArgs>> objRemove, Action objCall)
        {
            // Callers cast the returned object to JToken themselves.
            return (await Reply(objAdd, objRemove, objCall)).Response;
        }

        /// <summary>Runs a request that takes an Action&lt;dynamic&gt; and returns what it got.</summary>
        private static Task<object> Callback(Action<Action<dynamic>> objCall)
        {
            // Callback-style requests have no event to detach, so only the first value passed to
            // the callback is kept.
            TaskCompletionSource<object> objReply = new TaskCompletionSource<object>();
            objCall(objResult => objReply.TrySetResult(objResult));
            return Within(objReply.Task);
        }

        /// <summary>
        /// Signs in with a user and password and leaves the seven remaining GetToken arguments
        /// empty.
        /// </summary>
        private Task<object> Token(string strUser, string strPassword)
        {
            return Answer(h => _objSM.OnGetTokenResponseReceived += h, h => _objSM.OnGetTokenResponseReceived -= h,
                () => _objSM.GetToken(strUser, strPassword, "", "", "", "", "", "", ""));
        }

        private static int Code(object objToken)
        {
            // Throws if the reply has no "code" field, and an assertion on Code fails that way
            // too.
            return (int)((JToken)objToken)["code"];
        }
        #endregion

        /// <summary>
        /// Sign-in replies with 200 for good credentials, 3004 for a wrong password and 3001 for an
        /// unknown user; a valid token validates with 200, while "expired" gets 10000.
        /// </summary>
        [Fact]
        public async Task SignInChecksCredentialsTokensAndTheTenant()
        {
            JToken objAlice = (JToken)await Token("alice", "alice123");
            Assert.Equal(200, Code(objAlice));
            Assert.Equal("SCREEN_ONE", (string)objAlice["userdetail"]["userAttribute"]["deviceViewName"]);
            Assert.Equal(3004, Code((JToken)await Token("alice", "wrong")));
            Assert.Equal(3001, Code((JToken)await Token("nobody", "x")));

            string strToken = (string)objAlice["token"];
            Assert.Equal(200, Code(((JToken)await Answer(h => _objSM.OnValidateTokenResponseReceived += h, h => _objSM.OnValidateTokenResponseReceived -= h, () => _objSM.ValidateToken(strToken)))));
            Assert.Equal(10000, Code(((JToken)await Answer(h => _objSM.OnValidateTokenResponseReceived += h, h => _objSM.OnValidateTokenResponseReceived -= h, () => _objSM.ValidateToken("expired")))));

            JToken objDomain = ((JToken)await Answer(h => _objSM.OnTenantDomainConfigInfoReceived += h, h => _objSM.OnTenantDomainConfigInfoReceived -= h, () => _objSM.GetTenantDomainConfigInfo("")));
            Assert.Equal(new Uri(_objServer.URL).Authority, (string)objDomain["tenantPrimaryDomain"]);
            JToken objModule = ((JToken)await Answer(h => _objSM.OnTenantModuleConfigInfoReceived += h, h => _objSM.OnTenantModuleConfigInfoReceived -= h, () => _objSM.GetTenantModuleConfigInfo()));
            Assert.Contains("APP_OBJECT", (string)objModule["configDeviceJson"]);

            // The company name is appended after companyName=; "evranex" is known to the server,
            // "unknown" gets 3505.
            string strCompany = Config.ConfigServerURL + "services/configuration/getDeviceConfigInfo.json?deviceType=desktop&companyName=";
            Assert.Equal("MAGIC-DESKTOP", (string)((JToken)await Answer(h => _objSM.GetCompanyResponseReceived += h, h => _objSM.GetCompanyResponseReceived -= h, () => _objSM.GetCompanyCheck(strCompany + "evranex")))["appId"]);
            Assert.Equal(3505, Code(((JToken)await Answer(h => _objSM.GetCompanyResponseReceived += h, h => _objSM.GetCompanyResponseReceived -= h, () => _objSM.GetCompanyCheck(strCompany + "unknown")))));

            JToken objForgot = ((JToken)await Answer(h => _objSM.ForgetPasswordResponseReceived += h, h => _objSM.ForgetPasswordResponseReceived -= h, () => _objSM.SendForgetPasswordRequest("alice", "magic")));
            // The forgot-password reply nests its code under userAccSrvRes; an unknown user gets
            // 705 there.
            Assert.Equal(200, Code(objForgot["userAccSrvRes"]));
            Assert.Equal(705, Code(((JToken)await Answer(h => _objSM.ForgetPasswordResponseReceived += h, h => _objSM.ForgetPasswordResponseReceived -= h, () => _objSM.SendForgetPasswordRequest("nobody", "magic")))["userAccSrvRes"]));
        }

        [Fact]
        public async Task ProductListsAreStoredAndReportedOrEndTheSession()
        {
            string strToken = (string)((JToken)await Token("alice", "alice123"))["token"];
            // An already expired product is saved before activation; the test then expects
            // DeleteExpiredProducts to be raised during the sync.
            _objDb.SaveProduct(new Product { ID = "old", Name = "Old", SubExpiryDate = "01-01-2000 00:00:00", SysDate = "01-01-1999 00:00:00" });

            TaskCompletionSource<string> objDone = new TaskCompletionSource<string>();
            bool bHidden = false, bExpired = false;
            // The sync result comes from the static CommonUtil._strProducts, read as the sync
            // completes; it is a comma-separated list of product IDs.
            EventHandler objHide = (s, e) => bHidden = true, objExpired = (s, e) => bExpired = true, objSynced = (s, e) => objDone.TrySetResult(CommonUtil._strProducts);
            _objSM.HideLogInScreenEvent += objHide;
            _objSM.DeleteExpiredProducts += objExpired;
            _objSM.SynchronizeComplete += objSynced;
            try
            {
                JToken objList = ((JToken)await Answer(h => _objSM.LearnerProductsResponseReceived += h, h => _objSM.LearnerProductsResponseReceived -= h, () => _objSM.GetLearnerProducts("alice", strToken, "1.0")));
                // Activation returns nothing itself; it ends by raising SynchronizeComplete, which
                // objSynced turns into the result of objDone.
                _objSM.ActivateLearnerProducts(objList, "alice");
                string[] arrIDs = (await Within(objDone.Task)).Split(',');

                // The stored IDs must match the reply's products in the same order.
                Assert.Equal(objList["products"].Select(p => (string)p["id"]), arrIDs);
                Assert.True(bHidden && bExpired);
                DataRow[] arrRows = _objDb.FetchAllProducts().Tables["Products"].Rows.Cast<DataRow>().Where(r => arrIDs.Contains(r["PRODUCTID"].ToString())).ToArray();
                Assert.Equal(arrIDs.Length, arrRows.Length);
                // Each activated product gets a thumbnail named after its ID as a .png file under
                // Config.GridThumbnailPath.
                Assert.All(arrIDs, strID => Assert.True(File.Exists(Config.GridThumbnailPath + strID + ".png")));

                string strTeacher = (string)((JToken)await Token("tom", "tom123"))["token"];
                // The objSynced lambda captures the variable objDone rather than its value, so
                // after this reassignment the next SynchronizeComplete completes the new source.
                objDone = new TaskCompletionSource<string>();
                _objSM.ActivateTeacherProducts("tom", strTeacher, "1.0");
                Assert.NotEmpty(await Within(objDone.Task));

                TaskCompletionSource<string> objLogOut = new TaskCompletionSource<string>();
                EventHandler<LogOutEventArgs> objLogOutHandler = (s, e) => objLogOut.TrySetResult(e.Message);
                _objSM.LogOut += objLogOutHandler;
                // Outside a sync, an expired token makes the teacher activation raise LogOut with
                // a non-empty message.
                _objSM.ActivateTeacherProducts("tom", "expired", "1.0");
                Assert.False(string.IsNullOrEmpty(await Within(objLogOut.Task)));

                // During a sync an expired token is renewed, not logged out: the list's 10000 ends nothing.
                objLogOut = new TaskCompletionSource<string>();
                objDone = new TaskCompletionSource<string>();
                // With Syncing set, the expired-token call must not log out; the valid call that
                // follows finishes the sync.
                _objSM.Syncing = true;
                _objSM.ActivateTeacherProducts("tom", "expired", "1.0");
                _objSM.ActivateTeacherProducts("tom", strTeacher, "1.0");
                await Within(objDone.Task);
                // The extra 500 ms gives a late LogOut time to arrive before the test asserts that
                // none came.
                await Task.Delay(500);
                Assert.False(objLogOut.Task.IsCompleted);
                _objSM.LogOut -= objLogOutHandler;
            }
            finally
            {
                // Reset in finally so later tests get the normal logout behaviour even if an
                // assert above failed.
                _objSM.Syncing = false;
                _objSM.HideLogInScreenEvent -= objHide;
                _objSM.DeleteExpiredProducts -= objExpired;
                _objSM.SynchronizeComplete -= objSynced;
            }

            TaskCompletionSource<Product> objData = new TaskCompletionSource<Product>();
            // GetProductData returns through a callback: the product with its name and a non-empty
            // key for alice, and null for an unknown user.
            _objSM.GetProductData("1001", "alice", p => objData.TrySetResult(p));
            Product objProduct = await Within(objData.Task);
            Assert.Equal("The Little Lighthouse", objProduct.Name);
            Assert.False(string.IsNullOrEmpty(objProduct.Key));
            TaskCompletionSource<Product> objNone = new TaskCompletionSource<Product>();
            _objSM.GetProductData("1001", "nobody", p => objNone.TrySetResult(p));
            Assert.Null(await Within(objNone.Task));
        }

        [Fact]
        public async Task SessionRequestsReachTheirEndpointsWithTheirFields()
        {
            string strToken = (string)((JToken)await Token("alice", "alice123"))["token"];
            Assert.Equal(200, Code(((JToken)await Answer(h => _objSM.OnFilterInfoFetched += h, h => _objSM.OnFilterInfoFetched -= h, () => _objSM.GetFilterInfoFromServer(strToken)))["userAccSrvRes"]));
            // The notifications call may answer with either 200 or 2019, so both pass.
            Assert.Contains(Code((JToken)await Answer(h => _objSM.NotificationsResponseReceived += h, h => _objSM.NotificationsResponseReceived -= h, () => _objSM.GetNotifications("alice", strToken))), new[] { 200, 2019 });
            Assert.Equal(200, Code((JToken)await Answer(h => _objSM.GetAssessmentAssignmentCountResponseReceived += h, h => _objSM.GetAssessmentAssignmentCountResponseReceived -= h, () => _objSM.GetAssessmentAssignmentCount(strToken))));
            // These replies nest their codes under a field named for the reply (audio,
            // userTypeUrlLinkSrvRes); only the master key reply is checked for a publicKey string
            // instead of a code.
            Assert.Equal(200, Code(((JToken)await Answer(h => _objSM.OnProductResourcesInfoReceived += h, h => _objSM.OnProductResourcesInfoReceived -= h, () => _objSM.GetProductResourcesInfo("1001", strToken)))["audio"]));
            Assert.Equal(200, Code(((JToken)await Answer(h => _objSM.OnProductResourcesSubmitToTeacherInfoReceived += h, h => _objSM.OnProductResourcesSubmitToTeacherInfoReceived -= h, () => _objSM.GetProductResourcesSubmitToTeacherInfo("1001", strToken, "alice")))["audio"]));
            Assert.Equal(200, Code(((JToken)await Answer(h => _objSM.OnExternalLinkResponseReceived += h, h => _objSM.OnExternalLinkResponseReceived -= h, () => _objSM.FetchExternalLinkInfoFromServer(strToken)))["userTypeUrlLinkSrvRes"]));
            Assert.NotNull((string)((JToken)await Answer(h => _objSM.OnMasterKeyReceived += h, h => _objSM.OnMasterKeyReceived -= h, () => _objSM.GetMasterKey()))["publicKey"]);
            // These three requests take an Action<dynamic> instead of raising an event, so
            // Callback is used.
            Assert.Equal(200, Code((JToken)await Callback(cb => _objSM.GetNucleiInfoFromServer(cb))));
            Assert.Equal(200, Code(((JToken)await Callback(cb => _objSM.FetchNucleiConfigJSON("alice", cb)))["object"]));
            Assert.Equal(200, Code(((JToken)await Callback(cb => _objSM.ValidateLatestAppVersionFromServer("1.0.0", cb)))["status"]));
        }

        [Fact]
        public async Task AnnotationsGoUpComeBackAndAlwaysCompleteTheSync()
        {
            // A no-op handler whose identity is checked with Assert.Same, to show the request
            // hands it back unchanged in the reply's args.
            Action objOnComplete = () => { };
            // The transactionId is made unique with a GUID in "N" format (32 hex digits, no
            // hyphens), so the later Contains only matches this upload even if the server holds
            // earlier ones.
            string strAnnotation = "[{\"transactionId\":\"t-" + Guid.NewGuid().ToString("N") + "\",\"userName\":\"alice\",\"content_id\":\"1001\",\"object_id\":\"3\",\"type_id\":\"1\",\"action\":\"add\"}]";
            RestServiceResponseEventArgs objUp = await Reply(h => _objSM.UpdateProductDataResponseRecieved += h, h => _objSM.UpdateProductDataResponseRecieved -= h, () => _objSM.UpdateProductDataOnServer(strAnnotation, objOnComplete));
            Assert.Same(objOnComplete, objUp.OnCompleteHandler);
            JToken objItem = ((JToken)objUp.Response)[0];
            Assert.Equal(200, Code(objItem));
            // The upload reply marks the item dirty.
            Assert.True((bool)objItem["dirty"]);

            RestServiceResponseEventArgs objDown = await Reply(h => _objSM.SyncProductDataWithServerResponseRecieved += h, h => _objSM.SyncProductDataWithServerResponseRecieved -= h, () => _objSM.SyncProductDataWithServer("alice", "1001", objOnComplete));
            Assert.Same(objOnComplete, objDown.OnCompleteHandler);
            // Download returns the annotations under annotations.object, and the uploaded
            // transactionId must appear in its text.
            Assert.Contains((string)JArray.Parse(strAnnotation)[0]["transactionId"], ((JToken)objDown.Response)["annotations"]["object"].ToString());

            // A body that is not JSON gets a 400 reply, but the completion handler still comes
            // back, so the caller can still finish its sync.
            RestServiceResponseEventArgs objBad = await Reply(h => _objSM.UpdateProductDataResponseRecieved += h, h => _objSM.UpdateProductDataResponseRecieved -= h, () => _objSM.UpdateProductDataOnServer("not json", objOnComplete));
            Assert.Same(objOnComplete, objBad.OnCompleteHandler);
            Assert.Equal(400, Code((JToken)objBad.Response));
        }

        [Fact]
        public async Task CallbacksGetRepliesAndErrorBodiesAndNoServerIsReported()
        {
            string strToken = (string)((JToken)await Token("alice", "alice123"))["token"];
            Assert.Equal(200, Code(((JToken)await Callback(cb => _objSM.FetchReaderConfigJSON(strToken, cb)))["object"]));
            // With an expired token the callback receives the error body itself (code 10000)
            // rather than nothing.
            Assert.Equal(10000, Code((JToken)await Callback(cb => _objSM.FetchReaderConfigJSON("expired", cb))));
            Assert.Equal(200, Code(((JToken)await Callback(cb => _objSM.DownloadLatestReader("sapphire", "0.1", cb)))["downloadServiceResponse"]));
            Assert.Equal(200, Code((JToken)await Callback(cb => _objSM.FetchLRSDetailsJSON(strToken, cb))));
            // The PSS tool check gets a complete URL whose query carries the tool ID and the
            // token.
            Assert.Equal(200, Code(((JToken)await Callback(cb => _objSM.ValidatePssToolID(_objServer.URL + "api/PssValidataURL?toolId=7&token=" + strToken, cb)))["externalToolValueServiceRes"]));

            TaskCompletionSource<string> objError = new TaskCompletionSource<string>();
            EventHandler<SynchronizeErrorEventArgs> objHandler = (s, e) => objError.TrySetResult(e.Message);
            bool bCalled = false;
            _objSM.OnSynchronizeError += objHandler;
            try
            {
                // Nothing listens on port 1 of the loopback address, so the request fails; the
                // failure is reported through OnSynchronizeError and the callback is never called.
                _objSM.ValidatePssToolID("http://127.0.0.1:1/api/PssValidataURL", r => bCalled = true);
                Assert.False(string.IsNullOrEmpty(await Within(objError.Task)));
                Assert.False(bCalled);
            }
            finally
            {
                _objSM.OnSynchronizeError -= objHandler;
            }
        }

        /// <summary>The app upgrade check as AppUpgrade.CheckForAppUpgrade makes it (Major.Minor.Build of the program): the program is the
        /// version the tenant lists, so no upgrade is offered at start.</summary>
        [Fact]
        public async Task ProgramIsTheTenantsAppVersion()
        {
            Version objVersion = typeof(evranex.com.magic.vm.AppUpgrade).Assembly.GetName().Version;
            JToken objReply = (JToken)await Callback(cb => _objSM.ValidateLatestAppVersionFromServer(objVersion.Major + "." + objVersion.Minor + "." + objVersion.Build, cb));
            Assert.Equal(200, Code(objReply["status"]));
            // The server sends updaterequire as the text "false", not a JSON boolean.
            Assert.Equal("false", (string)objReply["data"]["updaterequire"]);
        }

        [Fact]
        public async Task ProfileImageIsSavedOrReportedMissing()
        {
            // tom has no profile image, so the reply is a 404.
            JToken objMissing = ((JToken)await Answer(h => _objSM.FetchProfileImageResponseReceived += h, h => _objSM.FetchProfileImageResponseReceived -= h, () => _objSM.FetchProfileImage("magic", "150", "150", "tom")));
            Assert.Equal(404, Code(objMissing));

            byte[] arrPng = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            // Puts an image on the server for alice directly, outside ServiceManager, so that the
            // next fetch has something to find.
            using (WebClient objClient = new WebClient())
                objClient.UploadData(_objServer.URL + "api/UploadProfileImageURL?tenant=magic&userName=alice", arrPng);
            TaskCompletionSource<bool> objSaved = new TaskCompletionSource<bool>();
            EventHandler objHandler = (s, e) => objSaved.TrySetResult(true);
            _objSM.ProfileImageDownloadComplete += objHandler;
            try
            {
                JToken objFound = ((JToken)await Answer(h => _objSM.FetchProfileImageResponseReceived += h, h => _objSM.FetchProfileImageResponseReceived -= h, () => _objSM.FetchProfileImage("magic", "150", "150", "alice")));
                // When an image is found the reply is empty; the saving is signalled separately by
                // ProfileImageDownloadComplete.
                Assert.Equal(string.Empty, objFound.ToString());
                Assert.True(await Within(objSaved.Task));
                // The saved file must hold exactly the bytes uploaded above.
                Assert.Equal(arrPng, File.ReadAllBytes(Config.ProfileImagePath));
            }
            finally
            {
                _objSM.ProfileImageDownloadComplete -= objHandler;
            }
        }

        [Fact]
        public void StatementsAndServerDate()
        {
            // SendTinCanStatement answers synchronously with a bool: true for this well-formed
            // statement, false for text that is not JSON.
            Assert.True(_objSM.SendTinCanStatement("{\"actor\":{\"name\":\"alice\"},\"verb\":{\"id\":\"http://x/verbs/read\"},\"object\":{\"id\":\"http://x/1001\"}}"));
            Assert.False(_objSM.SendTinCanStatement("not json"));
            DateTime dtServer;
            // GetServerDate must return text that parses exactly as month-day-year with 24-hour
            // time in the invariant culture.
            Assert.True(DateTime.TryParseExact(_objSM.GetServerDate(), "MM-dd-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dtServer));
        }
    }
}
