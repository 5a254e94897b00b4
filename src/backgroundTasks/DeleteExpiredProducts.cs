/*
 * On a thread-pool thread, compares each stored product's subscription expiry with the server date
 * from the task. For each product already expired, it deletes the extracted folder, the zip, any
 * thumbnail files named after its id, and its database row. Expiry values are decrypted first when
 * DatabaseManager has a content securer. When done, it calls back with the string
 * "DeleteExpiredProducts" through the context captured when the single instance was built.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using csecure.com.security;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.vo.backgroundTasks;
using evranex.com.utils;

namespace evranex.com.magic.backgroundTasks
{
    /// <summary>Removes the content, thumbnails and database rows of the products whose subscription ended at the server date.</summary>
    public class DeleteExpiredProducts
    {
        private static DeleteExpiredProducts _objInstance;
        private readonly SynchronizationContext _objContext = SynchronizationContext.Current;

        /// <summary>The single instance.</summary>
        public static DeleteExpiredProducts Instance
        {
            get { return _objInstance ?? (_objInstance = new DeleteExpiredProducts()); }
        }

        /// <summary>Deletes every product whose SubExpiryDate ("MM-dd-yyyy HH:mm:ss") is before SystemDate, then calls back with a string.</summary>
        public void StartTask(DeleteExpiredProductsTaskVO objTask, Action<object> objCallback)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    // A SystemDate not in exact MM-dd-yyyy HH:mm:ss form throws here, so nothing
                    // is deleted and only the log entry and callback follow.
                    DateTime dtServer = ParseDate(objTask.SystemDate);
                    SecurityManager objSecurer = DatabaseManager.Instance.ContentSecurer;
                    DataSet objProducts = DatabaseManager.Instance.FetchAllProducts();
                    // An exception on any row, such as an unparsable expiry, ends the loop, and
                    // the rows after it are left untouched.
                    foreach (DataRow objRow in objProducts.Tables["Products"].Rows)
                    {
                        string strID = objRow["PRODUCTID"].ToString();
                        string strExpiry = objRow["SubExpiryDate"].ToString();
                        if (objSecurer != null)
                            strExpiry = objSecurer.DecryptString(strExpiry);
                        // An empty expiry is kept, and so is an expiry equal to or after the
                        // server date. An expiry one second before the server time is deleted; one
                        // equal to it is kept.
                        if (String.IsNullOrEmpty(strExpiry) || ParseDate(strExpiry) >= dtServer)
                            continue;

                        if (Directory.Exists(objTask.ProductPath + strID))
                            Directory.Delete(objTask.ProductPath + strID, true);
                        File.Delete(objTask.ProductPath + strID + ".zip");
                        // The pattern matches the id followed by any extension, so every thumbnail
                        // variant of the product is removed.
                        if (Directory.Exists(objTask.ThumbnailPath))
                            foreach (string strThumbnail in Directory.GetFiles(objTask.ThumbnailPath, strID + ".*"))
                                File.Delete(strThumbnail);
                        // The row goes last, after the files, so a failure while deleting files
                        // leaves the row in place.
                        DatabaseManager.Instance.DeleteProduct(strID);
                    }
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "DeleteExpiredProducts :: StartTask() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
                if (objCallback == null)
                    return;
                CommonUtil.RunOn(_objContext, () => objCallback("DeleteExpiredProducts"));
            });
        }

        private static DateTime ParseDate(string strDate)
        {
            return DateTime.ParseExact(strDate, "MM-dd-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
