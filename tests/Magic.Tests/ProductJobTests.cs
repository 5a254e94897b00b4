using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;

using csecure.com.security;
using evranex.com.magic;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.vm;
using evranex.com.magic.vo;
using evranex.com.utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static Magic.Tests.TestSupport;

namespace Magic.Tests
{
    /// <summary>The library jobs from the view models' entry points (ProductsViewModel, ProductViewModel commands, LearnerVM, ArchiveVM),
    /// against the stand-in server and a fresh data folder.</summary>
    [Collection("Database")]
    public class ProductJobTests : IClassFixture<ContentServerFixture>, IDisposable
    {
        private readonly DatabaseManager _objDb = DatabaseManager.Instance;
        private readonly ProductsViewModel _objLibrary;

        /// <summary>LoginVM cannot load under Mono. Once its load has failed, the methods that name it compile and fail only where they
        /// reach it; before that, the first such method to compile fails whole (e.g. LearnerVM.OnSynchronizeComplete, base part included).</summary>
        static ProductJobTests()
        {
            try
            {
                // Forces the LoginVM load failure up front, so later methods that name LoginVM
                // fail only where they reach it. The TypeLoadException is the expected outcome and
                // is swallowed.
                RuntimeHelpers.RunClassConstructor(typeof(ProductsViewModel).Assembly.GetType("evranex.com.magic.vm.LoginVM").TypeHandle);
            }
            catch (TypeLoadException) { }
        }

        public ProductJobTests(ContentServerFixture objServer)
        {
            NoContext();
            // Order matters: the server URL and the master key come before FreshDatabase.
            // ServiceManager gets the same securer, so what it writes and what the store reads
            // share one key.
            Config.ServerURL = objServer.URL;
            SecurityManager objSecurer = SecurityVM.Instance.ContentSecurer;
            objSecurer.SetMasterKey("product-tests-master-key", false);
            FreshDatabase(objServer.Folder, objSecurer);
            ServiceManager.Instance.SetContentSecurer(objSecurer);
            _objLibrary = ProductsViewModel.Instance;
            // The library singleton keeps its mode and tiles across tests; both are reset for
            // every test.
            _objLibrary.SetToMode(ProductMode.LIB);
            ClearLibrary();
        }

        public void Dispose()
        {
            ClearLibrary();
            _objDb.CloseAllConnections();
            // SecurityVM hooks OnMasterKeyReceived for good; its handler reaches Application.Current and would stop the later subscribers.
            ServiceManager.Instance.OnMasterKeyReceived -= (EventHandler<RestServiceResponseEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<RestServiceResponseEventArgs>), SecurityVM.Instance, "OnMasterKeyReceived");
        }

        #region -- helpers --
        /// <summary>Stands for the UI thread's dispatcher: runs what the tasks send or post at once, as the current context, and keeps what
        /// it throws. The completions end in ArchiveVM.OnArchiveProductsComplete (LoginVM), ProductViewModel.OnReaderThemeUnzipComplete
        /// (Application.Current) and ProductsViewModel.UpdateView (System.Windows.Visibility), which cannot run under Mono.</summary>
        private sealed class UIContext : SynchronizationContext
        {
            public readonly List<Exception> Errors = new List<Exception>();
            public int Calls;

            public override void Post(SendOrPostCallback objCallback, object objState)
            {
                // Post runs the callback at once on the caller's thread, as Send does. A task's
                // completion then runs where the task finished, and its error is collected instead
                // of lost on the thread pool.
                Send(objCallback, objState);
            }

            public override void Send(SendOrPostCallback objCallback, object objState)
            {
                // The previous context is put back afterwards, so a callback that sends or posts
                // again, or runs on a thread with its own context, leaves that thread as it found
                // it.
                SynchronizationContext objPrevious = Current;
                SetSynchronizationContext(this);
                try
                {
                    objCallback(objState);
                }
                catch (Exception ex)
                {
                    // Completions can arrive on several pool threads at the same time, so the list
                    // is locked.
                    lock (Errors)
                        Errors.Add(ex);
                }
                finally
                {
                    SetSynchronizationContext(objPrevious);
                    // Counted in finally, so callbacks that threw also count. The tests wait on
                    // Calls reaching a number, not on success.
                    Interlocked.Increment(ref Calls);
                }
            }

            /// <summary>Runs objAction with this context current (the tasks it starts capture it).</summary>
            public void Run(Action objAction)
            {
                SetSynchronizationContext(this);
                try
                {
                    objAction();
                }
                finally
                {
                    // The thread is left with no context, the state NoContext sets at the start of
                    // each test.
                    SetSynchronizationContext(null);
                }
            }

            /// <summary>Only the Mono load failures named above were thrown.</summary>
            public void AssertOnlyLoadFailures()
            {
                lock (Errors)
                    Assert.All(Errors, ex => Assert.True(ex is TypeLoadException || ex is FileNotFoundException || ex is BadImageFormatException, ex.ToString()));
            }
        }

        /// <summary>Empties the shelf (ProductsViewModel.Reset, the program's way, reaches MainViewModel).</summary>
        private void ClearLibrary()
        {
            // ProductsViewModel keeps a second, private list behind Products. Clearing only
            // Products would leave tiles that later loads bring back.
            _objLibrary.Products.Clear();
            ((List<ProductViewModel>)typeof(ProductsViewModel).GetField("_lstAllProducts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_objLibrary)).Clear();
        }

        private static void WaitFor(Func<bool> objCondition)
        {
            // 400 tries of 50 ms each make the 20 s in the message. The condition is checked once
            // more after the loop, so a late success still passes.
            for (int i = 0; i < 400 && !objCondition(); i++)
                Thread.Sleep(50);
            Assert.True(objCondition(), "not reached within 20 s");
        }

        /// <summary>A downloaded, extracted ("themed") product as the library loads it from the database: its row, its files, its tile.</summary>
        private ProductViewModel Installed(string strID, Action<Product> objSet = null)
        {
            // The defaults describe a finished product: downloaded, extracted, archivable, path
            // "themed", 10 of 10 bytes, 100 %. objSet may override any of them.
            Product objProduct = new Product { ID = strID, Name = "P" + strID, Type = ProductType.PDF, IsDownloaded = true, IsArchivable = true,
                                               IsProductExtracted = true, ProductPath = "themed", DownloadedSize = 10, TotalSize = 10, DownloadedPercentage = 100 };
            if (objSet != null)
                objSet(objProduct);
            _objDb.SaveProduct(objProduct);
            // Rows and files are made only for downloaded products, so a product that objSet marks
            // not downloaded has no folder to archive or open.
            if (objProduct.IsDownloaded)
            {
                // SaveProduct alone does not record these states; the download and unzip flags are
                // written as separate updates.
                _objDb.UpdateIsProductDownloaded(strID, "YES", 10, 10, null);
                _objDb.UpdateIsProductUpzipped(strID, "YES", "themed");
                Directory.CreateDirectory(Config.ProductLocalFilePath + strID);
                File.WriteAllText(Path.Combine(Config.ProductLocalFilePath + strID, strID + ".pdf"), "content");
            }
            _objLibrary.AddProduct(objProduct);
            // Single throws if AddProduct added no tile, or added a second one for the same ID.
            return _objLibrary.Products.Single(p => p.ID == strID);
        }

        private DataRow Row(string strID)
        {
            return _objDb.GetProductInfo(strID).Tables["Products"].Rows[0];
        }
        #endregion

        [Fact]
        public void SyncedProductsOfTheUserAreListedOnce()
        {
            NoContext();
            string strToken = Token();
            JToken objList = Post("GetLearnerProducts", new NameValueCollection { { "userName", "alice" }, { "token", strToken }, { "sapphireVersion", "1.0" } });

            // The stay-signed-in form of the constructor: the online one fetches the reader config with LoginVM.Token.
            bool bPersistent = CommonUtil._bPersistentLogIn, bExternal = ComponentVisibilityManager.Instance.ShowExternalResources;
            // The flag is restored right after the constructor, so only the constructor takes the
            // stay-signed-in path.
            CommonUtil._bPersistentLogIn = true;
            LearnerVM objLearner = new LearnerVM();
            CommonUtil._bPersistentLogIn = bPersistent;
            AutoResetEvent objAdded = new AutoResetEvent(false);
            objLearner.ProductsAdded += (s, e) => objAdded.Set();
            // With external resources hidden, the link and tool products in the reply are left off
            // the shelf.
            ComponentVisibilityManager.Instance.ShowExternalResources = false;
            try
            {
                // What LearnerVM.OnLearnerProductsResponseSuccess does with the reply (it reads LoginVM.UserName); a second sync adds nothing.
                for (int i = 0; i < 2; i++)
                {
                    ServiceManager.Instance.ActivateLearnerProducts(objList, "alice");
                    Wait(objAdded);
                }
            }
            finally
            {
                ComponentVisibilityManager.Instance.ShowExternalResources = bExternal;
                objLearner.Dispose();
            }

            // 1004 and 3002 are links, 1014 a PSSX tool: external resources are hidden; 3002 is stored under its folder 3001.
            Assert.Equal(new[] { "1001", "1002", "1003", "1005", "1006", "1007", "1008", "1009", "1010", "1011", "1012", "1013", "3001" },
                         _objLibrary.Products.Select(p => p.ID).OrderBy(s => s));
            // The child is stored with its folder's ID in the Parent column.
            Assert.Equal("3001", DatabaseManager.Instance.GetProductInfo("3002").Tables["Products"].Rows[0]["Parent"].ToString());
            ProductViewModel objBook = _objLibrary.Products.Single(p => p.ID == "1001");
            Assert.Equal("The Little Lighthouse", objBook.Name);
            Assert.Equal(ProductType.EPUB, objBook.Type);
            Assert.Equal("T1", objBook.ReaderThemeID);
            Assert.False(objBook.IsDownloaded);
        }

        [Fact]
        public void StaleReaderThemeIsDownloadedAndExtracted()
        {
            NoContext();
            ProductViewModel objBook = Installed("1001", p => { p.Type = ProductType.EPUB; p.ReaderThemeID = "T1"; p.ReaderThemeVersion = "3"; });
            ProductViewModel objHelp = Installed("help", p => p.Type = ProductType.EXTERNAL_APP);
            List<string> lstChanged = new List<string>();
            objBook.PropertyChanged += (s, e) => { lock (lstChanged) lstChanged.Add(e.PropertyName); };

            UIContext objUI = new UIContext();
            // Run inside the UI context, so the download tasks capture it and their completions go
            // through Send.
            objUI.Run(_objLibrary.DownloadReaderThemes);
            string strTheme = Config.ReaderThemePath + "T1";
            // The theme counts as done only once it is extracted (theme.css exists) and its zip
            // has been removed.
            WaitFor(() => File.Exists(Path.Combine(strTheme, "theme.css")) && !File.Exists(strTheme + ".zip"));

            // The flag's change is announced under its own name, set at the start and cleared at the end of the download.
            lock (lstChanged)
                Assert.Equal(new[] { "IsReaderThemeDownloading", "IsReaderThemeDownloading" }, lstChanged.Where(s => s.StartsWith("IsReaderTheme")));
            Assert.False(objBook.IsReaderThemeDownloading);
            // The help tile, an external app, has no theme to fetch: it stays ready to open.
            Assert.False(objHelp.IsPreProcessing);
            objUI.AssertOnlyLoadFailures();
        }

        [Fact]
        public void ArchiveRemovesTheSelectedDownloadedContentAndKeepsTheTiles()
        {
            NoContext();
            // Three cases: selected and downloaded, downloaded but not selected, and selected but
            // not downloaded.
            ProductViewModel objThemed = Installed("51"), objUnselected = Installed("52"), objNotDownloaded = Installed("53", p => p.IsDownloaded = false);
            objThemed.Selected = true;
            objNotDownloaded.Selected = true;

            UIContext objUI = new UIContext();
            objUI.Run(() => ArchiveVM.Instance.ArchiveClick.Execute(null));
            // The context exposes only the number of dispatched completions, so the test waits for
            // that number to reach two.
            WaitFor(() => objUI.Calls >= 2);

            // An archive cut short ("archiving") is taken up again when the library loads the product.
            ProductViewModel objResumed = null;
            // Installed runs inside the context because loading a product left as "archiving"
            // starts the archive again, and that task must capture the context. Two more
            // completions make four.
            objUI.Run(() => objResumed = Installed("54", p => p.ProductPath = "archiving"));
            WaitFor(() => objUI.Calls >= 4);
            Assert.False(Directory.Exists(Config.ProductLocalFilePath + "54") || objResumed.IsDownloaded);

            // A finished ("themed") product is archived; one not downloaded is deselected.
            Assert.False(Directory.Exists(Config.ProductLocalFilePath + "51"));
            Assert.Equal("NO", Row("51")["IsDownloaded"]);
            Assert.False(objThemed.IsDownloaded || objThemed.IsProductExtracted || objThemed.Selected);
            // An archived tile's total size is reset to -1.
            Assert.Equal(-1, objThemed.TotalSize);
            Assert.False(objNotDownloaded.Selected);
            Assert.True(Directory.Exists(Config.ProductLocalFilePath + "52"));
            Assert.Equal("YES", Row("52")["IsDownloaded"]);
            Assert.True(objUnselected.IsDownloaded);
            // Archiving removes the content but keeps the tile on the shelf.
            Assert.Contains(_objLibrary.Products, p => p.ID == "51");
            objUI.AssertOnlyLoadFailures();
        }

        [Fact]
        public void ContentUpdatesArchiveTheOldContentFirst()
        {
            NoContext();
            ProductViewModel objForced = Installed("61", p => p.ForceUpdate = true), objOptional = Installed("62", p => p.OptionalUpdate = true);

            // Forced: a click on the tile; optional: the upgrade button.
            UIContext objUI = new UIContext();
            objUI.Run(() =>
            {
                objForced.SelectProduct.Execute(null);
                objOptional.UpgradeProduct.Execute(null);
            });
            // Four completions in all, two for each product.
            WaitFor(() => objUI.Calls >= 4);

            foreach (ProductViewModel objTile in new[] { objForced, objOptional })
            {
                Assert.False(Directory.Exists(Config.ProductLocalFilePath + objTile.ID));
                // ProductPath is stored encrypted. After the update starts, it stays at
                // "archiving", the marker a later load resumes from.
                Assert.Equal("archiving", _objDb.ContentSecurer.DecryptString(Row(objTile.ID)["ProductPath"].ToString()));
                Assert.False(objTile.IsDownloaded || objTile.ForceUpdate || objTile.OptionalUpdate);
            }
            Assert.Equal(ContentUpdateType.ForceUpdate, objForced.UpdateType);
            Assert.Equal(ContentUpdateType.OptionalUpdate, objOptional.UpdateType);

            // An archive that failed gives the tile back with its update still pending.
            objForced.ForceUpdateOnArchiveComplete(true);
            Assert.True(objForced.ForceUpdate && !objForced.OptionalUpdate);
            Assert.Equal(100, objForced.DownloadedPercentage);
            objUI.AssertOnlyLoadFailures();
        }

        /// <summary>A product copied from the LAN content share: a pause ends the copy and gives its download slot back; the reader theme
        /// copied after it leaves the product's sizes alone.</summary>
        [Fact]
        public void LanShareCopyFreesItsSlotOnPauseAndKeepsTheProductSizes()
        {
            NoContext();
            ProductViewModel objTile = Installed("71", p => { p.IsDownloaded = false; p.ReaderThemeID = "T9"; });
            string strShare = Path.Combine(Config.DataFolder, "share");
            Directory.CreateDirectory(Path.Combine(strShare, "Themes"));
            // 3 << 20 = 3,145,728 bytes for the product; the theme zip is only 5 bytes.
            File.WriteAllBytes(Path.Combine(strShare, "71.zip"), new byte[3 << 20]);
            File.WriteAllBytes(Path.Combine(strShare, "Themes", "T9.zip"), new byte[5]);
            // The post-increment keeps the count from before this download took its slot. After
            // the pause, the counter must be back at that value.
            int iDownloading = ProductViewModel.TotalProductsDownloading++;
            // The download is paused at its first progress report, so the copy never finishes.
            objTile.ProgressChanged += (d, b) => objTile.PauseDownload();
            objTile.CopyContentFromLocalServer(Path.Combine(strShare, "71.zip"), Path.Combine(Config.DataFolder, "71.zip"));
            Assert.Equal(iDownloading, ProductViewModel.TotalProductsDownloading);
            Assert.True(objTile.IsPaused && !objTile.IsDownloaded && objTile.TotalSize == 3 << 20);

            // The theme copy is private and is reached through reflection.
            typeof(ProductViewModel).GetMethod("CopyThemeFromLocalContentServer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(objTile, new object[] { strShare });
            Assert.True(File.Exists(Config.ReaderThemePath + "T9.zip"));
            // The sizes are still those of the paused product copy, 1 << 20 = 1,048,576 of
            // 3,145,728 bytes. The 5-byte theme copy does not overwrite them.
            Assert.Equal(new double[] { 1 << 20, 3 << 20 }, new[] { objTile.DownloadedSize, objTile.TotalSize });
        }

        /// <summary>Content updates: the server keeps the version each finished download got (the report ProductViewModel sends); once the
        /// catalogue publishes a newer one, the product data offers the update (forced where the entry says so), and opening the product
        /// from the reader (LaunchPage) raises the matching prompt. A server of its own, on a copy of the stand-in's data.</summary>
        [Fact]
        public void NewerCatalogueVersionsOfferUpdatesThatTheReaderRaises()
        {
            NoContext();
            // A separate folder per run; "N" gives 32 hex digits without hyphens.
            string strData = Path.Combine(Path.GetTempPath(), "magic-updates-" + Guid.NewGuid().ToString("N")), strServerURL = Config.ServerURL;
            Directory.CreateDirectory(strData);
            // The JSON data is copied, so editing products.json here leaves the shared server's
            // data untouched.
            foreach (string strFile in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), "*.json"))
                File.Copy(strFile, Path.Combine(strData, Path.GetFileName(strFile)));
            ContentServerFixture objServer = new ContentServerFixture(strData);
            Config.ServerURL = objServer.URL;
            EventHandler objOnOptional = null, objOnForced = null;
            try
            {
                string strToken = Token();
                using (WebClient objClient = new WebClient())
                    foreach (string strID in new[] { "1001", "1002", "1011" })
                        objClient.UploadString(Config.DownloadCompeteStatusURL, "{\"object\":{\"downloadStatus\":\"COMPLETED\", \"productId\": " + strID + ", \"token\": \"" + strToken + "\"}}");
                JArray objCatalogue = JArray.Parse(File.ReadAllText(Path.Combine(strData, "products.json")));
                // 1002 and 1011 move to version 2 and 1011 is marked forced. 1001 keeps its
                // version, so it is offered no update.
                foreach (JToken objEntry in objCatalogue.Where(p => (string)p["id"] == "1002" || (string)p["id"] == "1011"))
                    objEntry["version"] = "2";
                objCatalogue.Single(p => (string)p["id"] == "1011")["forceUpdate"] = true;
                File.WriteAllText(Path.Combine(strData, "products.json"), objCatalogue.ToString());

                Dictionary<string, ProductViewModel> dicTiles = new Dictionary<string, ProductViewModel>();
                foreach (string strID in new[] { "1001", "1002", "1011" })
                {
                    Product objData = null;
                    ManualResetEvent objGot = new ManualResetEvent(false);
                    ServiceManager.Instance.GetProductData(strID, "alice", p => { objData = p; objGot.Set(); });
                    Wait(objGot);
                    // Each tile takes its update flags from the server's product data, as a sync
                    // would give them.
                    dicTiles[strID] = Installed(strID, p => { p.OptionalUpdate = objData.OptionalUpdate; p.ForceUpdate = objData.ForceUpdate; });
                }
                Assert.False(dicTiles["1001"].OptionalUpdate || dicTiles["1001"].ForceUpdate);
                Assert.True(dicTiles["1002"].OptionalUpdate && !dicTiles["1002"].ForceUpdate);
                Assert.True(dicTiles["1011"].ForceUpdate);

                object objOptional = null, objForced = null;
                objOnOptional = (s, e) => objOptional = s;
                objOnForced = (s, e) => objForced = s;
                _objLibrary.ProductOptionalUpdate += objOnOptional;
                _objLibrary.ProductForceUpdate += objOnForced;
                _objLibrary.LaunchPage("1002", "1");
                ContentJobTests.Pump(() => objOptional != null, 10000);
                _objLibrary.LaunchPage("1011", "1");
                ContentJobTests.Pump(() => objForced != null, 10000);
                Assert.Same(dicTiles["1002"], objOptional);
                Assert.Same(dicTiles["1011"], objForced);
            }
            finally
            {
                _objLibrary.ProductOptionalUpdate -= objOnOptional;
                _objLibrary.ProductForceUpdate -= objOnForced;
                Config.ServerURL = strServerURL;
                // The server is disposed before its data folder is deleted.
                objServer.Dispose();
                Directory.Delete(strData, true);
            }
        }

        /// <summary>A sync puts on the shelf what the library view reads: an item of resource type PRODUCTS and the folder on the Class
        /// tab a learner's shelf selects (the folder's child under it, for the folder view), each product's values per filter group, and
        /// the folder installed as it is, so that a click opens it instead of downloading.</summary>
        [Fact]
        public void SyncedProductsCarryTheirTabFilterValuesAndOpenableFolders()
        {
            NoContext();
            JToken objList = Post("GetLearnerProducts", new NameValueCollection { { "userName", "alice" }, { "token", Token() }, { "sapphireVersion", "1.0" } });
            bool bPersistent = CommonUtil._bPersistentLogIn;
            CommonUtil._bPersistentLogIn = true;
            LearnerVM objLearner = new LearnerVM();
            CommonUtil._bPersistentLogIn = bPersistent;
            AutoResetEvent objAdded = new AutoResetEvent(false);
            objLearner.ProductsAdded += (s, e) => objAdded.Set();
            try
            {
                ServiceManager.Instance.ActivateLearnerProducts(objList, "alice");
                Wait(objAdded);
            }
            finally
            {
                objLearner.Dispose();
            }

            Dictionary<string, ProductViewModel> dicShelf = _objLibrary.Products.ToDictionary(p => p.ID);
            Assert.Equal(ResourceType.CLASS, dicShelf["1001"].ResourceType);
            Assert.Equal(ResourceType.CLASS, dicShelf["3001"].ResourceType);
            Assert.True(dicShelf["3002"].ResourceType == ResourceType.CMS && dicShelf["3002"].Parent == "3001");
            // Each filter group appears as "name:value,value", so "2:0" means group 2 holds the
            // single value 0.
            Func<string, IEnumerable<string>> Filters = strID => dicShelf[strID].ListProductFilters.Select(f => f.Name + ":" + string.Join(",", f.ListRange));
            Assert.Equal(new[] { "1:1,2", "2:0" }, Filters("1001"));
            Assert.Equal(new[] { "1:3,5", "2:900" }, Filters("1002"));
            ProductViewModel objFolder = dicShelf["3001"];
            // The folder arrives already downloaded, extracted and "themed", and it cannot be
            // archived.
            Assert.True(objFolder.IsDownloaded && objFolder.IsProductExtracted && !objFolder.IsArchivable && objFolder.ProductPath == "themed");
        }
    }
}
