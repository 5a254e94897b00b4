/*
 * Keeps one shared list of Reader objects and tells listeners through ReadersUpdated when a
 * refresh of them ends. UpdateDownloadedReader and Readers build the SAPPHIRE reader from local
 * files only, unzipping it first when no version.xml is present. DownloadLatestReader instead
 * starts Update on each updatable reader when a server URL is set. It counts the pending updates,
 * and OnUpdateComplete decrements that count per completion; at zero or below it hides the popup,
 * sets ReaderUpdateProcessCompleted and raises ReadersUpdated. A synchronize error from
 * ServiceManager drops the count to zero and raises the same event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.events;
using evranex.com.utils;

namespace evranex.com.magic.vm
{
    public class ReaderUpdater
    {
        /// <summary>
        /// Backing delegate for ReadersUpdated, invoked directly by OnSynchronizeError and
        /// OnUpdateComplete.
        /// </summary>
        private EventHandler _objReadersUpdated;
        public event EventHandler ReadersUpdated
        {
            // Compare-and-swap loop: combine the handler with a snapshot and publish it only if
            // the field still holds that snapshot, otherwise retry with what another thread
            // stored, so concurrent subscriptions are not lost.
            add
            {
                var handler = _objReadersUpdated;
                EventHandler exchanged;
                do
                {
                    exchanged = handler;
                    var copy = (EventHandler)Delegate.Combine(exchanged, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _objReadersUpdated, copy, exchanged);
                } while (!ReferenceEquals(handler, exchanged));
            }
            // Mirror of add: remove the handler from a snapshot and retry until the swap succeeds
            // against an unchanged field.
            remove
            {
                var handler = _objReadersUpdated;
                EventHandler exchanged;
                do
                {
                    exchanged = handler;
                    var copy = (EventHandler)Delegate.Remove(exchanged, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _objReadersUpdated, copy, exchanged);
                } while (!ReferenceEquals(handler, exchanged));
            }
        }

        private static ReaderUpdater _objInstance;
        public static ReaderUpdater Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new ReaderUpdater();
                }

                return _objInstance;
            }
        }

        private List<Reader> _lstAllReaders = new List<Reader>();
        public List<Reader> LstAllReaders
        {
            get { return _lstAllReaders; }
            private set { _lstAllReaders = value; }
        }

        /// <summary>
        /// Readers iterated by DownloadLatestReader and Readers; a value without a matching switch
        /// case builds no reader and is skipped.
        /// </summary>
        private enum UpdatableReaders : int
        {
            SAPPHIRE = 0
        }

        /// <summary>
        /// Updates started but not yet reported to OnUpdateComplete: one increment per Update call,
        /// one decrement per completion.
        /// </summary>
        private int _iNumReadersUpdates = 0;
        public bool ReaderUpdateProcessCompleted;

        /// <summary>
        /// Builds the local SAPPHIRE reader without the server and adds it only when the list is
        /// empty, so a list filled by a download is kept; the flag is set true either way.
        /// </summary>
        public void UpdateDownloadedReader()
        {
            //Prepare the default present reader & Add into readers list
            Reader objReader = new Reader(evranex.Properties.Resources.SAPPHIRE, Config.MreadReaderPath);
            // No version.xml in the reader folder means nothing is unpacked yet, so the package is
            // unzipped before ConfirmVersion runs.
            if (!File.Exists(Config.MreadReaderPath + "\\version.xml"))
            {
                objReader.ForceUnzip();
            }
            objReader.ConfirmVersion();

            if (_lstAllReaders.Count == 0)
            {
                _lstAllReaders.Add(objReader);
            }

            ReaderUpdateProcessCompleted = true;
        }

        public void DownloadLatestReader()
        {
            ReaderUpdateProcessCompleted = false;
            // No download in read-only modes; a null-sender OnUpdateComplete decrements the
            // counter (0 becomes -1), which still passes the <= 0 test and raises ReadersUpdated.
            if (Config.ReadOnlyMode || Config.ReadOnlyModeDebug)
            {
                OnUpdateComplete(null, null);
                return;
            }

            // Without a server URL the local reader is appended to whatever the list holds and the
            // flag is set, but ReadersUpdated is not raised on this path.
            if (string.IsNullOrEmpty(Config.ServerURL))
            {
                //Prepare the default present reader & Add into readers list
                Reader objReader = new Reader(evranex.Properties.Resources.SAPPHIRE, Config.MreadReaderPath);
                if (!File.Exists(Config.MreadReaderPath + "\\version.xml"))
                {
                    objReader.ForceUnzip();
                }
                objReader.ConfirmVersion();
                _lstAllReaders.Add(objReader);

                ReaderUpdateProcessCompleted = true;
            }
            else
            {
                try
            {

               // Subscribed before any Update starts so a synchronize error during the downloads
               // reaches OnSynchronizeError; both that handler and OnUpdateComplete unsubscribe
               // it.
               ServiceManager.Instance.OnSynchronizeError += new EventHandler<SynchronizeErrorEventArgs>(OnSynchronizeError);

               _lstAllReaders.Clear();
               foreach (UpdatableReaders eReader in Enum.GetValues(typeof(UpdatableReaders)))
               {
                   Reader objObserverableReader = null;
                   switch (eReader)
                   {
                       case UpdatableReaders.SAPPHIRE:
                           objObserverableReader = new Reader(evranex.Properties.Resources.SAPPHIRE, Config.MreadReaderPath);
                           objObserverableReader.ConfirmVersion();
                           break;

                   }

                   if (objObserverableReader != null)
                   {
                       // Handler attached and counter raised before Update, so a completion raised
                       // inside Update still finds the count above zero.
                       objObserverableReader.ReaderUpdateProcessComplete += new EventHandler(OnUpdateComplete);
                       _iNumReadersUpdates++;
                       objObserverableReader.Update();
                       _lstAllReaders.Add(objObserverableReader);
                   }

               }
           }
           catch (Exception ex)
           {
               // Hides the popup through whichever view model owns it, logs, and reports a
               // null-sender completion so listeners still get ReadersUpdated.
               if (CommonUtil._bPersistentLogIn)
                   PopupViewModel.Instance.HidePopUpMessage();
               else
                   MainViewModel.Instance.PopupManager.DisplayMessagePopup = false;
               HandleException.ExceptionLogging(Config.LogFile, "ReaderUpdater :: DownloadLatestReader() " + ex.Message, ex.StackTrace, Config.WriteLog);
               OnUpdateComplete(null, null);
           }
        }
        }

        /// <summary>
        /// Rebuilds readers from local files and appends them without clearing the list or touching
        /// the completion flag or event.
        /// </summary>
        public void Readers()
        {
            foreach (UpdatableReaders eReader in Enum.GetValues(typeof(UpdatableReaders)))
            {
                Reader objObserverableReader = null;
                switch (eReader)
                {
                    case UpdatableReaders.SAPPHIRE:
                        objObserverableReader = new Reader(evranex.Properties.Resources.SAPPHIRE, Config.MreadReaderPath);
                        if (!File.Exists(Config.MreadReaderPath + "\\version.xml"))
                        {
                            objObserverableReader.ForceUnzip();
                        }
                        objObserverableReader.ConfirmVersion();
                        break;

                }

                if (objObserverableReader != null)
                {
                    _lstAllReaders.Add(objObserverableReader);
                }

            }
        }

        /// <summary>
        /// Aborts the update: zeroes the pending count, marks completion, hides the popup, detaches
        /// OnUpdateComplete from every listed reader so late completions are ignored, raises
        /// ReadersUpdated and logs the message.
        /// </summary>
        private void OnSynchronizeError(object sender, SynchronizeErrorEventArgs e)
        {
            ServiceManager.Instance.OnSynchronizeError -= new EventHandler<SynchronizeErrorEventArgs>(OnSynchronizeError);
            _iNumReadersUpdates = 0;
            ReaderUpdateProcessCompleted = true;

            if (CommonUtil._bPersistentLogIn)
                PopupViewModel.Instance.HidePopUpMessage();
            else
                MainViewModel.Instance.PopupManager.DisplayMessagePopup = false;

            foreach (var objLsAllReader in _lstAllReaders)
            {
                objLsAllReader.ReaderUpdateProcessComplete -= new EventHandler(OnUpdateComplete);
            }

            if (_objReadersUpdated != null)
            {
                _objReadersUpdated(this, new EventArgs());
            }

            HandleException.ExceptionLogging(Config.LogFile, "ReaderUpdater :: OnSynchronizeError() " + e.Message, string.Empty, Config.WriteLog);
        }

        /// <summary>
        /// Called with the finished Reader as sender, or with null from the read-only and failure
        /// paths of DownloadLatestReader. With one SAPPHIRE update the count goes 1 to 0, which
        /// hides the progress UI and raises ReadersUpdated.
        /// </summary>
        private void OnUpdateComplete(object sender, EventArgs e)
        {
            ServiceManager.Instance.OnSynchronizeError -= new EventHandler<SynchronizeErrorEventArgs>(OnSynchronizeError);

            // A null sender has no reader to detach from.
            if (sender != null)
            {
                Reader objReader = (Reader)sender;
                objReader.ReaderUpdateProcessComplete -= new EventHandler(OnUpdateComplete);
            }

            _iNumReadersUpdates--;
            if (_iNumReadersUpdates <= 0)
            {
                ReaderUpdateProcessCompleted = true;
                PopupViewModel.Instance.ProgressBarVisibility = false;
                PopupViewModel.Instance.ShowAnimation = false;
                if (CommonUtil._bPersistentLogIn)
                    PopupViewModel.Instance.HidePopUpMessage();
                else
                    MainViewModel.Instance.PopupManager.DisplayMessagePopup = false;

                if (_objReadersUpdated != null)
                {
                    _objReadersUpdated(this, new EventArgs());
                }

            }
        }


    }
}
