// Stand-in for the tenant's content and LMS server (device/tenant config, sign-in, products and their files, notifications,
// recordings, annotations, reader and app updates, PSS, xAPI LRS). It answers what ServiceManager and the transfers send, computed
// from the JSON files in data/ and from what clients posted (kept under the work folder); its routes are the table in ContentServer.Api.cs.
// Run: mono Server.exe [port=8085] [dataFolder=<exe>/data] [workFolder=<exe>/work]; in tests: new ContentServer(data, work).Start(port).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace evranex.stubs
{
    /// <summary>Stand-in for the tenant's content and LMS server, an HttpListener on 127.0.0.1.</summary>
    public partial class ContentServer
    {
        #region -- FIELDS --

        private const string DATE_FORMAT = "MM-dd-yyyy HH:mm:ss";
        private readonly string _strData;
        private readonly string _strWork;
        private readonly object _objLock = new object();
        private readonly Dictionary<string, KeyValuePair<string, DateTime>> _dicTokens = new Dictionary<string, KeyValuePair<string, DateTime>>();
        private readonly Dictionary<string, string> _dicCodes = new Dictionary<string, string>();
        private readonly Dictionary<string, byte[]> _dicZips = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, Func<Request, Reply>> _dicRoutes;
        private HttpListener _objListener;
        private bool _bLog;

        #endregion

        #region -- TYPES --

        /// <summary>One request: path, merged query and form fields, body.</summary>
        private class Request
        {
            public string Method, Path, Base, ContentType, RawUrl;
            public byte[] Body;
            public Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string this[string name] { get { string s; return Fields.TryGetValue(name, out s) ? s : null; } }
        }

        /// <summary>One reply: status, content type, bytes; files honour Range.</summary>
        private class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json", Location;
            public byte[] Body = new byte[0];
            public bool Ranged;
        }

        #endregion

        #region -- PUBLIC --

        /// <summary>Creates the server over a data folder (read) and a work folder (what clients post).</summary>
        public ContentServer(string dataFolder, string workFolder)
        {
            _strData = Path.GetFullPath(dataFolder);
            _strWork = Path.GetFullPath(workFolder);
            Directory.CreateDirectory(_strWork);
            _dicRoutes = Routes();
        }

        /// <summary>Starts listening on http://127.0.0.1:port/.</summary>
        public void Start(int port)
        {
            _objListener = new HttpListener();
            _objListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _objListener.Start();
            HttpListener objListener = _objListener;
            new Thread(() => Listen(objListener)) { IsBackground = true, Name = "ContentServer" }.Start();
        }

        /// <summary>Stops listening.</summary>
        public void Stop()
        {
            if (_objListener == null) return;
            try { _objListener.Stop(); _objListener.Close(); } catch (Exception) { }
            _objListener = null;
        }

        /// <summary>Runs the server until the process is killed.</summary>
        public static void Main(string[] args)
        {
            string strDir = AppDomain.CurrentDomain.BaseDirectory;
            int iPort = args.Length > 0 ? int.Parse(args[0]) : 8085;
            var objServer = new ContentServer(args.Length > 1 ? args[1] : Path.Combine(strDir, "data"), args.Length > 2 ? args[2] : Path.Combine(strDir, "work"));
            objServer._bLog = true;
            objServer.Start(iPort);
            Console.WriteLine("Content server stand-in on http://127.0.0.1:" + iPort + "/  data: " + objServer._strData + "  work: " + objServer._strWork);
            Thread.Sleep(Timeout.Infinite);
        }

        #endregion

        #region -- LISTENER --

        private void Listen(HttpListener objListener)
        {
            while (objListener.IsListening)
            {
                HttpListenerContext objContext;
                try { objContext = objListener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(objContext));
            }
        }

        private void Handle(HttpListenerContext objContext)
        {
            HttpListenerRequest objReq = objContext.Request;
            Reply objReply;
            try
            {
                Request r = Read(objReq);
                lock (_objLock) objReply = Dispatch(r);
            }
            catch (Exception ex)
            {
                objReply = Err(500, 500, ex.Message);
            }
            if (_bLog) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + objReq.HttpMethod + " " + objReq.RawUrl + " -> " + objReply.Status);
            try
            {
                HttpListenerResponse objResp = objContext.Response;
                byte[] b = objReply.Body;
                long lStart = 0;
                string strRange = objReq.Headers["Range"];
                if (objReply.Ranged)
                {
                    objResp.AddHeader("Accept-Ranges", "bytes");
                    if (objReply.Status == 200 && strRange != null && strRange.StartsWith("bytes=") && long.TryParse(strRange.Substring(6).Split('-')[0], out lStart) && lStart > 0)
                    {
                        objReply.Status = lStart < b.Length ? 206 : 416;
                        objResp.AddHeader("Content-Range", lStart < b.Length ? "bytes " + lStart + "-" + (b.Length - 1) + "/" + b.Length : "bytes */" + b.Length);
                        lStart = Math.Min(lStart, b.Length);
                    }
                    else lStart = 0;
                }
                objResp.StatusCode = objReply.Status;
                objResp.ContentType = objReply.ContentType;
                if (objReply.Location != null) objResp.RedirectLocation = objReply.Location;
                objResp.ContentLength64 = b.Length - lStart;
                if (objReq.HttpMethod != "HEAD") objResp.OutputStream.Write(b, (int)lStart, (int)(b.Length - lStart));
                objResp.Close();
            }
            catch (Exception) { }
        }

        private static Request Read(HttpListenerRequest objReq)
        {
            var r = new Request { Method = objReq.HttpMethod, ContentType = objReq.ContentType ?? "", RawUrl = objReq.RawUrl };
            r.Path = Uri.UnescapeDataString(objReq.Url.AbsolutePath).TrimStart('/');
            r.Base = objReq.Url.GetLeftPart(UriPartial.Authority) + "/";
            using (var ms = new MemoryStream()) { objReq.InputStream.CopyTo(ms); r.Body = ms.ToArray(); }
            ParseFields(objReq.Url.Query.TrimStart('?'), r.Fields);
            if (r.ContentType.StartsWith("application/x-www-form-urlencoded")) ParseFields(Encoding.UTF8.GetString(r.Body), r.Fields);
            return r;
        }

        private static void ParseFields(string s, Dictionary<string, string> dic)
        {
            foreach (string strPair in s.Split('&'))
            {
                if (strPair.Length == 0) continue;
                int i = strPair.IndexOf('=');
                string strKey = WebUtility.UrlDecode(i < 0 ? strPair : strPair.Substring(0, i));
                dic[strKey] = i < 0 ? "" : WebUtility.UrlDecode(strPair.Substring(i + 1));
            }
        }

        #endregion

        #region -- REPLIES --

        private static Reply Json(object o, int iStatus = 200)
        {
            JToken t = o as JToken ?? JToken.FromObject(o);
            return new Reply { Status = iStatus, Body = new UTF8Encoding(false).GetBytes(t.ToString(Formatting.None)) };
        }

        /// <summary>Error body: code and message, plus the wrapper the caller reads (e.g. userAccSrvRes) when given.</summary>
        private static Reply Err(int iStatus, int iCode, string strMessage, string strWrapper = null)
        {
            var o = new JObject { ["code"] = iCode, ["message"] = strMessage, ["diagMessage"] = strMessage };
            if (strWrapper != null) o[strWrapper] = new JObject { ["code"] = iCode, ["message"] = strMessage };
            return Json(o, iStatus);
        }

        private static Reply Expired(string strWrapper = null)
        {
            return Err(401, 10000, "Session expired or unknown token", strWrapper);
        }

        private static Reply File(byte[] b, string strType)
        {
            return new Reply { Body = b, ContentType = strType, Ranged = true };
        }

        private static Reply Page(string strTitle, string strBody, int iStatus = 200)
        {
            string s = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(strTitle) + "</title></head><body><h1>"
                + WebUtility.HtmlEncode(strTitle) + "</h1>" + strBody + "</body></html>";
            return new Reply { Status = iStatus, ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(s) };
        }

        #endregion

        #region -- DATA AND STATE --

        private JToken Data(string strName)
        {
            return JToken.Parse(System.IO.File.ReadAllText(Path.Combine(_strData, strName + ".json")));
        }

        private JObject Tenant { get { return (JObject)Data("tenant"); } }

        private JObject User(string strName)
        {
            return Data("users").Children<JObject>().FirstOrDefault(u => string.Equals((string)u["userName"], strName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The user a token belongs to, or null when it is missing, unknown or expired.</summary>
        private JObject Auth(string strToken)
        {
            KeyValuePair<string, DateTime> kv;
            if (string.IsNullOrEmpty(strToken) || !_dicTokens.TryGetValue(strToken, out kv) || kv.Value < DateTime.UtcNow) return null;
            return User(kv.Key);
        }

        private string IssueToken(string strUser)
        {
            string strToken = Guid.NewGuid().ToString("N");
            _dicTokens[strToken] = new KeyValuePair<string, DateTime>(strUser, DateTime.UtcNow.AddMinutes((double?)Tenant["tokenMinutes"] ?? 600));
            return strToken;
        }

        private DateTime Now()
        {
            string s = (string)Tenant["serverDate"];
            return string.IsNullOrEmpty(s) ? DateTime.UtcNow : ParseDate(s);
        }

        private static DateTime ParseDate(string s)
        {
            return DateTime.ParseExact(s, DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
        }

        private string WorkPath(params string[] parts)
        {
            string s = Path.Combine(new[] { _strWork }.Concat(parts.Select(Safe)).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(s));
            return s;
        }

        private static string Safe(string s)
        {
            s = s ?? "";
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' })) s = s.Replace(c, '_');
            return s == ".." || s == "." ? "_" : s;
        }

        private JToken ReadWork(string strPath, JToken objDefault)
        {
            return System.IO.File.Exists(strPath) ? JToken.Parse(System.IO.File.ReadAllText(strPath)) : objDefault;
        }

        private static void WriteWork(string strPath, JToken t)
        {
            System.IO.File.WriteAllText(strPath, t.ToString(Formatting.Indented));
        }

        #endregion

        #region -- CONTENT --

        /// <summary>AES-256-CBC/PKCS7 with key SHA256(UTF8(key)); output = 16-byte IV + ciphertext (as SecurityManager.DeccryptFile reads it).</summary>
        private static byte[] Encrypt(byte[] plain, string strKey)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(strKey));
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, 16);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write)) cs.Write(plain, 0, plain.Length);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>Zips a data folder under a root folder name; extra entries and a per-file transform may be given. Cached per server run under its key, which names the version of a reader, theme or module.</summary>
        private byte[] Zip(string strCacheKey, string strFolder, string strRoot, Dictionary<string, string> dicExtra = null, Func<string, byte[], byte[]> transform = null)
        {
            byte[] b;
            if (_dicZips.TryGetValue(strCacheKey, out b)) return b;
            using (var zip = new ZipFile())
            {
                if (strRoot.Length > 0) zip.AddDirectoryByName(strRoot);
                if (Directory.Exists(strFolder))
                    foreach (string f in Directory.GetFiles(strFolder, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                    {
                        string strRel = f.Substring(strFolder.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');
                        byte[] data = System.IO.File.ReadAllBytes(f);
                        zip.AddEntry(strRoot + strRel, transform == null ? data : transform(Path.GetFileName(f), data));
                    }
                if (dicExtra != null) foreach (var kv in dicExtra) zip.AddEntry(strRoot + kv.Key, Encoding.UTF8.GetBytes(kv.Value));
                using (var ms = new MemoryStream()) { zip.Save(ms); b = ms.ToArray(); }
            }
            return _dicZips[strCacheKey] = b;
        }

        private JObject Product(string strId)
        {
            return Data("products").Children<JObject>().FirstOrDefault(p => (string)p["id"] == strId);
        }

        private string ContentFolder(string strId)
        {
            return Path.Combine(_strData, "content", Safe(strId));
        }

        /// <summary>The product zip: folder &lt;id&gt;/ with the files named &lt;id&gt;.* encrypted with the product's key (documents, which
        /// DocumentManager starts as they lie, stay plain).</summary>
        private byte[] ProductZip(string strId)
        {
            string strKey = (string)Product(strId)["key"];
            bool bDocument = new[] { "WORD", "EXCEL", "PPT" }.Contains((string)Product(strId)["type"]);
            return Zip("product:" + strId, ContentFolder(strId), strId + "/", null,
                (name, data) => Path.GetFileNameWithoutExtension(name) == strId && !bDocument ? Encrypt(data, strKey) : data);
        }

        /// <summary>The user's catalogue entries (product JSON merged with the user's subscription dates); an update is offered when the
        /// catalogue's version is newer than the one the user last downloaded, forced when the entry says forceUpdate.</summary>
        private List<JObject> Products(JObject objUser, string strBase)
        {
            var lst = new List<JObject>();
            var objDownloads = (JArray)ReadWork(WorkPath("downloads", objUser["userName"] + ".json"), new JArray());
            foreach (JObject objSub in objUser["products"].Children<JObject>())
            {
                string strId = (string)objSub["id"];
                JObject p = Product(strId);
                if (p == null) continue;
                var o = (JObject)p.DeepClone();
                bool bContent = Directory.Exists(ContentFolder(strId));
                o["productServerPath"] = bContent ? strBase + "files/products/" + strId + ".zip?token=[TOKEN]" : p["link"] != null ? strBase + (string)p["link"] : "";
                o.Remove("link");
                o["gridThumbnailPath"] = o["listThumbnailPath"] = strBase + "files/thumbnails/" + strId + ".png";
                o["sysDate"] = Now().ToString(DATE_FORMAT);
                o["subStartDate"] = objSub["subStartDate"];
                o["subExpiryDate"] = objSub["subExpiryDate"];
                string strDownloaded = (string)objDownloads.LastOrDefault(d => (string)d["productId"] == strId)?["version"];
                bool bNewer = strDownloaded != null && Older(strDownloaded, (string)p["version"]);
                o["optionalUpdate"] = bNewer;
                o["forceUpdate"] = bNewer && ((bool?)p["forceUpdate"] ?? false);
                o["totalSize"] = bContent ? ProductZip(strId).Length : 0;
                lst.Add(o);
            }
            return lst;
        }

        private static readonly byte[] PNG = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        /// <summary>files/&lt;kind&gt;/&lt;name&gt;: product zips (token, ownership, expiry), thumbnails, reader, themes, nuclei, installer, uploads.</summary>
        private Reply Files(Request r)
        {
            string[] parts = r.Path.Split('/');
            if (parts.Length < 3) return Err(404, 404, "Not found");
            string strKind = parts[1], strName = parts[parts.Length - 1], strId = Path.GetFileNameWithoutExtension(strName);
            switch (strKind)
            {
                case "products":
                    {
                        JObject u = Auth(r["token"]);
                        if (u == null) return Expired();
                        JObject objSub = u["products"].Children<JObject>().FirstOrDefault(p => (string)p["id"] == strId);
                        if (Product(strId) == null || !Directory.Exists(ContentFolder(strId))) return Err(404, 404, "Unknown product");
                        if (objSub == null) return Err(403, 403, "Not the user's product");
                        if (ParseDate((string)objSub["subExpiryDate"]) < Now()) return Err(403, 403, "Subscription expired");
                        return File(ProductZip(strId), "application/zip");
                    }
                case "thumbnails": return Product(strId) == null ? Err(404, 404, "Unknown product") : File(PNG, "image/png");
                case "reader": return File(ReaderZip(), "application/zip");
                case "themes": return ThemeZip(strId);
                case "nuclei":
                    {
                        JToken m = Tenant["nuclei"].FirstOrDefault(x => (string)x["name"] == strId);
                        if (m == null) return Err(404, 404, "Unknown module");
                        return File(Zip("nuclei:" + strId + ":" + m["version"], Path.Combine(_strData, "nuclei", Safe(strId)), "",
                            new Dictionary<string, string> { ["version.json"] = new JObject { ["version"] = m["version"] }.ToString() }), "application/zip");
                    }
                case "app":
                    return File(Zip("app", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app"), ""), "application/zip");
                case "recordings":
                case "profiles":
                    {
                        string strPath = Path.Combine(new[] { _strWork, strKind }.Concat(parts.Skip(2).Select(Safe)).ToArray());
                        if (!System.IO.File.Exists(strPath)) return Err(404, 404, "Not found");
                        return File(System.IO.File.ReadAllBytes(strPath), strKind == "profiles" ? "image/png" : "audio/x-wav");
                    }
            }
            return Err(404, 404, "Not found");
        }

        private Reply ThemeZip(string strId)
        {
            JToken v = Tenant["themes"][strId ?? ""];
            if (v == null) return Err(404, 404, "Unknown theme");
            return File(Zip("theme:" + strId + ":" + v, Path.Combine(_strData, "themes", Safe(strId)), "",
                new Dictionary<string, string> { ["theme.json"] = new JObject { ["id"] = strId, ["version"] = v }.ToString() }), "application/zip");
        }

        /// <summary>The reader zip: sapphire/web/… from data/reader plus sapphire/version.xml {version, md5 of sapphire/web}.</summary>
        private byte[] ReaderZip()
        {
            string strWeb = Path.Combine(_strData, "reader", "sapphire", "web");
            string strXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><reader><version>" + Tenant["readers"]["sapphire"] + "</version><md5>" + FolderMd5(strWeb) + "</md5></reader>";
            return Zip("reader:" + Tenant["readers"]["sapphire"], Path.Combine(_strData, "reader"), "", new Dictionary<string, string> { ["sapphire/version.xml"] = strXml });
        }

        /// <summary>As CommonUtil.CalculateMd5ForFolder: per file in ordinal order of its '/' relative path, that path's UTF-8 bytes then the file's bytes.</summary>
        private static string FolderMd5(string strFolder)
        {
            using (var md5 = MD5.Create())
            {
                foreach (string strRel in Directory.GetFiles(strFolder, "*", SearchOption.AllDirectories).Select(x => x.Substring(strFolder.Length + 1).Replace('\\', '/')).OrderBy(x => x, StringComparer.Ordinal))
                {
                    byte[] n = Encoding.UTF8.GetBytes(strRel), b = System.IO.File.ReadAllBytes(Path.Combine(strFolder, strRel));
                    md5.TransformBlock(n, 0, n.Length, null, 0);
                    md5.TransformBlock(b, 0, b.Length, null, 0);
                }
                md5.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string Md5(byte[] b)
        {
            using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>The uploaded file: the first multipart part with a file name (else the first part), or the raw body.</summary>
        private static byte[] Upload(Request r)
        {
            int i = r.ContentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (!r.ContentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) || i < 0) return r.Body;
            string strBoundary = r.ContentType.Substring(i + 9).Split(';')[0].Trim().Trim('"');
            byte[] delim = Encoding.ASCII.GetBytes("--" + strBoundary), crlf2 = Encoding.ASCII.GetBytes("\r\n\r\n");
            byte[] first = null;
            int pos = IndexOf(r.Body, delim, 0);
            while (pos >= 0)
            {
                int hs = pos + delim.Length + 2, he = IndexOf(r.Body, crlf2, hs);
                if (he < 0) break;
                int next = IndexOf(r.Body, delim, he + 4);
                if (next < 0) break;
                byte[] part = new byte[Math.Max(0, next - 2 - (he + 4))];
                Array.Copy(r.Body, he + 4, part, 0, part.Length);
                if (Encoding.UTF8.GetString(r.Body, hs, he - hs).IndexOf("filename=", StringComparison.OrdinalIgnoreCase) >= 0) return part;
                first = first ?? part;
                pos = next;
            }
            return first ?? r.Body;
        }

        private static int IndexOf(byte[] b, byte[] p, int start)
        {
            for (int i = start; i <= b.Length - p.Length; i++)
            {
                int j = 0;
                while (j < p.Length && b[i + j] == p[j]) j++;
                if (j == p.Length) return i;
            }
            return -1;
        }

        #endregion
    }
}
