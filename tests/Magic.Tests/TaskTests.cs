/*
 * Exercises the app's background tasks and file transfers end to end against the local content
 * server that ContentServerFixture starts, each test on a new database in its own data folder.
 * Downloads go through the Download helper, which turns the event-based DownloadFileAsyncExtended
 * into a blocking call and reports the last progress back through the DownloadParams token. The
 * other tasks signal completion through a callback or an event that sets a ManualResetEvent, and
 * Wait fails the test after 20 seconds. The database is a singleton shared across classes, so the
 * class joins the "Database" collection, and each test first clears the SynchronizationContext so
 * callbacks are not posted to the xunit context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using evranex.com.magic.backgroundTasks;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.magic.vo.backgroundTasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Magic.Tests.TestSupport;

namespace Magic.Tests
{
    /// <summary>The background tasks and transfers as the view models start them, against the stand-in server and a fresh data folder.</summary>
    [Collection("Database")]
    public class TaskTests : IClassFixture<ContentServerFixture>, IDisposable
    {
        private readonly ContentServerFixture _objServer;
        /// <summary>
        /// The same singleton instance the task classes use, so rows saved here are the ones the
        /// tasks see.
        /// </summary>
        private readonly DatabaseManager _objDb = DatabaseManager.Instance;

        public TaskTests(ContentServerFixture objServer)
        {
            _objServer = objServer;
            // Config is global: every URL the tasks build from Config.ServerURL now points at this
            // class's server.
            Config.ServerURL = objServer.URL;
            // xunit builds a new instance for each test, so each test gets an empty database in a
            // new folder under the fixture's folder.
            FreshDatabase(objServer.Folder, Securer("task-tests-master-key"));
        }

        public void Dispose()
        {
            // Releases the database so the next test's FreshDatabase, or the fixture's folder
            // delete, can proceed.
            _objDb.CloseAllConnections();
        }

        #region -- helpers --
        /// <summary>Runs one download to its end (cancelling at the first progress when asked); returns the completed args and, in objParams, the last progress.</summary>
        private static FileDownloadCompletedEventArgs Download(DownloadFileAsyncExtended objClient, string strURL, string strPath, bool bResume,
                                                               bool bCancelOnFirstProgress, out DownloadParams objParams)
        {
            // One object serves as the user token and as the out value, so whatever the progress
            // handler writes into it is what the caller reads.
            DownloadParams objToken = objParams = new DownloadParams { Uri = new Uri(strURL), Path = strPath };
            FileDownloadCompletedEventArgs objResult = null;
            ManualResetEvent objDone = new ManualResetEvent(false);
            EventHandler<FileDownloadProgressChangedEventArgs> objProgress = (s, e) =>
            {
                // Reads the token from the event rather than the captured variable; the assert
                // after the wait confirms that they are the same object.
                DownloadParams p = (DownloadParams)e.userToken;
                p.TotalByte = e.TotalBytesToReceive;
                p.ReceivedByte = e.BytesReceived;
                if (bCancelOnFirstProgress)
                    ((DownloadFileAsyncExtended)s).CancelAsync();
            };
            EventHandler<FileDownloadCompletedEventArgs> objCompleted = (s, e) => { objResult = e; objDone.Set(); };
            objClient.DownloadProgressChanged += objProgress;
            objClient.DownloadCompleted += objCompleted;
            objClient.DowloadFileAsync(strURL, strPath, objToken, bResume);
            Wait(objDone);
            // The client is reused across calls, so the handlers are removed; otherwise earlier
            // handlers would stay attached and set events that no caller is waiting on.
            objClient.DownloadProgressChanged -= objProgress;
            objClient.DownloadCompleted -= objCompleted;
            Assert.Same(objToken, objResult.userToken);
            return objResult;
        }
        #endregion

        [Fact]
        public void ProductZipDownloadsAndExtractsAndARefusedOrBadZipIsKept()
        {
            NoContext();
            string strToken = Token();
            // Into a fresh data folder: the download creates the Products folder.
            string strZip = Config.ProductLocalFilePath + "1001.zip";
            // With updates every 100 KB, at least one progress event fires for a nonempty file, so
            // TotalByte is set.
            DownloadFileAsyncExtended objClient = new DownloadFileAsyncExtended { ProgressUpdateFrequency = DownloadFileAsyncExtended.UpdateFrequency.BUFFER_100KB };

            DownloadParams objParams;
            Assert.Null(Download(objClient, Config.ServerURL + "files/products/1001.zip?token=" + strToken + "&downloadStatus=START", strZip, false, false, out objParams).ErrorMessage);
            // Every byte arrived, and the file on disk is exactly the size the server reported.
            Assert.True(objParams.TotalByte > 0 && objParams.ReceivedByte == objParams.TotalByte && new FileInfo(strZip).Length == objParams.TotalByte);

            ManualResetEvent objDone = new ManualResetEvent(false);
            // DeleteZipAfterExtraction should remove the archive once its contents are out.
            new Unzip().StartTask(new UnzipTaskVO { ZipFilePath = strZip, UnzipPath = Config.ProductUnzipPath, DeleteZipAfterExtraction = true }, () => objDone.Set());
            Wait(objDone);
            // The archive extracts into a folder named after the product ID.
            Assert.True(File.Exists(Path.Combine(Config.ProductUnzipPath, "1001", "1001.html")));
            Assert.False(File.Exists(strZip));

            // An expired product is refused: an error and no size, so the caller records nothing as downloaded.
            Assert.NotNull(Download(objClient, Config.ServerURL + "files/products/1005.zip?token=" + strToken, Config.ProductLocalFilePath + "1005.zip", false, false, out objParams).ErrorMessage);
            // No progress event ran before the error, so TotalByte is still its default of zero.
            Assert.Equal(0, objParams.TotalByte);

            // A file that is not a zip still calls back and is not deleted.
            File.WriteAllText(strZip, "not a zip");
            // The event is still signalled from the first unzip and must be cleared, or Wait would
            // return before the second task calls back.
            objDone.Reset();
            new Unzip().StartTask(new UnzipTaskVO { ZipFilePath = strZip, UnzipPath = Config.ProductUnzipPath, DeleteZipAfterExtraction = true }, () => objDone.Set());
            Wait(objDone);
            Assert.True(File.Exists(strZip));
        }

        [Fact]
        public void RecordingUploadIsListedDownloadResumesAfterCancelAndDeleteRemovesIt()
        {
            NoContext();
            string strToken = Token();
            string strFolder = Path.Combine(Config.DataFolder, "REC");
            string strWav = Path.Combine(strFolder, "page1.wav");
            // 3 × 1,048,576 = 3,145,728 bytes; with seed 7 the content is the same on every run,
            // so the byte comparisons below are deterministic.
            byte[] arrWav = new byte[3 * 1048576];
            new Random(7).NextBytes(arrWav);
            Directory.CreateDirectory(strFolder);
            File.WriteAllBytes(strWav, arrWav);
            // Fills the placeholders in the configured upload and delete URL templates with this
            // recording's product, object, page, type, action and token.
            Func<string, string> objURL = s => s.Replace("[PRODUCTID]", "1001").Replace("[OBJECT_ID]", "7").Replace("[PAGE_TITLE]", "page1")
                                                .Replace("[RESOURCE_TYPE]", "1").Replace("[ACTION]", "INSERT").Replace("[TOKEN]", strToken);

            // Upload: the uploader hands back the caller's table and key.
            Hashtable objData = new Hashtable { { "1", "recording" } };
            // Data and key "1" are only carried through the upload; the asserts below check that
            // they come back unchanged.
            FileUploader objUploader = new FileUploader(objURL(Config.ProductResourceUploadURL), strWav, "audio/x-wav", objData, "1");
            ManualResetEvent objDone = new ManualResetEvent(false);
            object objSender = null;
            objUploader.UploadComplete += (s, e) => { objSender = s; objDone.Set(); };
            // An error also releases the wait, so a failed upload surfaces at the sender assertion
            // rather than as a timeout.
            objUploader.UploadError += (s, e) => objDone.Set();
            objUploader.Upload();
            Wait(objDone);
            Assert.Same(objUploader, objSender);
            Assert.Equal("recording", objUploader.Data[objUploader.Key]);

            NameValueCollection objQuery = new NameValueCollection { { "productId", "1001" }, { "token", strToken } };
            JArray objList = (JArray)Post("GetProductResourcesInfo", objQuery)["pageLevelResponseSOList"]["audio"];
            Assert.Equal("7", (string)objList.Single()["object_id"]);

            // Download the listed file, cancel at the first progress, then resume: the partial file is completed to the whole.
            string strCopy = Path.Combine(strFolder, "copy.wav");
            // Quick updates make the first progress event fire after a small part of the 3 MB
            // file, so the cancel leaves a partial file.
            DownloadFileAsyncExtended objClient = new DownloadFileAsyncExtended { ProgressUpdateFrequency = DownloadFileAsyncExtended.UpdateFrequency.Quick };
            DownloadParams objParams;
            Assert.Null(Download(objClient, (string)objList[0]["audioPath"], strCopy, false, true, out objParams).ErrorMessage);
            Assert.True(objClient.cancelDownload);
            Assert.True(objParams.ReceivedByte < objParams.TotalByte && objParams.TotalByte == arrWav.Length);
            // The cast is safe because ReceivedByte is less than the file's 3,145,728 bytes.
            int iPartial = (int)objParams.ReceivedByte;
            Assert.Equal(arrWav.Take(iPartial), File.ReadAllBytes(strCopy));

            // The partial bytes are marked to show that the resume keeps them and fetches only the rest (HTTP Range).
            byte[] arrMarked = Enumerable.Repeat((byte)0xAA, iPartial).ToArray();
            // If the resume fetched the whole file again instead of only the missing range, these
            // marker bytes would be overwritten and the comparison would fail.
            File.WriteAllBytes(strCopy, arrMarked);
            Assert.Null(Download(objClient, (string)objList[0]["audioPath"], strCopy, true, false, out objParams).ErrorMessage);
            Assert.False(objClient.cancelDownload);
            // After the resume, ReceivedByte counts the kept partial bytes as well, so it equals
            // the full length.
            Assert.Equal(arrWav.Length, objParams.ReceivedByte);
            Assert.Equal(arrMarked.Concat(arrWav.Skip(iPartial)), File.ReadAllBytes(strCopy));

            // Delete on the server: the recording leaves the list and the local file goes; a second delete is an error.
            List<string> lstEvents = new List<string>();
            // The same delete runs twice: the first removes the server record and the local file,
            // and the second finds nothing on the server.
            for (int i = 0; i < 2; i++)
            {
                // A new deleter on each pass, so handlers from the first pass do not fire again.
                FileDeleter objDeleter = new FileDeleter(objURL(Config.ProductResourceDeleteURL), "7", null, "1", strWav, "1001");
                objDone.Reset();
                // The expected "complete 7" shows that HotSpotID adds no text to the event entry.
                objDeleter.DeleteComplete += (s, e) => { lstEvents.Add("complete " + ((FileDeleter)s).ObjectID + ((FileDeleter)s).HotSpotID); objDone.Set(); };
                objDeleter.DeleteError += (s, e) => { lstEvents.Add("error"); objDone.Set(); };
                objDeleter.DeleteFile();
                Wait(objDone);
            }
            Assert.Equal(new[] { "complete 7", "error" }, lstEvents);
            Assert.False(File.Exists(strWav));
            Assert.Empty(Post("GetProductResourcesInfo", objQuery)["pageLevelResponseSOList"]["audio"]);
        }

        [Fact]
        public void ExpiredProductsAreRemovedAndCurrentOnesKept()
        {
            NoContext();
            foreach (string strID in new[] { "31", "32" })
            {
                // Product 31 expires one second before the task's system date and 32 at that exact
                // moment, so the test pins the boundary: an expiry equal to the system date is
                // still current.
                _objDb.SaveProduct(new Product { ID = strID, Name = "P" + strID, SysDate = "01-01-2026 00:00:00",
                                                 SubExpiryDate = strID == "31" ? "12-10-2026 13:59:59" : "12-10-2026 14:00:00" });
                Directory.CreateDirectory(Config.ProductLocalFilePath + strID);
                File.WriteAllText(Path.Combine(Config.ProductLocalFilePath + strID, strID + ".pdf"), "content");
                // Each product also has a leftover zip and a grid thumbnail, which should be
                // removed or kept together with its folder.
                File.WriteAllText(Config.ProductLocalFilePath + strID + ".zip", "zip");
                Directory.CreateDirectory(Config.GridThumbnailPath);
                File.WriteAllText(Config.GridThumbnailPath + strID + ".png", "png");
            }

            ManualResetEvent objDone = new ManualResetEvent(false);
            object objResult = null;
            DeleteExpiredProducts.Instance.StartTask(new DeleteExpiredProductsTaskVO
            {
                SystemDate = "12-10-2026 14:00:00", ProductPath = Config.ProductLocalFilePath, ThumbnailPath = Config.GridThumbnailPath
            }, o => { objResult = o; objDone.Set(); });
            Wait(objDone);

            // The task reports completion with a string.
            Assert.IsType<string>(objResult);
            Assert.Equal(new[] { "32" }, _objDb.FetchAllProducts().Tables["Products"].Rows.Cast<DataRow>().Select(r => r["PRODUCTID"].ToString()));
            Assert.False(Directory.Exists(Config.ProductLocalFilePath + "31") || File.Exists(Config.ProductLocalFilePath + "31.zip") || File.Exists(Config.GridThumbnailPath + "31.png"));
            Assert.True(Directory.Exists(Config.ProductLocalFilePath + "32") && File.Exists(Config.ProductLocalFilePath + "32.zip") && File.Exists(Config.GridThumbnailPath + "32.png"));
        }

        [Fact]
        public void StoredStatementsAreSentAndMarkedAndRefusedOnesKept()
        {
            NoContext();
            string strID = Guid.NewGuid().ToString();
            // The statement carries its own ID, so the server's statement list can be searched for
            // it afterwards.
            string strStatement = new JObject { ["id"] = strID, ["actor"] = new JObject { ["name"] = "alice" }, ["verb"] = new JObject { ["id"] = "attempted" } }.ToString();
            _objDb.InsertTincanTransaction(new TinCanTransaction { ID = strID, Data = strStatement, AdditionalInfo = "product" });
            // A statement whose actor is empty, which the server refuses.
            _objDb.InsertTincanTransaction(new TinCanTransaction { ID = "refused", Data = "{\"actor\":{}}", AdditionalInfo = "application" });

            List<object> lstCallbacks = new List<object>();
            ManualResetEvent objDone = new ManualResetEvent(false);
            // Each statement that is sent is reported with its transaction, and a string marks the
            // end; only the string releases the wait, so per-statement callbacks are collected
            // first.
            AnalyticsSynchronizer.Instance.StartTask(null, o => { lstCallbacks.Add(o); if (o is string) objDone.Set(); });
            Wait(objDone);

            // Exactly one statement was sent, and the refused one produced no callback.
            Assert.Equal(2, lstCallbacks.Count);
            Assert.Equal("product", ((TinCanTransaction)lstCallbacks[0]).AdditionalInfo);
            Assert.IsType<string>(lstCallbacks[1]);
            // Sent statements are removed from the store; the refused one stays for a later
            // attempt.
            Assert.Equal(new[] { "refused" }, _objDb.FetchTincanTransactions().Tables[0].Rows.Cast<DataRow>().Select(r => r["ID"].ToString()));
            using (WebClient objClient = new WebClient())
                Assert.Contains(strID, objClient.DownloadString(_objServer.URL + "api/statements"));
        }
    }
}
