/*
 * Fetches the signed-in user's product list from the content server, turns each JSON entry into a
 * Product, downloads its thumbnail, stores the products and announces the result through events.
 * Learners take two steps: GetLearnerProducts raises LearnerProductsResponseReceived with the raw
 * reply, and the handler passes that reply back to ActivateLearnerProducts. Teachers take one
 * step, fetching and activating on a single worker. Network and file work runs on a worker thread,
 * while saving, CommonUtil._strProducts and the events run on the captured context through
 * Dispatch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.vo;
using evranex.com.utils;

namespace evranex.com.magic.model
{
    /// <summary>The user's product list: fetch, store, and report it.</summary>
    public partial class ServiceManager
    {
        #region -- EVENTS --
        /// <summary>Reply of GetLearnerProducts.</summary>
        public event EventHandler<RestServiceResponseEventArgs> LearnerProductsResponseReceived;
        /// <summary>The user's products are stored: the user view model loads them.</summary>
        public event EventHandler SynchronizeComplete;
        /// <summary>The product list arrived: the login screen can go.</summary>
        public event EventHandler HideLogInScreenEvent;
        /// <summary>Downloaded books may lack their reader theme.</summary>
        public event EventHandler CheckForContentThemeDownload;
        /// <summary>The session data changed: save the stay-signed-in file.</summary>
        public event EventHandler SavePersistentLogInData;
        /// <summary>Stored products have expired against the server date.</summary>
        public event EventHandler DeleteExpiredProducts;
        /// <summary>The server ended the session (not during a sync: that renews the token).</summary>
        public event EventHandler<LogOutEventArgs> LogOut;
        #endregion

        #region -- PUBLIC METHODS --
        /// <summary>Asks for a learner's products; the reply goes to LearnerProductsResponseReceived.</summary>
        public void GetLearnerProducts(string userName, string token, string sapphireVersion)
        {
            // Request does not call back on a null reply, so a failed call raises
            // OnSynchronizeError (from Parse) and no LearnerProductsResponseReceived.
            Request("GetLearnerProducts", objReply => Raise(LearnerProductsResponseReceived, objReply, null), "userName", userName, "token", token, "sapphireVersion", sapphireVersion);
        }

        /// <summary>Stores the learner's products of a GetLearnerProducts reply and reports them.</summary>
        public void ActivateLearnerProducts(dynamic objResponse, string userName)
        {
            // The dynamic reply is converted here on the caller's thread, before any work is
            // queued. A null reply becomes a null JToken, and ActivateProducts reports it as
            // unreadable.
            JToken objReply = objResponse;
            // Queued because thumbnail downloads and GetServerDate block on the network.
            ThreadPool.QueueUserWorkItem(objState => ActivateProducts(objReply));
        }

        /// <summary>Fetches a teacher's products, stores and reports them.</summary>
        public void ActivateTeacherProducts(string userName, string token, string sapphireVersion)
        {
            string strBody = Form("userName", userName, "token", token, "sapphireVersion", sapphireVersion);
            ThreadPool.QueueUserWorkItem(objState =>
            {
                // Call reports a missing or non-JSON reply itself, so a null result only ends the
                // work here.
                JToken objReply = Call(Config.ServerURL + "api/ActivateTeacherProducts", strBody, FORM, true);
                if (objReply != null)
                    ActivateProducts(objReply);
            });
        }

        /// <summary>Fetches one product's metadata; objOnReply gets it, or null.</summary>
        public void GetProductData(string productId, string userName, Action<Product> objOnReply)
        {
            // Passing bAlways true makes objOnReply run even when no reply came, with null.
            RequestURL(Config.ServerURL + "api/GetProductData", Form("productId", productId, "userName", userName), FORM, objReply =>
            {
                JObject objData = objReply as JObject;
                // Only a "code" of exactly 200 yields a Product; for example {"code":404}, a
                // missing code or a non-object reply all give null.
                objOnReply(objData != null && (int?)objData["code"] == 200 ? ToProduct(objData["product"]) : null);
            }, true);
        }
        #endregion

        #region -- PRIVATE METHODS --
        /// <summary>Worker part: checks the reply, fetches thumbnails; then stores and raises the events on the context.</summary>
        private void ActivateProducts(JToken objReply)
        {
            try
            {
                // A missing "code" counts as 0 and is handled as a failure.
                int iCode = (int?)objReply["code"] ?? 0;
                if (iCode != 200)
                {
                    string strMessage = (string)objReply["message"];
                    // RefreshSession raises LogOut only when Syncing is false at the time the
                    // context runs it. During a sync this code raises no event at all, not even
                    // OnSynchronizeError.
                    if (iCode == (int)WebServiceResponseCodes.RefreshSession)
                        Dispatch(() => { if (LogOut != null && !Syncing) LogOut(this, new LogOutEventArgs { Message = strMessage }); });
                    else
                        RaiseSynchronizeError(strMessage ?? "The product list could not be fetched (code " + iCode + ").");
                    return;
                }

                List<Product> lstProducts = new List<Product>();
                // A missing or non-array "products" gives an empty list, which still succeeds and
                // stores an empty id list.
                foreach (JToken objItem in (objReply["products"] as JArray) ?? new JArray())
                {
                    Product objProduct = ToProduct(objItem);
                    // Thumbnails are fetched one after another on this worker, and a failed
                    // download leaves the server URL in place.
                    FetchThumbnail(objProduct);
                    lstProducts.Add(objProduct);
                }
                // Read on the worker because GetServerDate blocks; it falls back to the PC's UTC
                // time and reports no error.
                string strServerDate = GetServerDate();
                // Product ids "A" and "B" give "A,B"; a null id leaves an empty entry.
                string strProducts = string.Join(",", lstProducts.Select(objProduct => objProduct.ID));

                Dispatch(() =>
                {
                    try
                    {
                        // A failure partway through leaves the earlier products saved and skips
                        // every success event below.
                        foreach (Product objProduct in lstProducts)
                            DatabaseManager.Instance.SaveProduct(objProduct);
                    }
                    catch (Exception ex)
                    {
                        HandleException.ExceptionLogging(Config.LogFile, "ServiceManager :: ActivateProducts() " + ex.Message, ex.StackTrace, Config.WriteLog);
                        RaiseSynchronizeError("The products could not be stored: " + ex.Message);
                        return;
                    }
                    // Set only after every save succeeded and before the events, so their handlers
                    // see the new list.
                    CommonUtil._strProducts = strProducts;
                    // The check reads the database after the saves, so the products just stored
                    // are tested too.
                    if (HasExpiredProducts(strServerDate))
                        Raise(DeleteExpiredProducts);
                    // These four handlers run one after another on the context, after the deletion
                    // event.
                    Raise(HideLogInScreenEvent);
                    Raise(SynchronizeComplete);
                    Raise(CheckForContentThemeDownload);
                    Raise(SavePersistentLogInData);
                });
            }
            catch (Exception ex)
            {
                // Catches failures on the worker side, such as a null reply or a filter whose
                // value is null, which makes Split throw.
                HandleException.ExceptionLogging(Config.LogFile, "ServiceManager :: ActivateProducts() " + ex.Message, ex.StackTrace, Config.WriteLog);
                RaiseSynchronizeError("The product list could not be read.");
            }
        }

        /// <summary>Downloads the product's thumbnail into Config.GridThumbnailPath as &lt;ID&gt;&lt;ext&gt; and points the product at it.</summary>
        private void FetchThumbnail(Product objProduct)
        {
            string strURL = objProduct.GridImagePath;
            // The "http" prefix also matches https. Empty, relative or local paths are kept as
            // they are.
            if (string.IsNullOrEmpty(strURL) || !strURL.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                // The extension comes from the URL path without its query, so ".../cover.jpg?v=2"
                // is saved as "<ID>.jpg", and a path without an extension gets ".png".
                string strExtension = Path.GetExtension(new Uri(strURL).AbsolutePath);
                string strFile = Path.Combine(Config.GridThumbnailPath, objProduct.ID + (string.IsNullOrEmpty(strExtension) ? ".png" : strExtension));
                Directory.CreateDirectory(Config.GridThumbnailPath);
                // DownloadFile replaces an existing file of the same name, so a product's new
                // thumbnail overwrites its old one.
                using (WebClient objClient = new WebClient())
                    objClient.DownloadFile(strURL, strFile);
                // Both paths point to the local file only after the download succeeded.
                objProduct.GridImagePath = strFile;
                objProduct.ListImagePath = strFile;
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ServiceManager :: FetchThumbnail() " + strURL + " " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>True when a stored product's SubExpiryDate lies before the server date.</summary>
        private bool HasExpiredProducts(string strServerDate)
        {
            DateTime dtServer, dtExpiry;
            // An unparsable server date means no product is treated as expired.
            if (!ParseDate(strServerDate, out dtServer))
                return false;
            DataSet objProducts = DatabaseManager.Instance.FetchAllProducts();
            if (objProducts == null || !objProducts.Tables.Contains("Products"))
                return false;
            foreach (DataRow objRow in objProducts.Tables["Products"].Rows)
            {
                // The expiry is stored encrypted when a securer is set. A DBNull value gives "",
                // which fails to parse and is skipped.
                string strExpiry = objRow["SubExpiryDate"].ToString();
                if (_objContentSecurer != null)
                    strExpiry = _objContentSecurer.DecryptString(strExpiry);
                // Returns at the first row whose expiry lies before the server time; rows with
                // unparsable expiry dates are ignored.
                if (ParseDate(strExpiry, out dtExpiry) && dtExpiry < dtServer)
                    return true;
            }
            return false;
        }

        /// <summary>Parses a server date "MM-dd-yyyy HH:mm:ss".</summary>
        private static bool ParseDate(string strDate, out DateTime dtDate)
        {
            // The exact format is read with the invariant culture: month, day, hour, minute and
            // second need two digits, and the hour uses the 24-hour clock.
            return DateTime.TryParseExact(strDate, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtDate);
        }

        /// <summary>Builds a Product from the server's product JSON; "filters" maps a filter group's id to the product's values in it ("v1,v2").</summary>
        private static Product ToProduct(JToken objItem)
        {
            // Missing string keys leave null on the product; only Parent is turned into an empty
            // string.
            Product objProduct = new Product();
            objProduct.ID = (string)objItem["id"];
            objProduct.Name = (string)objItem["title"];
            objProduct.Author = (string)objItem["author"];
            objProduct.Description = (string)objItem["description"];
            objProduct.ISBN10 = (string)objItem["isbn10"];
            objProduct.ISBN13 = (string)objItem["isbn13"];
            objProduct.ReadingLevel = (string)objItem["readingLevel"];
            objProduct.UDID = (string)objItem["udid"];
            objProduct.Key = (string)objItem["key"];
            objProduct.Version = (string)objItem["version"];
            objProduct.KeyWords = (string)objItem["keyWords"];
            objProduct.ReaderThemeID = (string)objItem["readerThemeId"];
            objProduct.ReaderThemeVersion = (string)objItem["readerThemeVersion"];
            objProduct.ThumbnailVersion = (string)objItem["thumbnailVersion"];
            objProduct.Parent = (string)objItem["parent"] ?? string.Empty;
            // For example {"grade":"2,3"} adds a filter named "grade" with ListRange ["2","3"]. A
            // missing "filters" object adds none.
            foreach (JProperty objFilter in (objItem["filters"] as JObject ?? new JObject()).Properties())
                objProduct.ListProductFilters.Add(new ProductFilters { Name = objFilter.Name, ListRange = ((string)objFilter.Value).Split(',').ToList() });
            // Missing or null numbers and flags fall back to 0 or false.
            objProduct.ThumbnailHeight = (int?)objItem["thumbnailHeight"] ?? 0;
            objProduct.ThumbnailWidth = (int?)objItem["thumbnailWidth"] ?? 0;
            objProduct.GridImagePath = (string)objItem["gridThumbnailPath"];
            objProduct.ListImagePath = (string)objItem["listThumbnailPath"];
            objProduct.ProductServerPath = (string)objItem["productServerPath"];
            objProduct.RenderMetadata = (string)objItem["renderMetadata"];
            objProduct.LaunchToolId = (string)objItem["launchToolId"];
            objProduct.LaunchToolType = (string)objItem["launchToolType"];
            objProduct.SysDate = (string)objItem["sysDate"];
            objProduct.SubStartDate = (string)objItem["subStartDate"];
            objProduct.SubExpiryDate = (string)objItem["subExpiryDate"];
            objProduct.ModifiedDate = (string)objItem["modifiedDate"];
            objProduct.OptionalUpdate = (bool?)objItem["optionalUpdate"] ?? false;
            objProduct.ForceUpdate = (bool?)objItem["forceUpdate"] ?? false;
            objProduct.TotalSize = (double?)objItem["totalSize"] ?? 0;

            ProductType eType;
            // Type is set only for a name that Enum.TryParse accepts (case-sensitive, numeric
            // strings included). A missing or unknown value leaves the Product's own default.
            if (Enum.TryParse((string)objItem["type"], out eType))
                objProduct.Type = eType;
            ResourceType eResourceType;
            if (Enum.TryParse((string)objItem["resourceType"], out eResourceType))
                objProduct.ResourceType = eResourceType;
            return objProduct;
        }
        #endregion
    }
}
