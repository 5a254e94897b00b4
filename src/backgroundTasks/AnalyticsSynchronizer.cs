/*
 * Reads the stored xAPI transactions on a thread-pool thread and posts each one's Data to the LRS
 * through ServiceManager. For each one accepted, it marks the row synced and calls back with the
 * transaction. Callbacks run through CommonUtil.RunOn with the context captured when the single
 * instance was built. After the loop, including after a logged exception, one final callback
 * passes the string "AnalyticsSynchronizer".
 */
using System;
using System.Data;
using System.Threading;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.utils;

namespace evranex.com.magic.backgroundTasks
{
    /// <summary>Sends the stored xAPI statements to the LRS and marks the accepted ones sent.</summary>
    public class AnalyticsSynchronizer
    {
        private static AnalyticsSynchronizer _objInstance;
        /// <summary>
        /// Captured once, on the thread that first reads Instance, not on the thread of each
        /// StartTask caller.
        /// </summary>
        private readonly SynchronizationContext _objContext = SynchronizationContext.Current;

        /// <summary>The single instance.</summary>
        public static AnalyticsSynchronizer Instance
        {
            get { return _objInstance ?? (_objInstance = new AnalyticsSynchronizer()); }
        }

        /// <summary>Sends each stored transaction; calls back with each TinCanTransaction the LRS accepted, then with a string when done.</summary>
        public void StartTask(object objTask, Action<object> objCallback)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    DataSet objTransactions = DatabaseManager.Instance.FetchTincanTransactions();
                    // An exception anywhere, such as a failing fetch or send, ends the loop for
                    // the remaining rows.
                    foreach (DataRow objRow in objTransactions.Tables[0].Rows)
                    {
                        TinCanTransaction objTransaction = new TinCanTransaction
                        {
                            ID = objRow["ID"].ToString(),
                            Data = objRow["Data"].ToString(),
                            AdditionalInfo = objRow["AdditionalInfo"].ToString()
                        };
                        // A rejected statement is skipped: its row is not marked synced and no
                        // callback is made for it.
                        if (!ServiceManager.Instance.SendTinCanStatement(objTransaction.Data))
                            continue;
                        DatabaseManager.Instance.UpdateTincanTransactionSynced(objTransaction.ID);
                        Callback(objCallback, objTransaction);
                    }
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "AnalyticsSynchronizer :: StartTask() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
                Callback(objCallback, "AnalyticsSynchronizer");
            });
        }

        private void Callback(Action<object> objCallback, object objResult)
        {
            // A null callback means the caller wants no results.
            if (objCallback == null)
                return;
            CommonUtil.RunOn(_objContext, () => objCallback(objResult));
        }
    }
}
