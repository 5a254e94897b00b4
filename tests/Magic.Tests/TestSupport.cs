using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using csecure.com.security;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Magic.Tests
{
    /// <summary>Starts the stand-in content server once per test class.</summary>
    public class ContentServerFixture : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own GUID-named folder, so test classes never share files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "magic-sm-" + Guid.NewGuid().ToString("N"));
        public readonly string URL;
        private readonly ContentServer _objServer;

        public ContentServerFixture() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")) { }

        /// <summary>A server on the given data folder (a test's own copy, to change).</summary>
        internal ContentServerFixture(string strData)
        {
            // Port 0 lets the OS pick a free loopback port; the probe is stopped before Start so
            // the server can bind that same port.
            TcpListener objProbe = new TcpListener(IPAddress.Loopback, 0);
            objProbe.Start();
            int iPort = ((IPEndPoint)objProbe.LocalEndpoint).Port;
            objProbe.Stop();
            // The server's work folder sits under Folder, so Dispose removes it.
            _objServer = new ContentServer(strData, Path.Combine(Folder, "work"));
            _objServer.Start(iPort);
            URL = "http://127.0.0.1:" + iPort + "/";
        }

        public void Dispose()
        {
            // Stop the server before deleting Folder, which holds its work folder.
            _objServer.Stop();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>What the test classes share (with `using static Magic.Tests.TestSupport`).</summary>
    public static class TestSupport
    {
        /// <summary>Opens a fresh database, secured by objSecurer, in a new data folder under strParent.</summary>
        public static void FreshDatabase(string strParent, SecurityManager objSecurer)
        {
            // Close connections before switching DataFolder so none stay open on the previous
            // folder.
            DatabaseManager.Instance.CloseAllConnections();
            Config.DataFolder = Path.Combine(strParent, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Config.DataFolder);
            // The securer is set before OpenConnection so the new connection opens with it.
            DatabaseManager.Instance.SetContentSecurer(objSecurer);
            DatabaseManager.Instance.OpenConnection();
        }

        /// <summary>A content securer holding strMasterKey.</summary>
        public static SecurityManager Securer(string strMasterKey)
        {
            SecurityManager objSecurer = new SecurityManager(Config.ApplicationSecurityType);
            objSecurer.SetMasterKey(strMasterKey, false);
            return objSecurer;
        }

        /// <summary>Singletons and tasks capture the SynchronizationContext they start on: none here (xunit sets one per test).</summary>
        public static void NoContext()
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }

        public static void Wait(WaitHandle objDone)
        {
            // A 20000 ms limit fails the test instead of letting it hang.
            Assert.True(objDone.WaitOne(20000), "not done within 20 s");
        }

        /// <summary>Calls the stand-in server directly (api/strMethod at Config.ServerURL).</summary>
        public static JToken Post(string strMethod, NameValueCollection objFields)
        {
            using (WebClient objClient = new WebClient())
                return JToken.Parse(Encoding.UTF8.GetString(objClient.UploadValues(Config.ServerURL + "api/" + strMethod, objFields)));
        }

        /// <summary>alice's token.</summary>
        public static string Token()
        {
            return (string)Post("GetToken", new NameValueCollection { { "userName", "alice" }, { "password", "alice123" } })["token"];
        }
    }
}
