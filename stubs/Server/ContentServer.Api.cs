// The stand-in server's endpoints: api/<ServiceManager method>, api/<Config URL member>, the sign-in providers' pages and the LRS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace evranex.stubs
{
    public partial class ContentServer
    {
        #region -- DISPATCH --

        private static readonly string[] SSO_FIELDS = { "clever", "salesForce", "tcmClever", "garletix", "google", "classLink", "tally" };
        private static readonly string[] SIGN_IN = { "CleverURL", "DRAROVOCleverURL", "GoogleLoginURL", "SalesForceSSOURL", "ClassLinkURL", "TallyURL" };
        private static readonly string[] REDIRECTS = { "CleverRedirectURI", "GoogleLoginRedirectURL", "SalesForceSSORedirectURL", "ClassLinkRedirectURL", "SignInDone" };
        private static readonly string[] PAGES = { "ExternalURL", "LTIToolURL", "AdminURL", "StudentPortalURLBase", "TeacherProductActivationURL" };

        private Dictionary<string, Func<Request, Reply>> Routes()
        {
            var d = new Dictionary<string, Func<Request, Reply>>(StringComparer.OrdinalIgnoreCase)
            {
                ["GetTenantDomainConfigInfo"] = DeviceConfig,
                ["GetTenantModuleConfigInfo"] = ModuleConfig,
                ["GetToken"] = GetToken,
                ["ValidateToken"] = r => Auth(r["token"]) == null ? Expired() : Json(new { code = 200 }),
                ["FetchExternalLinkInfoFromServer"] = ExternalLinks,
                ["SendForgetPasswordRequest"] = ForgotPassword,
                ["garletixsso"] = GarletixCheck,
                ["GetWhiteListURL"] = WhiteList,
                ["GetMasterKey"] = r => string.IsNullOrEmpty((string)Tenant["masterKey"]) ? Json(new { code = 7004 }) : Json(new { code = 200, publicKey = (string)Tenant["masterKey"] }),
                ["GetLearnerProducts"] = UserProducts,
                ["ActivateTeacherProducts"] = UserProducts,
                ["GetProductData"] = ProductData,
                ["GetServerDate"] = r => Json(new { code = 200, serverDate = Now().ToString(DATE_FORMAT) }),
                ["GetFilterInfoFromServer"] = r => Auth(r["token"]) == null ? Expired("userAccSrvRes") : Json(new { userAccSrvRes = new { code = 200, contentFilter = Data("filters")["contentFilter"] } }),
                ["GetNotifications"] = Notifications,
                ["UpdateNotificationItemReadStatus"] = ReadFlag,
                ["UpdateNotificationMarkasAllReadStatus"] = ReadFlag,
                ["GetAssessmentAssignmentCount"] = Counts,
                ["GetProductResourcesInfo"] = r => Recordings(r, "1"),
                ["GetProductResourcesSubmitToTeacherInfo"] = r => Recordings(r, "2"),
                ["ProductResourceUploadURL"] = UploadRecording,
                ["ProductResourceTeacherSubmissionUploadURL"] = UploadRecording,
                ["ProductResourceDeleteURL"] = DeleteRecording,
                ["ProductResourceTeacherSubmissionURL"] = DeleteRecording,
                ["UpdateProductDataOnServer"] = UpdateAnnotations,
                ["SyncProductDataWithServer"] = r => Json(new { annotations = new { code = 200, @object = ReadWork(WorkPath("annotations", r["userName"], r["productId"] + ".json"), new JArray()) } }),
                ["FetchReaderConfigJSON"] = ReaderConfig,
                ["FetchNucleiConfigJSON"] = r => User(r["userName"]) == null ? Err(404, 404, "Unknown user", "object")
                    : Json(new { @object = new { code = 200, NucleiVisibility = new { visibilty = (bool)Tenant["nucleiVisibility"] } } }),
                ["FetchLRSDetailsJSON"] = Lrs,
                ["GetNucleiInfoFromServer"] = r => Json(new { code = 200, module = Tenant["nuclei"].Select(m => new { name = (string)m["name"], version = (string)m["version"], path = m["name"] + ".zip", structure = (string)m["structure"] }) }),
                ["DownloadLatestReader"] = LatestReader,
                ["ValidateLatestAppVersionFromServer"] = AppVersion,
                ["FetchProfileImage"] = ProfileImage,
                ["ProfileURL"] = ProfileImage,
                ["UploadProfileImageURL"] = UploadProfileImage,
                ["DownloadCompeteStatusURL"] = DownloadComplete,
                ["ReaderThemeDownloadURL"] = r => ThemeZip(r["readerThemeId"]),
                ["PssValidataURL"] = r => Pss(r, false),
                ["GetPssURL"] = r => Pss(r, true),
                ["SavePssUrl"] = SavePss,
                ["statements"] = Statements,
            };
            foreach (string s in SIGN_IN) d[s] = SignIn;
            foreach (string s in REDIRECTS) d[s] = r => Page("Signed in", "<p>code=<span id=\"code\">" + WebUtility.HtmlEncode(r["code"]) + "</span></p>");
            foreach (string s in PAGES) d[s] = ToolPage;
            d["AdminURL"] = AdminPage;
            return d;
        }

        private Reply Dispatch(Request r)
        {
            string[] parts = r.Path.Split('/');
            Func<Request, Reply> f;
            if (parts[0] == "api" && parts.Length > 1 && _dicRoutes.TryGetValue(parts[1], out f)) return f(r);
            if (parts[0] == "files") return Files(r);
            if (parts[0] == "signin" || r.Path == "oauth2/v2/auth") return SignIn(r);
            if (r.Path == "services/configuration/getDeviceConfigInfo.json") return DeviceConfig(r);
            if (r.Path == "register.htm") return ToolPage(r);
            if (r.Path == "security/user/userlogin.htm") return UserLogin(r);
            return Err(404, 404, "No such endpoint: " + r.Path);
        }

        #endregion

        #region -- TENANT AND LOGIN --

        private Reply DeviceConfig(Request r)
        {
            JObject t = Tenant;
            string strCompany = r["companyName"];
            if (!string.IsNullOrEmpty(strCompany) && !string.Equals(strCompany, (string)t["tenant"], StringComparison.OrdinalIgnoreCase)
                && !t["companies"].Any(c => string.Equals((string)c, strCompany, StringComparison.OrdinalIgnoreCase)))
                return Err(404, 3505, "Unknown company");
            var o = (JObject)t["deviceConfig"].DeepClone();
            o["code"] = 200;
            o["tenantPrimaryDomain"] = new Uri(r.Base).Authority;
            o["tenatName"] = t["tenant"];
            o["appId"] = t["appId"];
            return Json(o);
        }

        private Reply ModuleConfig(Request r)
        {
            if (string.IsNullOrEmpty(r["appId"])) return Err(400, 3501, "App Id required");
            if (r["appId"] != (string)Tenant["appId"]) return Err(404, 3503, "Invalid App Id");
            return Json(new { code = 200, configDeviceJson = Tenant["moduleConfig"].ToString(Formatting.None) });
        }

        private Reply GetToken(Request r)
        {
            JObject u;
            List<string> lstSso = SSO_FIELDS.Select(s => r[s]).Where(s => !string.IsNullOrEmpty(s)).ToList();
            if (lstSso.Count > 0)
            {
                string strCode = _dicCodes.Keys.FirstOrDefault(c => c == r["userName"] || lstSso.Any(s => s.Contains(c)));
                if (strCode == null) return Err(401, 3001, "Unknown sign-in code");
                u = User(_dicCodes[strCode]);
                _dicCodes.Remove(strCode);
            }
            else
            {
                u = User(r["userName"]);
                if (u == null) return Err(401, 3001, "Invalid user name");
                if ((string)u["password"] != r["password"]) return Err(401, 3004, "Wrong password");
            }
            return Json(new
            {
                code = 200,
                token = IssueToken((string)u["userName"]),
                userdetail = new
                {
                    id = (string)u["id"], guid = (string)u["guid"], userName = (string)u["userName"], firstName = (string)u["firstName"], lastName = (string)u["lastName"],
                    title = (string)u["title"], email = (string)u["email"], type = (string)u["type"], userAttribute = new { deviceViewName = (string)u["deviceViewName"] }
                }
            });
        }

        private Reply ExternalLinks(Request r)
        {
            JObject u = Auth(r["token"]);
            if (u == null) return Expired("userTypeUrlLinkSrvRes");
            var links = (Tenant["externalLinks"][(string)u["type"]] ?? new JArray()).Select(l => new { menuName = (string)l["menuName"], url = r.Base + l["url"] });
            return Json(new { userTypeUrlLinkSrvRes = new { code = 200, menuNameAndUrl = links } });
        }

        private Reply ForgotPassword(Request r)
        {
            string s = r["userNameEmailId"] ?? "";
            JObject u = User(s);
            if (u != null) return Json(new { userAccSrvRes = new { code = 200, userSessionData = new { userName = (string)u["userName"] } } });
            if (Data("users").Any(x => string.Equals((string)x["email"], s, StringComparison.OrdinalIgnoreCase)))
                return Json(new { userAccSrvRes = new { code = 200, userSessionData = (object)null } });
            return Err(404, 705, "Unknown user name or e-mail", "userAccSrvRes");
        }

        /// <summary>Garletix/Campion step 1: Code 0 SUCCESS with the sign-in page, 1 INCORRECT (no name), 3 USERNOTFOUND.</summary>
        private Reply GarletixCheck(Request r)
        {
            string s = r["username"];
            if (string.IsNullOrEmpty(s)) return Json(new { Code = 1 });
            if (User(s) == null) return Json(new { Code = 3 });
            return Json(new
            {
                Code = 0,
                redirectUrl = r.Base + "signin/garletix?redirect_uri=" + Uri.EscapeDataString(r.Base + "api/SignInDone") + "&username=" + Uri.EscapeDataString(s)
                    + "&isDevice=true&version=2.0&token=" + Guid.NewGuid().ToString("N")
            });
        }

        /// <summary>A provider's sign-in page: a form; known user and password → 302 to redirect_uri with ?code=.</summary>
        private Reply SignIn(Request r)
        {
            string strUser = r["userName"] ?? r["username"], strPassword = r["password"];
            string strRedirect = string.IsNullOrEmpty(r["redirect_uri"]) ? r.Base + "api/SignInDone" : r["redirect_uri"];
            string strError = "";
            if (!string.IsNullOrEmpty(strPassword))
            {
                JObject u = User(strUser);
                if (u != null && (string)u["password"] == strPassword)
                {
                    string strCode = Guid.NewGuid().ToString("N");
                    _dicCodes[strCode] = (string)u["userName"];
                    // A state parameter sent with the request is not passed on: the redirect
                    // carries only code, unlike an OAuth 2.0 authorization server, which must
                    // return the client's state unchanged with the code.
                    return new Reply { Status = 302, ContentType = "text/plain", Location = strRedirect + (strRedirect.Contains("?") ? "&" : "?") + "code=" + strCode };
                }
                strError = "<p id=\"error\">Wrong user name or password</p>";
            }
            string strForm = strError + "<form method=\"post\" action=\"" + WebUtility.HtmlEncode(r.RawUrl) + "\"><input name=\"userName\" value=\"" + WebUtility.HtmlEncode(strUser ?? "")
                + "\"><input name=\"password\" type=\"password\"><input type=\"hidden\" name=\"redirect_uri\" value=\"" + WebUtility.HtmlEncode(strRedirect) + "\"><button type=\"submit\">Sign in</button></form>";
            return Page("Sign in (" + r.Path + ")", strForm, strError.Length > 0 ? 401 : 200);
        }

        private Reply WhiteList(Request r)
        {
            if (Auth(r["token"]) == null) return Expired();
            JToken w = Tenant["whiteList"];
            return Json(new { code = 200, tenantVersion = (string)w["tenantVersion"], schoolVersion = (string)w["schoolVersion"], urls = string.Join("^", w["urls"].Select(x => (string)x)) });
        }

        private Reply ToolPage(Request r)
        {
            if (r.Fields.ContainsKey("token") && Auth(r["token"]) == null) return Page("Session expired", "", 401);
            return Page(r.Path, "<ul>" + string.Concat(r.Fields.Where(kv => kv.Key != "token" && kv.Key != "j_password").Select(kv => "<li>" + WebUtility.HtmlEncode(kv.Key + " = " + kv.Value) + "</li>")) + "</ul>");
        }

        /// <summary>The admin site: with j_username/j_password it signs the user in (a wrong password is refused) and shows the user's details,
        /// with the account page (the user's subscriptions) for landingPage accountdetail.htm, else the other fields it was sent.</summary>
        private Reply AdminPage(Request r)
        {
            if (r["j_username"] == null && r["j_password"] == null) return ToolPage(r);
            JObject u = User(r["j_username"]);
            if (u == null || (string)u["password"] != r["j_password"]) return Page("Sign in", "<p id=\"error\">Wrong user name or password</p>", 401);
            string strUser = "<dl id=\"user\">" + string.Concat(new[] { "userName", "firstName", "lastName", "email", "type" }.Select(s => "<dt>" + s + "</dt><dd>" + WebUtility.HtmlEncode((string)u[s]) + "</dd>")) + "</dl>";
            if (r["landingPage"] != "accountdetail.htm")
                return Page("Admin", strUser + "<ul>" + string.Concat(r.Fields.Where(kv => kv.Key != "j_username" && kv.Key != "j_password").Select(kv => "<li>" + WebUtility.HtmlEncode(kv.Key + " = " + kv.Value) + "</li>")) + "</ul>");
            return Page("Account", strUser + "<ul id=\"subscriptions\">" + string.Concat(u["products"].Select(p => new { p, c = Product((string)p["id"]) }).Where(x => x.c != null)
                .Select(x => "<li>" + WebUtility.HtmlEncode((string)x.c["title"] + ": " + x.p["subStartDate"] + " to " + x.p["subExpiryDate"]) + "</li>")) + "</ul>");
        }

        /// <summary>The tenant's user login page (security/user/userlogin.htm?username=): asks for the user's password and goes on to the
        /// admin site's landingPage, where AdminPage checks it.</summary>
        private Reply UserLogin(Request r)
        {
            return Page("Sign in", "<form method=\"post\" action=\"" + WebUtility.HtmlEncode(r.Base + "api/AdminURL?tenant=" + Tenant["tenant"]) + "\"><input name=\"j_username\" value=\""
                + WebUtility.HtmlEncode(r["username"] ?? "") + "\"><input name=\"j_password\" type=\"password\"><input type=\"hidden\" name=\"landingPage\" value=\""
                + WebUtility.HtmlEncode(r["landingPage"] ?? "") + "\"><button type=\"submit\">Sign in</button></form>");
        }

        #endregion

        #region -- PRODUCTS --

        private Reply UserProducts(Request r)
        {
            JObject u = Auth(r["token"]);
            if (u == null) return Expired();
            if (!string.IsNullOrEmpty(r["userName"]) && !string.Equals(r["userName"], (string)u["userName"], StringComparison.OrdinalIgnoreCase)) return Err(403, 403, "Token of another user");
            return Json(new { code = 200, userName = (string)u["userName"], products = Products(u, r.Base) });
        }

        private Reply ProductData(Request r)
        {
            JObject u = Auth(r["token"]) ?? User(r["userName"]);
            JObject p = u == null ? null : Products(u, r.Base).FirstOrDefault(x => (string)x["id"] == r["productId"]);
            return p == null ? Err(404, 404, "Unknown product") : Json(new { code = 200, product = p });
        }

        /// <summary>Records a finished download under its user, with the catalogue version it got.</summary>
        private Reply DownloadComplete(Request r)
        {
            JToken o;
            try { o = JToken.Parse(r["data"] ?? Encoding.UTF8.GetString(r.Body)); } catch (JsonException) { return Err(400, 400, "Bad JSON"); }
            JToken d = o["object"] ?? o;
            JObject u = Auth((string)d["token"] ?? r["token"]);
            if (u == null) return Expired();
            string strPath = WorkPath("downloads", u["userName"] + ".json");
            var a = (JArray)ReadWork(strPath, new JArray());
            d["version"] = (string)Product((string)d["productId"])?["version"];
            a.Add(d);
            WriteWork(strPath, a);
            return Json(new { code = 200 });
        }

        #endregion

        #region -- NOTIFICATIONS, COUNTS, FILTERS --

        private Reply Notifications(Request r)
        {
            JObject u = Auth(r["token"]);
            if (u == null) return Expired();
            string strUser = (string)u["userName"];
            var flags = (JObject)ReadWork(WorkPath("readflags", strUser + ".json"), new JObject());
            var lst = Data("notifications").Children<JObject>().Where(n => n["users"].Any(x => (string)x == strUser)).Select(n =>
            {
                var o = (JObject)n.DeepClone();
                o.Remove("users");
                o["isread"] = (bool?)flags[(string)n["notificationId"]] ?? false;
                return o;
            }).ToList();
            return Json(new { code = lst.Count == 0 ? 2019 : 200, readUnreadCount = lst.Count(o => !(bool)o["isread"]), notifications = lst });
        }

        /// <summary>One notification's read flag (notificationId, read) or all of the user's (no notificationId).</summary>
        private Reply ReadFlag(Request r)
        {
            JObject u = Auth(r["token"]);
            if (u == null) return Expired();
            string strUser = (string)u["userName"], strPath = WorkPath("readflags", strUser + ".json");
            var ids = Data("notifications").Where(n => n["users"].Any(x => (string)x == strUser)).Select(n => (string)n["notificationId"]).ToList();
            var flags = (JObject)ReadWork(strPath, new JObject());
            if (r["notificationId"] == null) foreach (string s in ids) flags[s] = true;
            else if (!ids.Contains(r["notificationId"])) return Err(404, 404, "Unknown notification");
            else flags[r["notificationId"]] = r["read"] != null && (r["read"].Equals("true", StringComparison.OrdinalIgnoreCase) || r["read"] == "1");
            WriteWork(strPath, flags);
            return Json(new { code = 200 });
        }

        private Reply Counts(Request r)
        {
            JObject u = Auth(r["token"]);
            if (u == null) return Expired();
            return Json(new { code = 200, pendingAssessmentCount = (int)u["pendingAssessmentCount"], pendingAssignmentCount = (int)u["pendingAssignmentCount"] });
        }

        #endregion

        #region -- RECORDINGS AND PROFILE IMAGE --

        private static string RecordingName(Request r)
        {
            return r["resourceType"] == "2" ? r["objectId"] + "-" + r["hotSpotId"] : r["objectId"];
        }

        /// <summary>The uploaded file's own name (the multipart part's file name without its folders); null when the upload names none.</summary>
        private static string UploadName(Request r)
        {
            string s = r.ContentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8.GetString(r.Body, 0, Math.Min(r.Body.Length, 4096)) : "";
            int i = s.IndexOf("filename=\"", StringComparison.OrdinalIgnoreCase), j = i < 0 ? -1 : s.IndexOf('"', i + 10);
            string strName = j < 0 ? "" : Path.GetFileName(s.Substring(i + 10, j - i - 10).Replace('\\', '/'));
            return strName == "" ? null : strName;
        }

        private Reply UploadRecording(Request r)
        {
            JObject u = Auth(r["token"]);
            if (u == null) return Expired();
            if (string.IsNullOrEmpty(r["productId"]) || string.IsNullOrEmpty(r["objectId"])) return Err(400, 400, "productId and objectId required");
            // The recording's entry is keyed by its object (and hot spot); its file keeps the name it was uploaded with.
            string strUser = (string)u["userName"], strMeta = WorkPath("recordings", strUser, r["productId"], Safe(RecordingName(r)) + ".json");
            string strFile = Safe(UploadName(r) ?? Path.GetFileNameWithoutExtension(strMeta) + ".wav"), strWav = Path.Combine(Path.GetDirectoryName(strMeta), strFile);
            byte[] b = Upload(r);
            if (System.IO.File.Exists(strMeta)) System.IO.File.Delete(Path.Combine(Path.GetDirectoryName(strMeta), (string)ReadWork(strMeta, null)["file"]));
            System.IO.File.WriteAllBytes(strWav, b);
            WriteWork(strMeta, JObject.FromObject(new
            {
                object_id = r["objectId"], page_title = r["pageTitle"], product_id = r["productId"], userName = strUser, resourceType = r["resourceType"] ?? "1",
                hotspotId = r["hotSpotId"], status = r["status"], action = r["action"], file = strFile
            }));
            return Json(new { code = 200, audioPath = r.Base + "files/recordings/" + Safe(strUser) + "/" + Safe(r["productId"]) + "/" + strFile, checksum = Md5(b) });
        }

        private Reply DeleteRecording(Request r)
        {
            JObject u = Auth(r["token"]);
            if (u == null) return Expired();
            string strMeta = WorkPath("recordings", (string)u["userName"], r["productId"], Safe(RecordingName(r)) + ".json");
            if (!System.IO.File.Exists(strMeta)) return Err(404, 404, "No such recording");
            System.IO.File.Delete(Path.Combine(Path.GetDirectoryName(strMeta), (string)ReadWork(strMeta, null)["file"]));
            System.IO.File.Delete(strMeta);
            return Json(new { code = 200 });
        }

        /// <summary>The token user's recordings of a product: resource type 1 (page level) or 2 (teacher submissions).</summary>
        private Reply Recordings(Request r, string strType)
        {
            JObject u = Auth(r["token"]);
            if (u == null) return Expired("audio");
            string strUser = (string)u["userName"], strDir = Path.GetDirectoryName(WorkPath("recordings", strUser, r["productId"], "x"));
            var lst = new JArray();
            foreach (string f in Directory.GetFiles(strDir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
            {
                var m = JObject.Parse(System.IO.File.ReadAllText(f));
                if ((string)m["resourceType"] != strType) continue;
                string strWav = Path.Combine(strDir, (string)m["file"]);
                m["audioPath"] = r.Base + "files/recordings/" + Safe(strUser) + "/" + Safe(r["productId"]) + "/" + (string)m["file"];
                m["checksum"] = Md5(System.IO.File.ReadAllBytes(strWav));
                if (strType == "1") { m.Remove("hotspotId"); m.Remove("status"); }
                m.Remove("resourceType");
                m.Remove("action");
                m.Remove("file");
                lst.Add(m);
            }
            return Json(new { audio = new { code = 200 }, pageLevelResponseSOList = new { audio = lst } });
        }

        private Reply ProfileImage(Request r)
        {
            string strPath = WorkPath("profiles", r["tenant"] ?? (string)Tenant["tenant"], r["userName"] + ".png");
            return System.IO.File.Exists(strPath) ? File(System.IO.File.ReadAllBytes(strPath), "image/png") : Err(404, 404, "No profile image");
        }

        private Reply UploadProfileImage(Request r)
        {
            if (User(r["userName"]) == null) return Err(404, 404, "Unknown user");
            System.IO.File.WriteAllBytes(WorkPath("profiles", r["tenant"] ?? (string)Tenant["tenant"], r["userName"] + ".png"), Upload(r));
            return Json(new { code = 200 });
        }

        #endregion

        #region -- ANNOTATIONS AND STATEMENTS --

        /// <summary>Stores each annotation under its user and product (by transactionId; action "delete" removes it).</summary>
        private Reply UpdateAnnotations(Request r)
        {
            JToken t;
            try { t = JToken.Parse(r["data"] ?? Encoding.UTF8.GetString(r.Body)); } catch (JsonException) { return Err(400, 400, "Bad JSON"); }
            var reply = new JArray();
            foreach (JToken item in t is JArray ? (JArray)t : new JArray(t))
            {
                string strId = (string)item["transactionId"];
                if (string.IsNullOrEmpty(strId) || item["userName"] == null || item["content_id"] == null)
                {
                    reply.Add(new JObject { ["code"] = 400, ["dirty"] = false, ["transactionId"] = strId });
                    continue;
                }
                string strPath = WorkPath("annotations", (string)item["userName"], item["content_id"] + ".json");
                var a = new JArray(((JArray)ReadWork(strPath, new JArray())).Where(x => (string)x["transactionId"] != strId));
                if ((string)item["action"] != "delete") a.Add(item);
                WriteWork(strPath, a);
                reply.Add(new JObject { ["code"] = 200, ["dirty"] = true, ["transactionId"] = strId });
            }
            return Json(reply);
        }

        /// <summary>xAPI LRS: POST one statement or an array (stored, ids returned); GET lists them.</summary>
        private Reply Statements(Request r)
        {
            string strDir = Path.GetDirectoryName(WorkPath("statements", "x"));
            // Lists every stored statement, oldest file first, ignoring any query parameters; an
            // xAPI LRS filters GET statements by parameters such as statementId, verb, since and
            // limit.
            if (r.Method == "GET")
                return Json(new { statements = Directory.GetFiles(strDir, "*.json").OrderBy(f => System.IO.File.GetCreationTimeUtc(f)).Select(f => JToken.Parse(System.IO.File.ReadAllText(f))) });
            JToken t;
            try { t = JToken.Parse(Encoding.UTF8.GetString(r.Body)); } catch (JsonException) { return Err(400, 400, "Bad JSON"); }
            var ids = new JArray();
            foreach (JToken s in t is JArray ? (JArray)t : new JArray(t))
            {
                // Only verb is required here; an xAPI LRS also refuses with 400 a statement that
                // lacks actor or object.
                if (!(s is JObject) || s["verb"] == null) return Err(400, 400, "Not a statement");
                string strId = (string)s["id"] ?? Guid.NewGuid().ToString();
                s["id"] = strId;
                s["stored"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                // A file for an id that is already stored is overwritten; an xAPI LRS keeps the
                // first statement with an id and answers a repeat with 204 or 409 instead of
                // replacing it.
                WriteWork(Path.Combine(strDir, Safe(strId) + ".json"), s);
                ids.Add(strId);
            }
            return Json(ids);
        }

        #endregion

        #region -- READER, NUCLEI, LRS, APP, PSS --

        private Reply ReaderConfig(Request r)
        {
            if (Auth(r["token"]) == null) return Expired("object");
            JToken c = Tenant["readerConfig"];
            var a = new JArray(new JObject { [(string)Tenant["tenant"]] = c.DeepClone() }, new JObject { ["default"] = c.DeepClone() });
            return Json(new { @object = new { code = 200, configReaderJson = a.ToString(Formatting.None) } });
        }

        private Reply Lrs(Request r)
        {
            if (Auth(r["token"]) == null) return Expired();
            return Json(new
            {
                code = 200, endpoint = r.Base + "api/", auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Tenant["tenant"] + ":lrs")), version = "1.0.0",
                actorHomePage = r.Base + "api/TeacherProductActivationURL/tenant=" + Tenant["tenant"]
            });
        }

        private static bool Older(string a, string b)
        {
            Version va, vb;
            if (Version.TryParse(a ?? "", out va) && Version.TryParse(b ?? "", out vb)) return va < vb;
            return string.CompareOrdinal(a ?? "", b ?? "") < 0;
        }

        private Reply LatestReader(Request r)
        {
            string strLatest = (string)Tenant["readers"][(r["name"] ?? "").ToLowerInvariant()];
            if (strLatest == null) return Json(new { downloadServiceResponse = new { code = 6001 } });
            return Json(new { downloadServiceResponse = new { code = 200, isDownloadable = Older(r["version"], strLatest) ? "true" : "false", readerPath = r.Base + "files/reader/reader.zip", readerVersion = strLatest } });
        }

        private Reply AppVersion(Request r)
        {
            string strLatest = (string)Tenant["appVersion"];
            return Json(new { status = new { code = 200 }, data = new { updaterequire = Older(r["version"], strLatest) ? "true" : "false", packageUrl = r.Base + "files/app/Installer.zip", latestVersion = strLatest } });
        }

        /// <summary>PSS: whether the user saved credentials for a tool (infoAvailable), or the saved credentials (empty when none yet).</summary>
        private Reply Pss(Request r, bool bDetails)
        {
            const string W = "externalToolValueServiceRes";
            JObject u = Auth(r["token"]);
            if (u == null) return Expired(W);
            JToken saved = ReadWork(WorkPath("pss", u["userName"] + ".json"), new JObject())[r["toolId"] ?? ""];
            if (!bDetails) return Json(new JObject { [W] = new JObject { ["code"] = 200, ["infoAvailable"] = saved != null } });
            JObject p = Data("products").Children<JObject>().FirstOrDefault(x => (string)x["launchToolId"] == r["toolId"]);
            return Json(new JObject
            {
                [W] = new JObject
                {
                    ["code"] = 200,
                    ["thirdPartyUserInfoVO"] = new JObject
                    {
                        ["providerUserName"] = (string)saved?["providerUserName"] ?? "", ["providerUserPassword"] = (string)saved?["providerUserPassword"] ?? "", ["tenantId"] = Tenant["tenant"],
                        ["toolName"] = p == null ? "" : (string)p["title"], ["toolType"] = p == null ? "" : (string)p["launchToolType"]
                    }
                }
            });
        }

        private Reply SavePss(Request r)
        {
            const string W = "externalToolValueServiceRes";
            JToken t;
            try { t = JToken.Parse(r["data"] ?? Encoding.UTF8.GetString(r.Body)); } catch (JsonException) { return Err(400, 400, "Bad JSON", W); }
            JToken d = t["data"] ?? t;
            JObject u = Auth((string)d["token"]);
            if (u == null) return Expired(W);
            string strPath = WorkPath("pss", u["userName"] + ".json");
            var o = (JObject)ReadWork(strPath, new JObject());
            o[(string)d["toolId"] ?? ""] = new JObject { ["providerUserName"] = d["providerUserName"], ["providerUserPassword"] = d["providerUserPassword"] };
            WriteWork(strPath, o);
            return Json(new JObject { [W] = new JObject { ["code"] = 200 } });
        }

        #endregion
    }
}
