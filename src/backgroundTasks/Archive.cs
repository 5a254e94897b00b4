/*
 * Archives products on a thread-pool thread. For each product it deletes the extracted folder and
 * zip under Config.ProductLocalFilePath, marks the product not downloaded in the database, and
 * updates its view model through SetToArchivedState on the caller's context. A failure on one
 * product is logged and sets the error flag, but the remaining products are still processed. One
 * callback at the end reports whether any product failed and gives all ids as a comma-separated
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.vm;
using evranex.com.utils;

namespace evranex.com.magic.backgroundTasks
{
    /// <summary>Archives products: deletes their local content on a worker thread and keeps their tiles.</summary>
    public class Archive
    {
        #region Fields

        private static Archive _objInstance;

        #endregion

        #region Properties

        /// <summary>The single instance.</summary>
        public static Archive Instance
        {
            get
            {
                if (_objInstance == null)
                    _objInstance = new Archive();

                return _objInstance;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>Deletes each product's folder and zip, marks it not downloaded, calls SetToArchivedState, then calls back (error, ids csv) on the caller's context.</summary>
        public void StartTask(List<ProductViewModel> lstProducts, Action<bool, string> objCallback)
        {
            SynchronizationContext objContext = SynchronizationContext.Current;
            // Copied so the caller may change its own list while the worker loops.
            List<ProductViewModel> lstTemp = new List<ProductViewModel>(lstProducts);

            ThreadPool.QueueUserWorkItem(o =>
            {
                bool bError = false;
                List<string> lstIDs = new List<string>();

                foreach (ProductViewModel objProduct in lstTemp)
                {
                    // Added before the try, so failed ids are reported too: products "a" and "b"
                    // give "a,b".
                    lstIDs.Add(objProduct.ID);
                    try
                    {
                        // This is the product folder; its zip sits beside it with the same name
                        // plus ".zip".
                        string strPath = Config.ProductLocalFilePath + objProduct.ID;
                        if (Directory.Exists(strPath))
                            Directory.Delete(strPath, true);
                        if (File.Exists(strPath + ".zip"))
                            File.Delete(strPath + ".zip");

                        DatabaseManager.Instance.UpdateIsProductDownloaded(objProduct.ID, "NO", -1, -1, null);
                        // Send blocks this worker until the caller's context has run
                        // SetToArchivedState. Without a captured context, it runs here on the
                        // worker thread.
                        RunOn(objContext, objProduct.SetToArchivedState);
                    }
                    catch (Exception ex)
                    {
                        bError = true;
                        HandleException.ExceptionLogging(Config.LogFile, "Archive :: StartTask() " + ex.Message, ex.StackTrace, Config.WriteLog);
                    }
                }

                if (objCallback != null)
                    RunOn(objContext, () => objCallback(bError, string.Join(",", lstIDs)));
            });
        }

        #endregion

        #region Private Methods

        private static void RunOn(SynchronizationContext objContext, Action objAction)
        {
            if (objContext != null)
                objContext.Send(p => objAction(), null);
            else
                objAction();
        }

        #endregion
    }
}
