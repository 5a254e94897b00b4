using System;
using evranex.com.utils;
using System.Windows.Threading;
using evranex.com.magic.backgroundTasks;
using evranex.com.magic.model;
using evranex.com.magic.events;
using evranex.com.magic.vo;
using evranex.com.magic.config;
using Newtonsoft.Json;

namespace evranex.com.magic.vm.Analytics
{
    /// <summary>
    /// Sends stored analytics transactions through AnalyticsSynchronizer and repeats the run after
    /// a two-minute timer.
    /// </summary>
    public class AnalyticsManager
    {
        #region Public Events
        public event EventHandler AnalyticsDataSynched;
        public event EventHandler<TransactionSynchronizedEventArgs> TransactionSynchronized;
        #endregion

        #region Private Members
        private static AnalyticsManager _objInstance;
        private DispatcherTimer _objTaskRepeater;
        /// <summary>
        /// Set once; the timer is created and its Tick handler attached only on the first start.
        /// </summary>
        private bool _bProcessStarted = false;
        /// <summary>
        /// True while a run is in flight, so a new start request does not overlap it.
        /// </summary>
        private bool _bSynchronizeInProgress = false;
        #endregion

        #region Constructor and Getter Property
        private AnalyticsManager()
        {
            if (_objInstance != null)
            {
                throw new InvalidOperationException("AnalyticsManager can be instantiated only once");
            }
            _objInstance = this;
        }
        public static AnalyticsManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new AnalyticsManager();
                }

                return _objInstance;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// This method would start the task for synchronizing analytics data.
        /// </summary>
        public void StartSynchronizationProcess()
        {
            // Once started, a call runs an immediate sync only when idle; during a run it is
            // ignored.
            if (_bProcessStarted && !_bSynchronizeInProgress)
            {
                Synchronize(null, null);
            }
            else if (!_bProcessStarted)
            {
                _bProcessStarted = true;
                _objTaskRepeater = new DispatcherTimer();
                // The timer is stopped while a run is in flight, so two minutes is the gap after
                // one run ends, not a fixed period.
                _objTaskRepeater.Interval = new TimeSpan(0, 2, 0);
                _objTaskRepeater.Tick += Synchronize;
                Synchronize(null, null);    //call task method synchronously for the first time.
            }
        }

        /// <summary>
        /// This method would stored the specified analytics transaction data 
        /// into analytics storage (sqlite).
        /// </summary>
        /// <param name="strData">The transaction data in JSON format.</param>
        /// <param name="strAdditionalInfo">Additional information stored with the transaction.</param>
        public void AddTransactionData(string strData, string strAdditionalInfo)
        {
            try
            {
                // Malformed JSON throws and is logged below; JSON that deserializes to null is
                // dropped without storing.
                dynamic objData = JsonConvert.DeserializeObject(strData);
                if (objData == null)
                    return;

                TinCanTransaction objTransaction = new TinCanTransaction();
                objTransaction.ID = objData.id;
                // Two input shapes are accepted: with "id", the whole object is stored as JSON;
                // without it, "transactionID" and "data" supply the ID and payload.
                if (objTransaction.ID == null)
                {
                    objTransaction.ID = objData.transactionID;
                    objTransaction.Data = objData.data;
                }
                else
                    objTransaction.Data = JsonConvert.SerializeObject(objData);
                objTransaction.AdditionalInfo = strAdditionalInfo;
                AddTransactionData(objTransaction);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "AnalyticsManager ==> AddTransactionData() ::: " + ex.Message, string.Empty, Config.WriteLog);
            }
        }

        public void AddTransactionData(TinCanTransaction objTransaction)
        {
            //Insert the transaction details into DB
            DatabaseManager.Instance.InsertTincanTransaction(objTransaction);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// This method would the starting of synchronization process.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Synchronize(object sender, EventArgs e)
        {
            // Stopped first so a tick cannot start a second run; it restarts only when offline or
            // after the run completes.
            _objTaskRepeater.Stop();

            //Run the tasks only if network is available
            if (Network.IsAvailable)
            {
                _bSynchronizeInProgress = true;
                AnalyticsSynchronizer.Instance.StartTask(null, OnCallback);
            }
            else
            {
                // When offline, the next attempt comes after another interval.
                _objTaskRepeater.Start();
            }
        }
        /// <summary>
        /// This method would be useful to get data after completing background task.
        /// </summary>
        /// <param name="obj"></param>
        private void OnCallback(object obj)
        {
            // A string result marks the end of a whole run; any other value is cast to a single
            // synchronized TinCanTransaction.
            if (obj.GetType() == typeof(string))
                OnSynchronizeComplete();
            else
                OnTransactionSynchronized((TinCanTransaction)obj);
        }

        /// <summary>
        /// This method would call after executing task for synchronize analytics data storage
        /// </summary>
        private void OnSynchronizeComplete()
        {
            if (AnalyticsDataSynched != null)
            {
                AnalyticsDataSynched(this, new EventArgs());
            }
            // Cleared only after subscribers have been notified, and before the timer restarts.
            _bSynchronizeInProgress = false;
            _objTaskRepeater.Start();   //start the task again to synchronize after internal delay
        }

        /// <summary>
        /// This method would raise the event which updates the interface with synchronized transaction.
        /// </summary>
        private void OnTransactionSynchronized(TinCanTransaction objTincanInfo)
        {
            if (TransactionSynchronized != null)
            {
                TransactionSynchronized(this, new TransactionSynchronizedEventArgs(objTincanInfo));
            }            
        }
        #endregion


    }
}
