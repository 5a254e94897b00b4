using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using evranex.com.magic;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.vm;
using evranex.com.magic.vo;
using evranex.com.utils;
using Xunit;
using static Magic.Tests.TestSupport;

namespace Magic.Tests
{
    /// <summary>The sign-in jobs where their path loads under Mono. Most of them run through LoginVM and
    /// MainViewModel, which cannot load there (a System.Windows.Visibility field).</summary>
    [Collection("Database")]
    public class LoginJobTests : IDisposable
    {
        private readonly DatabaseManager _objDb = DatabaseManager.Instance;

        public LoginJobTests()
        {
            NoContext();
            // Each test starts from a fresh store under the temp folder; Dispose deletes
            // Config.DataFolder with everything in it.
            FreshDatabase(Path.Combine(Path.GetTempPath(), "magic-login"), SecurityVM.Instance.ContentSecurer);
            // SecurityVM's master-key reply handler cannot run under Mono (Application.Current) and would stop the other handlers.
            ServiceManager.Instance.OnMasterKeyReceived -= (EventHandler<RestServiceResponseEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<RestServiceResponseEventArgs>),
                SecurityVM.Instance, typeof(SecurityVM).GetMethod("OnMasterKeyReceived", BindingFlags.Instance | BindingFlags.NonPublic));
        }

        public void Dispose()
        {
            // CommonUtil and SecurityVM are shared by every test in the "Database" collection, so
            // the stay-signed-in flag and the master key a test sets are cleared here. Otherwise
            // the next test would start already signed in.
            CommonUtil._bPersistentLogIn = false;
            SecurityVM.Instance.ContentSecurer.SetMasterKey(null, false);
            // The connections are closed first, so no database file is held open while its folder
            // is deleted.
            _objDb.CloseAllConnections();
            Directory.Delete(Config.DataFolder, true);
        }

        /// <summary>
        /// A PDF product that is not yet downloaded. The ID prefix lets each test find, and later
        /// remove, its own tiles on the shared shelf.
        /// </summary>
        private static Product Book(string strID, string strTitle)
        {
            return new Product
            {
                ID = strID, Name = strTitle, Author = "A. Writer", Type = ProductType.PDF, ResourceType = ResourceType.PRODUCTS,
                SysDate = "12-01-2026 10:00:00", SubStartDate = "12-01-2026 10:00:00", SubExpiryDate = "12-01-2030 10:00:00",
                ModifiedDate = "12-01-2026 10:00:00", ProductPath = "", Key = "content-key"
            };
        }

        /// <summary>Skip sign-in / read-only mode: the library the view loads for the anonymous user (LibraryLoaded runs
        /// PrepareView, then SyncVM.OnSyncComlete, which cannot load) shows the products kept in the local store, without a server.</summary>
        [Fact]
        public void SkipSignInShowsTheStoredProductsOnTheShelf()
        {
            NoContext();
            // The products are saved while this key is set, because the store keeps their fields
            // encrypted with the content securer's key.
            SecurityVM.Instance.ContentSecurer.SetMasterKey("anonymous-shelf-key", false);
            _objDb.SaveProduct(Book("login-anon-1", "Stored Book"));
            _objDb.SaveProduct(Book("login-anon-2", "Read Book"));
            // Only the second product is marked downloaded (10 of 10 bytes), so the two tiles
            // differ in IsDownloaded.
            _objDb.UpdateIsProductDownloaded("login-anon-2", "YES", 10, 10, null);

            AnonymousUserVM objUser = new AnonymousUserVM();
            int iAdded = 0;
            objUser.ProductsAdded += (s, e) => iAdded++;
            ProductsViewModel objShelf = ProductsViewModel.Instance;
            try
            {
                objUser.PrepareView();

                // PrepareView raises ProductsAdded once for the whole stored list, not once per
                // product.
                Assert.Equal(1, iAdded);
                // ProductsViewModel is a singleton that other tests also fill, so only this test's
                // IDs are compared. Ordering by ID puts "-1" before "-2".
                List<ProductViewModel> lstMine = objShelf.Products.Where(p => p.ID.StartsWith("login-anon-")).OrderBy(p => p.ID).ToList();
                Assert.Equal(new[] { "Stored Book", "Read Book" }, lstMine.Select(p => p.Name));
                Assert.Equal(new[] { false, true }, lstMine.Select(p => p.IsDownloaded));
            }
            finally
            {
                // The tiles are removed from both the private full list and the visible list, or
                // later tests would see them. ToList copies the matches because lstAll changes
                // inside the loop.
                List<ProductViewModel> lstAll = (List<ProductViewModel>)typeof(ProductsViewModel)
                    .GetField("_lstAllProducts", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(objShelf);
                foreach (ProductViewModel objProduct in lstAll.Where(p => p.ID.StartsWith("login-anon-")).ToList())
                {
                    lstAll.Remove(objProduct);
                    objShelf.Products.Remove(objProduct);
                }
            }
        }

        /// <summary>Skip sign-in without the server: MainViewModel's master-key request still answers (with no response), so
        /// SecurityVM.OnMasterKeyReceived (which cannot run under Mono) falls back to the stored key instead of waiting for ever.</summary>
        [Fact]
        public void MasterKeyRequestAnswersWhenTheServerIsDown()
        {
            NoContext();
            // Binding to port 0 lets the system pick a free port. Stopping the listener straight
            // after leaves nothing answering there, so the request cannot connect.
            TcpListener objProbe = new TcpListener(IPAddress.Loopback, 0);
            objProbe.Start();
            string strServerURL = Config.ServerURL;
            Config.ServerURL = "http://127.0.0.1:" + ((IPEndPoint)objProbe.LocalEndpoint).Port + "/";
            objProbe.Stop();

            ManualResetEvent objDone = new ManualResetEvent(false);
            // The value starts as a non-null marker, so the final Assert.Null proves the handler
            // ran and passed a null response.
            object objResponse = "none";
            EventHandler<RestServiceResponseEventArgs> objHandler = (s, e) => { objResponse = e.Response; objDone.Set(); };
            ServiceManager.Instance.OnMasterKeyReceived += objHandler;
            try
            {
                ServiceManager.Instance.GetMasterKey();
                Wait(objDone);
            }
            finally
            {
                ServiceManager.Instance.OnMasterKeyReceived -= objHandler;
                // Restored in finally, because Config.ServerURL is static and the other test
                // classes read it.
                Config.ServerURL = strServerURL;
            }
            Assert.Null(objResponse);
        }

        /// <summary>Stay signed in, at the next start (MainViewModel.init with the persistent file): the master key is the one
        /// stored by the previous session, not asked from the server, so the stored library decrypts offline.</summary>
        [Fact]
        public void StaySignedInStartUsesTheStoredMasterKey()
        {
            NoContext();
            csecure.com.security.SecurityManager objSecurer = SecurityVM.Instance.ContentSecurer;
            // The key is set, stored encrypted, and used to encrypt the saved product. It is then
            // cleared, so the stored copy is the only way to get it back.
            objSecurer.SetMasterKey("kept-master-key", false);
            _objDb.SaveMasterKey(objSecurer.EncryptKey("kept-master-key"));
            _objDb.SaveProduct(Book("login-kept-1", "Kept Book"));
            objSecurer.SetMasterKey(null, false);
            // The stay-signed-in flag selects the start path that reads the stored key instead of
            // asking the server.
            CommonUtil._bPersistentLogIn = true;

            int iSynced = 0;
            EventHandler objHandler = (s, e) => iSynced++;
            SecurityVM.Instance.KeySyncProcessComplete += objHandler;
            try
            {
                SecurityVM.Instance.GetMasterKey();
            }
            finally
            {
                SecurityVM.Instance.KeySyncProcessComplete -= objHandler;
            }

            // The key sync completes exactly once, with no server involved.
            Assert.Equal(1, iSynced);
            string strStoredTitle = _objDb.FetchAllProducts().Tables["Products"].Rows[0]["Title"].ToString();
            // The title in the store is ciphertext. It reads back as the plain title only with the
            // restored key.
            Assert.NotEqual("Kept Book", strStoredTitle);
            Assert.Equal("Kept Book", objSecurer.DecryptString(strStoredTitle));
        }
    }
}
