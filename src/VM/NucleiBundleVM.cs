/*
 * Checks a server for nuclei modules and keeps the local copies in step with it. A public call
 * starts a 500 ms dispatcher timer that waits for the reader update to finish, then shows a popup
 * and asks ServiceManager for module info. The response fills two lists that share entries: one is
 * consumed front-first as a download queue, and the other is kept whole for moving, rollback and
 * cleanup. A queued module whose installed version.json already matches is skipped; otherwise its
 * zip is downloaded into a staging folder under the content path, checked and unzipped, and then
 * the queue advances. When the queue empties, staged folders replace the installed ones, old
 * copies wait under an "_old" suffix until cleanup, and completion hides the popup and clears both
 * lists.
 */
using evranex.com.magic.backgroundTasks;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.magic.vo.backgroundTasks;
using evranex.com.utils;
using evranex.Properties;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace evranex.com.magic.vm
{
    /**
     * @class : NucleiBundleVM
     * @description : In charge of NucleiBundle Downloading
     */
    public class NucleiBundleVM
    {
        /// <summary>
        /// Each start request sets this false, and ProcessResponse sets it true as soon as it runs;
        /// the timer tick reads it to decide whether to tear itself down.
        /// </summary>
        private bool _bNucleiResponseReceived;
        /*
         * @private
         * @variable : _objGetNucleiInfoTimer (Dispatcher Timer)
         */
        private DispatcherTimer _objGetNucleiInfoTimer = null;
        /*
         * @private
         * @variable : _objNucleiBundleVM (NucleiBundleVM)
         */
        private static NucleiBundleVM _objNucleiBundleVM = null;
        /*
         * @private
         * @variable : _lstKeyValuePair (KeyValuePair<string, string>)
         */
        private List<KeyValuePair<String, NucleiElementVO>> _lstKeyValuePair = new List<KeyValuePair<string, NucleiElementVO>>();
        /// <summary>
        /// Holds the same entries as _lstKeyValuePair but is not consumed as the queue advances.
        /// Transfer, rollback and cleanup can therefore still see every module from the response,
        /// including the ones skipped as up to date.
        /// </summary>
        private List<KeyValuePair<String, NucleiElementVO>> _lstNucleiElement = new List<KeyValuePair<string, NucleiElementVO>>();

        /*
         * @private
         * @variable : _objNucleiDownloadClient (DownloadFileAsyncExtended)
         */
        private DownloadFileAsyncExtended _objNucleiDownloadClient = null;
        /*
         * @private
         * @variable : _kvpNucleiBundle (KeyValuePair<string, string>)
         */
        private KeyValuePair<string, string> _kvpNucleiBundle;
        /// <summary>
        /// OnNucleiBundleDownloadProcessComplete sets this true, and both the success path and
        /// several failure paths call that method. Only the constructor sets it false, so on a
        /// second run it already reads true from the start.
        /// </summary>
        public bool NucleiBundleDownloadProcessComplete;

        /// <summary>
        /// Raised on the UI dispatcher right after the download popup is shown.
        /// </summary>
        public event EventHandler UpdateLayOut;
        /// <summary>
        /// Raised just before staged bundles are moved into the install folder.
        /// </summary>
        public event EventHandler OnClearHistory;
        /*
         * @public
         * @constructor 
         */
        public NucleiBundleVM()
        {
            // One download client serves every module download; the handlers are attached for each
            // download and detached when it completes or fails to start.
            _objNucleiDownloadClient = new DownloadFileAsyncExtended();
            NucleiBundleDownloadProcessComplete = false;
        }

        /*
         * @public
         * @variable : Instance (NucleiBundleVM)
         */
        public static NucleiBundleVM Instance
        {
            // The instance is created on first access, and the same object is returned afterwards.
            get
            {
                if (_objNucleiBundleVM == null)
                {
                    _objNucleiBundleVM = new NucleiBundleVM();
                }
                return _objNucleiBundleVM;
            }
        }

        #region Timer
        /*
         *@private
         *@method : GetNucleiInfoTimer_Tick
         *@description : For requesting NucleiBundle info from server
         */
        private void GetNucleiInfoTimer_Tick(object sender, EventArgs e)
        {
            // A tick that arrives after the response detaches and drops the timer, so the next
            // start request builds a new one.
            if (_objGetNucleiInfoTimer != null&&_bNucleiResponseReceived == true)
            {
                _objGetNucleiInfoTimer.Tick -= new EventHandler(GetNucleiInfoTimer_Tick);
                _objGetNucleiInfoTimer.Stop();
                _objGetNucleiInfoTimer = null;
                return;
            }
            else {
                // Server info is requested only once the reader update has finished; until then
                // the timer keeps ticking every 500 ms.
                if (ReaderUpdater.Instance.ReaderUpdateProcessCompleted)
                {
                    ((DispatcherTimer)sender).Stop();
                    PopupViewModel.Instance.PopupMessage = Resources.NUCLEI_BUNDLE_DOWNLOAD_MSG;
                    // Invoke runs the delegate synchronously on the UI thread, so the popup is
                    // shown and the layout event raised before the server request starts.
                    System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                        delegate ()
                        {
                            PopupViewModel.Instance.PopupMessage = Resources.NUCLEI_BUNDLE_DOWNLOAD_MSG;
                            PopupViewModel.Instance.DisplayMessagePopup = true;
                            if (UpdateLayOut != null)
                            {
                                UpdateLayOut(this, new EventArgs());
                            }
                        })
                    );

                    // ServiceManager calls this back with the parsed response, and ProcessResponse
                    // then drives the whole download chain.
                    Action<dynamic> notifyNucleiDownload = (dynObj) =>
                    {
                        ProcessResponse(dynObj);
                    };

                    ServiceManager.Instance.GetNucleiInfoFromServer(notifyNucleiDownload);
                }
                else
                {
                    if (_objGetNucleiInfoTimer != null)
                    {
                        _objGetNucleiInfoTimer.Start();
                    }
                }
            }
        }
        #endregion

        void ProcessResponse(dynamic objDynamic)
        {
            try
            {
                // The flag is set before parsing, so even a null or failing response counts as
                // received.
                _bNucleiResponseReceived = true;
                if (objDynamic != null)
                {
                    // If the response text has no "module", no entries are added, and the queue
                    // below goes straight to transfer and completion.
                    if (objDynamic.ToString().Contains("module"))
                    {
                        foreach (dynamic module in (IEnumerable)objDynamic.module)
                        {
                            NucleiElementVO objNucleiElementVO = new NucleiElementVO();
                            objNucleiElementVO.Name = module.name;
                            objNucleiElementVO.Version = module.version;
                            objNucleiElementVO.DownloadPath = Config.NucleiServerURL + module.path;
                            // Forward slashes become backslashes so the structure can be appended
                            // to Windows paths; for example "x/y" becomes "x\y" under
                            // NucleiBundlePath.
                            objNucleiElementVO.FolderStruncture = module.structure.ToString().Replace("/", "\\");
                            // The same VO goes into both lists, keyed by module name.
                            _lstKeyValuePair.Add(new KeyValuePair<string, NucleiElementVO>(module.name.ToString(), objNucleiElementVO));
                            _lstNucleiElement.Add(new KeyValuePair<string, NucleiElementVO>(module.name.ToString(), objNucleiElementVO));
                        }
                    }
                }
                DownloadNucleiBundle(_lstKeyValuePair);
            }
            catch (Exception e)
            {
                // Any exception here, whether from parsing or from the version checks started
                // below, ends the process through completion.
                HandleException.ExceptionLogging(Config.LogFile,
                    "NucleiBundleVM :: ProcessResponse() " + e.Message, e.StackTrace, Config.WriteLog);
                OnNucleiBundleDownloadProcessComplete();
            }
        }

        /// <summary>
        /// Walks the queue front-first. The head module is skipped when the version.json under
        /// NucleiBundlePath plus its folder structure holds the same version; otherwise its
        /// download starts, and the chain resumes from OnNucleiBundleUnzipComplete. Example: with
        /// queue A (installed 2, server 2) and B (installed 1, server 3), A is skipped and B is
        /// downloaded; after B unzips the queue is empty, so bundles are transferred and the
        /// process completes.
        /// </summary>
        private void DownloadNucleiBundle(List<KeyValuePair<String, NucleiElementVO>> listKeyValuePair)
        {
            List<KeyValuePair<String, NucleiElementVO>> lstTempKeyValuePair = new List<KeyValuePair<string, NucleiElementVO>>();
            // This assignment aliases the caller's list, so the removal below shrinks
            // _lstKeyValuePair itself, which StartNucleiBundleDownload and UnzipNucleiBundle read
            // at index 0.
            lstTempKeyValuePair = listKeyValuePair;

            if (lstTempKeyValuePair.Count > 0)
            {
                if (File.Exists(Config.NucleiBundlePath + lstTempKeyValuePair[0].Value.FolderStruncture + "\\version.json"))
                {
                    StreamReader objVersionReader = new StreamReader(Config.NucleiBundlePath + lstTempKeyValuePair[0].Value.FolderStruncture + "\\version.json");
                    string file = objVersionReader.ReadToEnd();
                    objVersionReader.Close();
                    dynamic oldModuleVersion = JsonConvert.DeserializeObject(file);
                    // Versions are compared as strings, so "1.0" and "1" count as different and
                    // trigger a download.
                    if (oldModuleVersion.version.ToString().Equals(lstTempKeyValuePair[0].Value.Version.ToString()))
                    {
                        lstTempKeyValuePair.Remove(lstTempKeyValuePair.First());
                        if (lstTempKeyValuePair.Count > 0)
                        {
                            DownloadNucleiBundle(lstTempKeyValuePair);
                        }
                        else
                        {
                            UpdateNucleiBundleInProductResources();
                            OnNucleiBundleDownloadProcessComplete();
                        }
                    }
                    else
                    {
                        // A missing version.json and a mismatched version both mean the head
                        // module is downloaded.
                        StartNucleiBundleDownload();
                    }
                }
                else
                {
                    StartNucleiBundleDownload();
                }
            }
            else
            {
                // An empty queue, whether empty from the start or emptied by the last skip or
                // unzip, transfers whatever was staged and then completes.
                UpdateNucleiBundleInProductResources();
                OnNucleiBundleDownloadProcessComplete();
            }
        }

        private void ClearBrowserHistory()
        {
            if (OnClearHistory != null)
            {
                OnClearHistory(this, new EventArgs());
            }
        }
        private void UpdateNucleiBundleInProductResources()
        {
            // The install root must exist before any folder is moved under it.
            if (!Directory.Exists(Config.NucleiBundlePath))
            {
                Directory.CreateDirectory(Config.NucleiBundlePath);
            }
            TransferUpdatedNucleiBundleToProductResources();
        }

        /// <summary>
        /// For each module in _lstNucleiElement that has a staged folder, the installed folder is
        /// renamed to "_old" and the staged one is moved into its place. Modules skipped as up to
        /// date have no staged folder and are left alone. The module being handled is remembered so
        /// a failure can restore just that one, and cleanup runs afterwards whether or not anything
        /// failed.
        /// </summary>
        private void TransferUpdatedNucleiBundleToProductResources()
        {
            string strNucleiBundleNotTobeRolledBack = "";
            // History is cleared before any bundle folder changes.
            ClearBrowserHistory();
            try
            {
                if (Directory.Exists(Config.EvraNexContent + "\\Nuclei"))
                {
                    List<String> subdirectoryEntries = Directory.EnumerateDirectories(Config.EvraNexContent + "\\Nuclei").ToList<string>();
                    foreach(KeyValuePair<String, NucleiElementVO> objNucleiElementVO in _lstNucleiElement)
                    {
                        strNucleiBundleNotTobeRolledBack = objNucleiElementVO.Key;
                        if (Directory.Exists(Config.EvraNexContent + "\\Nuclei\\" + objNucleiElementVO.Key))
                        {
                            if (Directory.Exists(Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture))
                            {
                                // Directory.Move fails when the destination exists, so the current
                                // install is renamed first and kept until cleanup.
                                Directory.Move(Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture, Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture + "_old");
                            }
                            else
                            {
                                // CreateDirectory builds any missing parent folders; deleting only
                                // the leaf leaves those parents in place, so the move below has
                                // somewhere to land.
                                Directory.CreateDirectory(Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture);
                                Directory.Delete(Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture);
                            }
                            Directory.Move(Config.EvraNexContent + "\\Nuclei\\" + objNucleiElementVO.Key, Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture);
                        }
                    }
                }                
            }
            catch (Exception e)
            {
                // Only the module that failed mid-move is restored; modules moved earlier in the
                // loop keep their new folders.
                RollBackTransfer(strNucleiBundleNotTobeRolledBack);
                HandleException.ExceptionLogging(Config.LogFile,
                   "NucleiBundleVM :: TransferUpdatedNucleiBundleToProductResources() " + e.Message, e.StackTrace, Config.WriteLog);
            }
            ClearTempDirectories();
        }

        /// <summary>
        /// Rollback the nuclei bundle for which transfer failed
        /// </summary>
        private void RollBackTransfer(string strNucleiBundleNotToBeRolledBack)
        {
            try
            {
                // The name is empty when the failure happened before the loop reached any module,
                // and then nothing is restored.
                if (string.IsNullOrEmpty(strNucleiBundleNotToBeRolledBack))
                {
                    return;
                }

                foreach (KeyValuePair<String, NucleiElementVO> objNucleiElementVO in _lstNucleiElement)
                {
                    // A folder is restored only when its key matches and an "_old" copy exists.
                    // The partial target is deleted first because Directory.Move cannot overwrite
                    // it.
                    if (Directory.Exists(Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture + "_old") && objNucleiElementVO.Key.Equals(strNucleiBundleNotToBeRolledBack))
                    {
                        if (Directory.Exists(Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture))
                        {
                            Directory.Delete(Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture, true);
                        }
                        Directory.Move(Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture + "_old", Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture);
                    }
                }
            }
            catch (Exception e)
            {
                HandleException.ExceptionLogging(Config.LogFile,
                   "NucleiBundleVM :: RollBackTransfer() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }

        private void ClearTempDirectories()
        {
            try
            {
                if (Directory.Exists(Config.EvraNexContent + "\\Nuclei"))
                {
                    // Deleting the staging folder recursively discards every staged module,
                    // including any that were unzipped but not yet transferred.
                    Directory.Delete(Config.EvraNexContent + "\\Nuclei", true);
                }
                foreach(KeyValuePair<String, NucleiElementVO> objNucleiElementVO in _lstNucleiElement)
                {
                    // The "_old" copies left by a transfer are removed here, so after this runs a
                    // rollback is no longer possible.
                    if (Directory.Exists(Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture + "_old"))
                    {
                        Directory.Delete(Config.NucleiBundlePath + objNucleiElementVO.Value.FolderStruncture + "_old", true);
                    }
                }             
            }
            catch (Exception e)
            {
                HandleException.ExceptionLogging(Config.LogFile,
                  "NucleiBundleVM :: ClearTempDirectories() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Ends a run: it sets the public flag, hides the popup and empties both lists, so the next
        /// run starts from an empty queue.
        /// </summary>
        private void OnNucleiBundleDownloadProcessComplete()
        {
            NucleiBundleDownloadProcessComplete = true;
            PopupViewModel.Instance.DisplayMessagePopup = false;
            PopupViewModel.Instance.HidePopUpMessage();
            _lstKeyValuePair.Clear();
            _lstNucleiElement.Clear();
        }

        private void StartNucleiBundleDownload()
        {
            try
            {
                if (!Directory.Exists(Config.EvraNexContent + "\\Nuclei\\"))
                {
                    Directory.CreateDirectory(Config.EvraNexContent + "\\Nuclei\\");
                }
                // The handlers are attached on every start and detached again in
                // NucleiBundleDownloadCompleted or in the catch below, so each download attaches
                // them afresh.
                _objNucleiDownloadClient.DownloadProgressChanged += NucleiBundleDownloadProgressChanged;
                _objNucleiDownloadClient.DownloadCompleted += NucleiBundleDownloadCompleted;
                _objNucleiDownloadClient.ProgressUpdateFrequency = DownloadFileAsyncExtended.UpdateFrequency.ByInterval;
                string strNucleiBundlePath = _lstKeyValuePair[0].Value.DownloadPath;
                // The zip is named after the module key inside the staging folder.
                // UnzipNucleiBundle rebuilds this same path, so the two must change together.
                string strTargetZipPath = Config.EvraNexContent + "\\Nuclei\\" + _lstKeyValuePair[0].Key + CommonUtil.ConcatenateString(".", "zip");
                DownloadParams objParams = new DownloadParams();
                objParams.Uri = new Uri(strNucleiBundlePath);
                objParams.Path = strTargetZipPath;
                // The params object is passed as the token; the progress and completion handlers
                // cast userToken back to DownloadParams and use the byte counts stored on it.
                objParams.ExtraInfo = _lstKeyValuePair[0].Key;
                _objNucleiDownloadClient.DowloadFileAsync(strNucleiBundlePath, strTargetZipPath, objParams, false);
            }
            catch (Exception e)
            {
                HandleException.ExceptionLogging(Config.LogFile,
                  "NucleiBundleVM :: StartNucleiBundleDownload() " + e.Message, e.StackTrace, Config.WriteLog);
                // A failed start abandons all remaining modules and ends the process without
                // transferring anything.
                _objNucleiDownloadClient.DownloadProgressChanged -= NucleiBundleDownloadProgressChanged;
                _objNucleiDownloadClient.DownloadCompleted -= NucleiBundleDownloadCompleted;
                ClearTempDirectories();
                OnNucleiBundleDownloadProcessComplete();
            }
        }

        private void NucleiBundleDownloadProgressChanged(object sender, FileDownloadProgressChangedEventArgs e)
        {
            try
            {
                DownloadParams objParams = (DownloadParams)e.userToken;
                // The latest totals are kept so that completion can tell a full download from a
                // partial one.
                objParams.TotalByte = e.TotalBytesToReceive;
                objParams.ReceivedByte = e.BytesReceived;
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile,
                  "NucleiBundleVM :: NucleiBundleDownloadProgressChanged() " + ex.Message, ex.StackTrace, Config.WriteLog);
                ClearTempDirectories();
            }
        }

        private void NucleiBundleDownloadCompleted(object sender, FileDownloadCompletedEventArgs e)
        {
            DownloadParams objParams = (DownloadParams)e.userToken;
            try
            {
                // Sleep blocks the thread that raised the event for 100 ms before the byte counts
                // are read.
                Thread.Sleep(100);
                _objNucleiDownloadClient.DownloadProgressChanged -= NucleiBundleDownloadProgressChanged;
                _objNucleiDownloadClient.DownloadCompleted -= NucleiBundleDownloadCompleted;
                // A download counts as complete only when every expected byte arrived and the size
                // was known. For example, 5000 of 5000 is unzipped, while 4000 of 5000 or 0 of 0
                // is treated as invalid.
                if (objParams.ReceivedByte == objParams.TotalByte && objParams.TotalByte != 0)
                {
                    UnzipNucleiBundle();
                }
                else
                {
                    OnInvalidNucleiBundleZip();
                }
            }
            catch (Exception ex)
            {
                OnInvalidNucleiBundleZip();
                HandleException.ExceptionLogging(Config.LogFile, "NucleiBundleVM :: NucleiBundleDownloadCompleted() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void UnzipNucleiBundle()
        {
            string strZipFilePath = Config.EvraNexContent + "\\Nuclei\\" + _lstKeyValuePair[0].Key + CommonUtil.ConcatenateString(".", "zip");
            FileInfo fileInfo = new FileInfo(strZipFilePath);
            try
            {
                if (fileInfo.Exists)
                {
                    // CheckZip confirms the archive can be read before any extraction task is
                    // started.
                    bool IsZipFileValid = Ionic.Zip.ZipFile.CheckZip(strZipFilePath);
                    if (IsZipFileValid == true)
                    {
                        UnzipTaskVO objUnzipBundleTask = new UnzipTaskVO();
                        objUnzipBundleTask.ZipFilePath = strZipFilePath;
                        objUnzipBundleTask.UnzipPath = Config.EvraNexContent + "\\Nuclei\\" + _lstKeyValuePair[0].Key;
                        // The contents are extracted into a folder named after the key beside the
                        // zip, which is the folder the transfer later moves, and the zip is
                        // removed afterwards.
                        objUnzipBundleTask.DeleteZipAfterExtraction = true;
                        Unzip objUnzip = new Unzip();
                        objUnzip.StartTask(objUnzipBundleTask, OnNucleiBundleUnzipComplete);
                    }
                    else
                    {
                        OnInvalidNucleiBundleZip();
                    }
                }
                else
                {
                    OnInvalidNucleiBundleZip();
                }
            }
            catch (Exception ex)
            {
                OnInvalidNucleiBundleZip();
                HandleException.ExceptionLogging(Config.LogFile,
                    "NucleiBundleVM :: UnzipNucleiBundle() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// An invalid or missing zip stops the whole run. The staging folder is wiped, including
        /// modules already unzipped, and no transfer takes place.
        /// </summary>
        private void OnInvalidNucleiBundleZip()
        {
            ClearTempDirectories();
            OnNucleiBundleDownloadProcessComplete();
        }

        /// <summary>
        /// The unzip task calls this when extraction finishes; it drops the finished head of the
        /// queue and resumes the walk with the next module.
        /// </summary>
        protected virtual void OnNucleiBundleUnzipComplete()
        {
            try
            {
                GC.Collect();
                _lstKeyValuePair.Remove(_lstKeyValuePair.First());
                DownloadNucleiBundle(_lstKeyValuePair);
            }
            catch (Exception e)
            {
                HandleException.ExceptionLogging(Config.LogFile,
                    "NucleiBundleVM :: OnNucleiBundleUnzipComplete() " + e.Message, e.StackTrace, Config.WriteLog);
                ClearTempDirectories();
            }
            // Completion also runs here when the queue is empty after the walk, including when the
            // catch above fired after the head was removed.
            if (_lstKeyValuePair.Count == 0)
            {
                OnNucleiBundleDownloadProcessComplete();
            }
        }

        /*
        * @public
        * @method : Start download Process
        */
        public void GetNucleiInfoFromServer()
        {
            _bNucleiResponseReceived = false;
            // When persistent log-in is active or the setting disables downloads, the server is
            // not contacted at all, but the process is still marked complete.
            if (CommonUtil._bPersistentLogIn || !Config.AllowNucleiBundleDownload)
            {
                OnNucleiBundleDownloadProcessComplete();
                return;
            }
            else
            {
                // An existing timer is reused; only a new one gets the tick handler, so the
                // handler is attached once per timer.
                if (_objGetNucleiInfoTimer == null)
                {
                    _objGetNucleiInfoTimer = new DispatcherTimer();
                    _objGetNucleiInfoTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                    _objGetNucleiInfoTimer.Tick += new EventHandler(GetNucleiInfoTimer_Tick);
                }
                _objGetNucleiInfoTimer.Start();
            }
        }
    }
}
