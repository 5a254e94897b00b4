using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;

using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.model;
using Newtonsoft.Json.Linq;
using Xunit;
using static Magic.Tests.TestSupport;

namespace Magic.Tests
{
    /// <summary>The reader's recording sync as far as it loads under Mono: ProductResourcesManager (which cannot load here) hands its
    /// files to FileUploader and FileDeleter at the Config URLs and reads the server's lists through ServiceManager; the tests go there.</summary>
    [Collection("Database")]
    public class ReaderJobTests : IClassFixture<ContentServerFixture>
    {
        private readonly ContentServerFixture _objServer;
        private readonly ServiceManager _objSM;

        public ReaderJobTests(ContentServerFixture objServer)
        {
            NoContext();
            _objSM = ServiceManager.Instance;
            _objServer = objServer;
            // Config.ServerURL is static and other test classes change it, so it is set again for
            // every test.
            Config.ServerURL = objServer.URL;
        }

        #region -- helpers --
        /// <summary>A URL template filled as UploadProductResourceOnServer and DeleteProductResourceFromServer fill it (object 7 of product 1001).</summary>
        private static string Fill(string strTemplate, string strPageTitle, string strResourceType, string strAction, string strToken)
        {
            // Object 7, hot spot 2 and status NOTSUBMIT are fixed. The page title, resource type
            // and action vary per call.
            return strTemplate.Replace("[PRODUCTID]", "1001").Replace("[OBJECT_ID]", "7").Replace("[PAGE_TITLE]", strPageTitle).Replace("[RESOURCE_TYPE]", strResourceType)
                .Replace("[ACTION]", strAction).Replace("[TOKEN]", strToken).Replace("[HOT_SPOT_ID]", "2").Replace("[STATUS]", "NOTSUBMIT");
        }

        /// <summary>Uploads a recording file and waits for UploadComplete.</summary>
        private static void Upload(string strURL, string strFile)
        {
            FileUploader objUploader = new FileUploader(strURL, strFile, "audio/x-wav", new Hashtable(), "1");
            ManualResetEvent objDone = new ManualResetEvent(false);
            bool bUploaded = false;
            objUploader.UploadComplete += (s, e) => { bUploaded = true; objDone.Set(); };
            // Both outcomes release the wait, so a failed upload fails at the assert instead of
            // hanging.
            objUploader.UploadError += (s, e) => objDone.Set();
            objUploader.Upload();
            Wait(objDone);
            Assert.True(bUploaded);
        }

        /// <summary>The local file names the client derives from the server's list (as CreateProductResourceList does).</summary>
        private string[] Listed(bool bSubmissions, string strToken)
        {
            object objReply = null;
            ManualResetEvent objDone = new ManualResetEvent(false);
            EventHandler<RestServiceResponseEventArgs> objHandler = (s, e) => { objReply = e.Response; objDone.Set(); };
            if (bSubmissions)
            {
                _objSM.OnProductResourcesSubmitToTeacherInfoReceived += objHandler;
                _objSM.GetProductResourcesSubmitToTeacherInfo("1001", strToken, "alice");
            }
            else
            {
                _objSM.OnProductResourcesInfoReceived += objHandler;
                _objSM.GetProductResourcesInfo("1001", strToken);
            }
            Wait(objDone);
            // Both handlers are removed, though only one was added.
            _objSM.OnProductResourcesSubmitToTeacherInfoReceived -= objHandler;
            _objSM.OnProductResourcesInfoReceived -= objHandler;
            // The client names its local files after the last segment of each audioPath in the
            // reply.
            return ((JToken)objReply)["pageLevelResponseSOList"]["audio"].Select(t => Path.GetFileName((string)t["audioPath"])).ToArray();
        }
        #endregion

        /// <summary>Recording sync: a page recording (&lt;pageTitle&gt;.wav) and an answer for the teacher (&lt;pageTitle&gt;-&lt;hot spot&gt;.wav) are
        /// listed back under the names they were uploaded with, so the next sync finds the local files; a new take of the object replaces
        /// the old one and a delete removes only its own recording.</summary>
        [Fact]
        public void RecordingsKeepTheirUploadedNamesThroughTheSync()
        {
            string strToken = Token(), strDir = Path.Combine(_objServer.Folder, "AudioRecordings");
            Directory.CreateDirectory(strDir);
            foreach (string strName in new[] { "page7.wav", "page7-2.wav", "chapter7.wav" })
                File.WriteAllBytes(Path.Combine(strDir, strName), new byte[] { 82, 73, 70, 70, (byte)strName.Length });

            Upload(Fill(Config.ProductResourceUploadURL, "page7", "1", "ADD", strToken), Path.Combine(strDir, "page7.wav"));
            Upload(Fill(Config.ProductResourceTeacherSubmissionUploadURL, "page7", "2", "ADD", strToken), Path.Combine(strDir, "page7-2.wav"));
            // Page recordings and teacher answers come back in separate lists, each holding only
            // its own upload.
            Assert.Equal(new[] { "page7.wav" }, Listed(false, strToken));
            Assert.Equal(new[] { "page7-2.wav" }, Listed(true, strToken));

            // An UPDATE of the same object 7 under a new page title replaces page7.wav in the list
            // instead of adding a second entry.
            Upload(Fill(Config.ProductResourceUploadURL, "chapter7", "1", "UPDATE", strToken), Path.Combine(strDir, "chapter7.wav"));
            Assert.Equal(new[] { "chapter7.wav" }, Listed(false, strToken));

            FileDeleter objDeleter = new FileDeleter(Fill(Config.ProductResourceDeleteURL, "chapter7", "1", "DELETE", strToken), "7", "", "1", Path.Combine(strDir, "chapter7.wav"), "1001");
            ManualResetEvent objDone = new ManualResetEvent(false);
            bool bDeleted = false;
            objDeleter.DeleteComplete += (s, e) => { bDeleted = true; objDone.Set(); };
            objDeleter.DeleteError += (s, e) => objDone.Set();
            objDeleter.DeleteFile();
            Wait(objDone);
            Assert.True(bDeleted);
            Assert.Empty(Listed(false, strToken));
            // Deleting the page recording leaves the answer submitted for the teacher in place.
            Assert.Equal(new[] { "page7-2.wav" }, Listed(true, strToken));
        }
    }
}
