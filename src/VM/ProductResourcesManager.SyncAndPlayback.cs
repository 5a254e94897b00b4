/*
 * Synchronises a product's saved user resources with a server and returns the results to the
 * reader as JSON through the InvokeReaderMethodWithProductResourceData event; it also records
 * microphone audio to WAV files and plays audio files. SyncProductResources is the public entry:
 * it blocks the reader UI, fills _objHashtableToUploadResources from database rows, and lets
 * CheckForUplaodProcess choose between uploading, asking the server, local cleanup or PrepareJSON.
 * SendProductResourcesData later forwards the queued response payloads once per sync, guarded by
 * _bProductResourcesDataSent, which SyncProductResources resets. Recording shares _objWaveInSource
 * and _objWaveFile. Playback shares objMediaPlayer and _iPlayAudioResourceType, which
 * OnPlayComplete reads when media ends.
 */
#define RELEASE

using System;
using System.Collections;
using System.Linq;
using System.Windows;

using System.Data;
using System.Data.SqlClient;

using System.Diagnostics;

using System.IO;
using System.Speech.Recognition;

using evranex.com.magic.model;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.utils;
using evranex.com.magic.vo;
using evranex.com.magic.vm.externalComponents;

using System.Windows.Threading;

using System.Windows.Media;
using NAudio.Wave;
using Microsoft.Win32;


using Encoding = System.Text.Encoding;
using MvvmFoundation.Wpf;
using System.Windows.Media.Effects;


using System.Text;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using System.Security.Principal;
using System.Security.AccessControl;
using System.Security;



namespace evranex.com.magic.vm {
    public partial class ProductResourcesManager {

        /// <summary>
        /// Forwards queued payloads to the reader at most once per sync. After a send has set
        /// _bProductResourcesDataSent, every later call drops whatever is queued. If no branch
        /// below matches, the method returns with the UI still blocked, waiting for a later call
        /// that brings the missing payload.
        /// </summary>
        private void SendProductResourcesData() {
            if (_bProductResourcesDataSent) {
                ProductResourcesDataResponseMethod = string.Empty;
                _strProductResourcesData = string.Empty;
                ProductResourcesTeacherSubmissionDataResponseMethod = string.Empty;
                _strProductResourcesTecherSubmissionData = string.Empty;
                return;
            }

            // Stays false in read-only mode, so the learner condition in the branches below cannot
            // hold there.
            bool isLearner = false;
            if (!Config.ReadOnlyMode) {
                isLearner = (LoginVM.Instance.UserTypeInJSON.Equals("LEARNER") || LoginVM.Instance.UserTypeInJSON.Equals("IND_LEARNER") || LoginVM.Instance.UserTypeInJSON.Equals("IND_USER"));
            }

            // Both payloads and both response functions are present. The product data goes first
            // and the teacher submission second, reusing one args object. If nothing subscribes to
            // the event, the fields stay queued and the flag stays false, but the UI is still
            // unblocked.
            if (!String.IsNullOrEmpty(ProductResourcesDataResponseMethod) && !String.IsNullOrEmpty(_strProductResourcesData) && !String.IsNullOrEmpty(ProductResourcesTeacherSubmissionDataResponseMethod) && !String.IsNullOrEmpty(_strProductResourcesTecherSubmissionData)) {
                EventHandler<ReaderResponseEventArgs> handler = InvokeReaderMethodWithProductResourceData;
                if (handler != null) {
                    ReaderResponseEventArgs args = new ReaderResponseEventArgs();
                    args.Data = _strProductResourcesData;
                    args.ResponseFunction = ProductResourcesDataResponseMethod;
                    handler(this, args);
                    ProductResourcesDataResponseMethod = string.Empty;
                    _strProductResourcesData = string.Empty;


                    args.Data = _strProductResourcesTecherSubmissionData;
                    args.ResponseFunction = ProductResourcesTeacherSubmissionDataResponseMethod;
                    handler(this, args);
                    ProductResourcesTeacherSubmissionDataResponseMethod = string.Empty;
                    _strProductResourcesTecherSubmissionData = string.Empty;

                    _bProductResourcesDataSent = true;
                    args = null;
                    handler = null;
                }

                UnblockReaderUI(false);
            }
            else if (!(isLearner && Config.SyncProductResources) && !String.IsNullOrEmpty(ProductResourcesTeacherSubmissionDataResponseMethod) && !String.IsNullOrEmpty(_strProductResourcesTecherSubmissionData)) {
                // Only the teacher-submission payload is ready. It is sent alone unless this is a
                // learner with resource sync on, because then the product data is expected as well
                // and both must go together.
                EventHandler<ReaderResponseEventArgs> handler = InvokeReaderMethodWithProductResourceData;
                if (handler != null) {
                    ReaderResponseEventArgs args = new ReaderResponseEventArgs();
                    args.Data = _strProductResourcesTecherSubmissionData;
                    args.ResponseFunction = ProductResourcesTeacherSubmissionDataResponseMethod;
                    handler(this, args);
                    ProductResourcesTeacherSubmissionDataResponseMethod = string.Empty;
                    _strProductResourcesTecherSubmissionData = string.Empty;

                    _bProductResourcesDataSent = true;
                    args = null;
                    handler = null;
                }

                UnblockReaderUI(false);
            }
            else if (!String.IsNullOrEmpty(ProductResourcesDataResponseMethod) && !String.IsNullOrEmpty(_strProductResourcesData) && !Config.SyncProductResourcesTeacherSubmission) {
                EventHandler<ReaderResponseEventArgs> handler = InvokeReaderMethodWithProductResourceData;
                if (handler != null) {
                    ReaderResponseEventArgs args = new ReaderResponseEventArgs();
                    args.Data = _strProductResourcesData;
                    args.ResponseFunction = ProductResourcesDataResponseMethod;
                    handler(this, args);
                    ProductResourcesDataResponseMethod = string.Empty;
                    _strProductResourcesData = string.Empty;

                    _bProductResourcesDataSent = true;
                    args = null;
                    handler = null;
                }

                UnblockReaderUI(false);
            }
            else if (!(isLearner && Config.SyncProductResources) && !Config.SyncProductResourcesTeacherSubmission) {
                // Nothing is queued and no payload is expected from either kind of sync, so the
                // reader is only unblocked.
                UnblockReaderUI(false);
            }
        }

        /// <summary>
        /// Opens the default input device at 44100 Hz mono and writes captured audio to strFilePath
        /// + strFileName. The two are concatenated directly, so strFilePath needs a trailing
        /// separator. Returns true only when recording actually started. On any failure it stops
        /// the device and logs, then returns false.
        /// </summary>
        private bool OnStartRecordingAudio(string strFilePath, string strFileName) {
            bool bStatus = false;
            try {                
                _objWaveInSource = new WaveIn();
                _objWaveInSource.WaveFormat = new WaveFormat(44100, 1);
                _objWaveInSource.DataAvailable += new EventHandler<WaveInEventArgs>(waveSource_DataAvailable);
                if (!string.IsNullOrEmpty(strFilePath)) {
                    // An empty path skips directory creation, so the file name alone is used as
                    // the target.
                    CommonUtil.createDirectory(strFilePath);
                }
                _objWaveFile = new WaveFileWriter(strFilePath + strFileName, _objWaveInSource.WaveFormat);
                _objWaveInSource.StartRecording();
                bStatus = true;
            }
            catch (Exception ex) {
                OnStopRecordingAudio();
                HandleException.ExceptionLogging(Config.LogFile, "OnStartRecordingAudio() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
            return bStatus;
        }

        /// <summary>
        /// Stops and disposes only the capture device, then clears its field. The WaveFileWriter
        /// stays open here. If _objWaveInSource is already null, the resulting exception is caught
        /// and logged.
        /// </summary>
        private void OnStopRecordingAudio() {
            try {                
                _objWaveInSource.StopRecording();
                _objWaveInSource.Dispose();
                _objWaveInSource = null;
            }
            catch (Exception ex) {
                HandleException.ExceptionLogging(Config.LogFile, "OnStopRecordingAudio() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Appends only the first e.BytesRecorded bytes of each buffer, because the rest of the
        /// buffer is not valid data. Flushing after every write pushes each buffer to disk as it
        /// arrives.
        /// </summary>
        private void waveSource_DataAvailable(object sender, WaveInEventArgs e) {
            if (_objWaveFile != null) {
                _objWaveFile.Write(e.Buffer, 0, e.BytesRecorded);
                _objWaveFile.Flush();
            }
        }

        /// <summary>
        /// OnStopRecordingAudio already nulls the device on success, so the null check below only
        /// disposes it when that stop failed part way. Disposing the writer then closes the WAV
        /// file.
        /// </summary>
        private void waveSource_RecordingStopped(object sender, StoppedEventArgs e) {
            OnStopRecordingAudio();
            
            if (_objWaveInSource != null) {
                _objWaveInSource.Dispose();
                _objWaveInSource = null;
            }

            if (_objWaveFile != null) {
                _objWaveFile.Dispose();
                _objWaveFile = null;
            }
        }
        
        /// <summary>
        /// Makes a numbered backup of every recording for the user and product. Each non-temp WAV
        /// is copied to name_TempFile_N.wav, where N is one more than the highest existing version.
        /// Example: with a_TempFile_1.wav and a_TempFile_3.wav present, a.wav is copied to
        /// a_TempFile_4.wav. The file list is taken once, so copies made in this pass are not
        /// themselves copied.
        /// </summary>
        private void CreateTempFiles(string strProductID) {            
            string strProductsDataPath = string.Empty;
            // Read-only mode keeps recordings under the common documents NFR folder, which
            // DeleteAudioFolder removes. Other modes use the configured session data path.
            if (Config.ReadOnlyMode) {                                              
                strProductsDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\NFR\\";
            }
            else {
                strProductsDataPath = Config.ProductSessionDataPath;
            }

            if (!Directory.Exists(strProductsDataPath + strProductID + "\\UserData\\" + LoginVM.Instance.UserName + "\\AudioRecordings\\")) {
                Directory.CreateDirectory(strProductsDataPath + strProductID + "\\UserData\\" + LoginVM.Instance.UserName + "\\AudioRecordings\\");
            }

            DirectoryInfo dir = new DirectoryInfo(strProductsDataPath + strProductID + "\\UserData\\" + LoginVM.Instance.UserName + "\\AudioRecordings\\");
            System.IO.FileInfo[] files = dir.GetFiles();
            foreach (System.IO.FileInfo fileInfo in files) {
                if (!Path.GetFileNameWithoutExtension(fileInfo.FullName).Contains("_TempFile_")) {
                    try {
                        int iVersion = 0;
                        foreach (System.IO.FileInfo tempFileInfo in files) {
                            // Ordinal StartsWith on "name_TempFile_" keeps a.wav from counting the
                            // versions of ab.wav. An "ab_TempFile_2" name does not start with
                            // "a_TempFile_".
                            bool bMatchFileName = Path.GetFileNameWithoutExtension(tempFileInfo.FullName).StartsWith(Path.GetFileNameWithoutExtension(fileInfo.FullName) + "_TempFile_", StringComparison.Ordinal);
                            if (Path.GetFileNameWithoutExtension(tempFileInfo.FullName).Contains("_TempFile_")) {
                                if (bMatchFileName) {
                                    // Parses the text after the prefix as the version number. A
                                    // non-numeric suffix throws, and the empty catch then skips
                                    // backing up this file in this pass.
                                    iVersion = Math.Max(iVersion, Convert.ToInt32(Path.GetFileNameWithoutExtension(tempFileInfo.FullName).Substring(Path.GetFileNameWithoutExtension(fileInfo.FullName).Length + "_TempFile_".Length)));
                                }
                            }
                        }
                        // Replace changes every lowercase ".wav" in the full path. A name without
                        // one maps onto itself, and File.Copy throws without overwrite, so that
                        // file is silently skipped.
                        File.Copy(fileInfo.FullName, fileInfo.FullName.Replace(".wav", "_TempFile_" + (++iVersion) + ".wav"));
                    }
                    catch {
                    }
                }
            }
        }

        /// <summary>
        /// Removes every _TempFile_ copy from the configured session path only, not from the
        /// read-only NFR folder. A failed delete skips just that file. Other errors, such as a
        /// failed directory listing, are logged.
        /// </summary>
        private void DeleteTempFiles(string strProductID) {
            try {                
                if (Directory.Exists(Config.ProductSessionDataPath + strProductID + "\\UserData\\" + LoginVM.Instance.UserName + "\\AudioRecordings\\")) {
                    DirectoryInfo dir = new DirectoryInfo(Config.ProductSessionDataPath + strProductID + "\\UserData\\" + LoginVM.Instance.UserName + "\\AudioRecordings\\");
                    System.IO.FileInfo[] files = dir.GetFiles();
                    foreach (System.IO.FileInfo fileInfo in files) {
                        if (Path.GetFileNameWithoutExtension(fileInfo.FullName).Contains("_TempFile_")) {
                            try {
                                File.Delete(fileInfo.FullName);
                            }
                            catch {
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                HandleException.ExceptionLogging(Config.LogFile, "ProductResourcesManager : DeleteTempFiles() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Loads the rows of table AnnotationFilesData that FetchProductResourceData returns for
        /// this product and user with the argument "false". When the network is up, each row
        /// becomes a ProductResource keyed "1", "2", … in row order. Because SyncProductResources
        /// creates an empty table just before this call, the keys start at 1. A duplicate key, a
        /// missing table or a null DataSet throws, and the exception is logged, leaving the rows
        /// handled so far queued.
        /// </summary>
        private void CheckProductResources() {
            try {                
                DataSet objDataSet = null;
                objDataSet = DatabaseManager.Instance.FetchProductResourceData(_strProductID, LoginVM.Instance.UserName, "false");
                _objDataRowCollection = objDataSet.Tables["AnnotationFilesData"].Rows;

                if (Network.IsAvailable) {                    
                    for (int i = 0; i < _objDataRowCollection.Count; i++) {
                        DataRow objDataRow = _objDataRowCollection[i];
                        ProductResource objProductResource = new ProductResource();
                        objProductResource.UserID = objDataRow["userID"].ToString().Trim();
                        objProductResource.ProductID = objDataRow["productID"].ToString().Trim();
                        objProductResource.PageTitle = objDataRow["pageTitle"].ToString().Trim();
                        objProductResource.ActionType = objDataRow["actionType"].ToString().Trim();
                        objProductResource.ResourceType = objDataRow["resourceType"].ToString().Trim();
                        objProductResource.FileLocalPath = objDataRow["fileLocalPath"].ToString().Trim();
                        objProductResource.ObjectID = objDataRow["objectID"].ToString().Trim();
                        string strKey = (i + 1).ToString();
                        _objHashtableToUploadResources.Add(strKey, objProductResource);
                    }
                }
            }
            catch (Exception ex) {
                HandleException.ExceptionLogging(Config.LogFile, "ProductResourcesManager : CheckProductResources() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Same as CheckProductResources for table AnnotationFilesDataTeacherSubmission, and it
        /// also copies HotSpotID and resourceStatus. Keys continue from the current count, so after
        /// three learner rows the first submission row gets "4". This keeps the numbering gap-free
        /// for UploadProductResources. The log label names CheckProductResources().
        /// </summary>
        private void CheckProductResourcesTeacherSubmission() {
            try {                
                DataSet objDataSet = null;
                objDataSet = DatabaseManager.Instance.FetchProductResourceTeacherSubmissionData(_strProductID, LoginVM.Instance.UserName, "false");
                _objDataRowCollection = objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows;

                if (Network.IsAvailable) {                    
                    for (int i = 0; i < _objDataRowCollection.Count; i++) {
                        DataRow objDataRow = _objDataRowCollection[i];
                        ProductResource objProductResource = new ProductResource();
                        objProductResource.UserID = objDataRow["userID"].ToString().Trim();
                        objProductResource.ProductID = objDataRow["productID"].ToString().Trim();
                        objProductResource.PageTitle = objDataRow["pageTitle"].ToString().Trim();
                        objProductResource.ActionType = objDataRow["actionType"].ToString().Trim();
                        objProductResource.ResourceType = objDataRow["resourceType"].ToString().Trim();
                        objProductResource.FileLocalPath = objDataRow["fileLocalPath"].ToString().Trim();
                        objProductResource.ObjectID = objDataRow["objectID"].ToString().Trim();
                        objProductResource.HotSpotID = objDataRow["HotSpotID"].ToString().Trim();
                        objProductResource.Status = objDataRow["resourceStatus"].ToString().Trim();
                        string strKey = (_objHashtableToUploadResources.Count + 1).ToString();
                        _objHashtableToUploadResources.Add(strKey, objProductResource);
                    }
                }
            }
            catch (Exception ex) {
                HandleException.ExceptionLogging(Config.LogFile, "ProductResourcesManager : CheckProductResources() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Walks the keys "1" to Count, which relies on the gap-free numbering from the two Check
        /// methods. A missing key yields null and throws at ActionType. Nothing catches it here, so
        /// the caller's catch handles it. ActionType is compared without regard to case: DELETE
        /// removes the resource from the server and any other value uploads it. Count is read once
        /// before the loop.
        /// </summary>
        private void UploadProductResources() {
            _iTotalProductResourcesUploaded = 0;
            ProductResource objProductResource = null;
            _iTotalProductResourcesToUpload = _objHashtableToUploadResources.Count;
            for (int i = 0; i < _iTotalProductResourcesToUpload; i++) {
                string strKey = (i + 1).ToString();
                objProductResource = (ProductResource)_objHashtableToUploadResources[strKey];
                if (objProductResource.ActionType.ToUpper().Equals("DELETE")) {
                    DeleteProductResourceFromServer(_objHashtableToUploadResources, strKey);
                }
                else {
                    UploadProductResourceOnServer(_objHashtableToUploadResources, strKey);
                }
                objProductResource = null;
            }
        }
        
        /// <summary>
        /// Picks the next step once rows are queued. Any queued rows with the network up are
        /// uploaded. Otherwise, a non-null product with the network up asks the server for learner
        /// resource info (bGetProductResources true) or teacher-submission info (false). The server
        /// calls use _objProductViewModel, which both callers set to objProductVM beforehand.
        /// </summary>
        private void CheckForUplaodProcess(ProductViewModel objProductVM, bool bGetProductResources) {
            // upload process
            if (_objHashtableToUploadResources.Count > 0 && Network.IsAvailable) {                
                UploadProductResources();
            }
            else if ((objProductVM != null) && Network.IsAvailable && bGetProductResources) {                
                ServiceManager.Instance.GetProductResourcesInfo(_objProductViewModel.ID, LoginVM.Instance.Token);
            }
            else if ((objProductVM != null) && Network.IsAvailable && !bGetProductResources) {
                ServiceManager.Instance.GetProductResourcesSubmitToTeacherInfo(_objProductViewModel.ID, LoginVM.Instance.Token, LoginVM.Instance.UserName);
            }
            else if (objProductVM == null) {
                // A null product, online or offline, cleans up temp copies and unblocks with true.
                DeleteTempFiles(_strProductID);                
                UnblockReaderUI(true);
            }
            else if (objProductVM != null) {
                // Reached only with a non-null product while offline, so the JSON is built locally
                // from stored data.
                PrepareJSON();
                UnblockReaderUI(false);
            }
        }

        /// <summary>
        /// Maps an action, ignoring case, to the status word sent back in diagMessage. An unknown
        /// action gives an empty string. A null action throws, which PlayPauseAudio turns into a
        /// 404 response.
        /// </summary>
        private string ResponseMessage(string strAction) {
            string strMessage = string.Empty;
            if (strAction.ToLower().Equals("play")) {
                strMessage = "playing";
            }
            else if (strAction.ToLower().Equals("pause")) {
                strMessage = "paused";
            }
            else if (strAction.ToLower().Equals("replay")) {
                strMessage = "replaying";
            }
            else if (strAction.ToLower().Equals("stop")) {
                strMessage = "stopped";
            }
            else if (strAction.ToLower().Equals("end")) {
                strMessage = "ended";
            }
            else if (strAction.ToLower().Equals("reset")) {
                strMessage = "reset";
            }
            else if (strAction.ToLower().Equals("stopcurrent")) {
                strMessage = "stopcurrent";
            }
            return strMessage;
        }
		
        /// <summary>
        /// Applies a playback action on the application dispatcher with a synchronous Invoke,
        /// because MediaPlayer belongs to the UI thread. An exception inside the action comes back
        /// through Invoke and marks the call as failed. An unknown action changes nothing and still
        /// reports 200 with an empty message.
        /// </summary>
        private void PlayPauseAudio(string strFile, string strAction, string strResponseFunction) {
            bool bStatus = true;
            string strMessage = string.Empty;
            try {
                strMessage = this.ResponseMessage(strAction);                
                System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                 new Action(() => {
                     switch (strAction.ToLower()) {
                         case "play":
                         case "reset":
                             // play and reset behave the same. Any current player has MediaEnded
                             // unhooked before closing, so it cannot trigger OnPlayComplete. An
                             // empty strFile leaves no player afterwards, which makes reset with
                             // no file a plain stop.
                             if (objMediaPlayer != null) {
                                 objMediaPlayer.MediaEnded -= new EventHandler(background_MediaEnded);
                                 objMediaPlayer.Close();
                                 objMediaPlayer = null;
                             }
                             if (!String.IsNullOrEmpty(strFile)) {
                                 objMediaPlayer = new MediaPlayer();
                                 objMediaPlayer.Open(new Uri(strFile));                                 
                                 objMediaPlayer.Play();

                                 objMediaPlayer.MediaEnded += new EventHandler(background_MediaEnded);
                             }
                             break;
                         case "replay":
                             if (objMediaPlayer != null) {
                                 objMediaPlayer.Play();
                                 // Resumes the existing player. The removal before the add leaves
                                 // exactly one MediaEnded subscription, even if one already
                                 // existed.
                                 objMediaPlayer.MediaEnded -= new EventHandler(background_MediaEnded);
                                 objMediaPlayer.MediaEnded += new EventHandler(background_MediaEnded);
                             }
                             break;
                         case "pause":
                             if (objMediaPlayer != null) {
                                 objMediaPlayer.Pause();
                                 // A paused player is unhooked so it cannot trigger end handling.
                                 // replay hooks it up again.
                                 objMediaPlayer.MediaEnded -= new EventHandler(background_MediaEnded);
                             }
                             break;
                         case "stopcurrent":
                         case "end":
                         case "stop":
                             {
                                 if (objMediaPlayer != null) {
                                     // Clearing the type first makes any later OnPlayComplete do
                                     // nothing until a new type is set. The OnPlayComplete path
                                     // itself ends up here through "end".
                                     _iPlayAudioResourceType = 0;
                                     objMediaPlayer.Stop();
                                     objMediaPlayer.MediaEnded -= new EventHandler(background_MediaEnded);
                                     objMediaPlayer.Close();
                                     objMediaPlayer = null;
                                 }
                             }
                             break;
                     }
                 }));
            }
            catch (Exception) {
                bStatus = false;
            }
            finally {
                // Runs in finally so the reader gets a status even after a failure: 200 with the
                // status word, or 404 with Failure. The JSON is built by concatenation. strMessage
                // is always one of the fixed words from ResponseMessage or empty.
                if (!String.IsNullOrEmpty(strResponseFunction)) {
                    EventHandler<ReaderResponseEventArgs> handler = this.InvokeReaderMethodWithProductResourceData;
                    if (handler != null) {
                        ReaderResponseEventArgs args = new ReaderResponseEventArgs();
                        if (bStatus) {
                            args.Data = "{\"object\":{\"code\":200,\"diagMessage\":\"" + strMessage + "\"}}";
                        }
                        else {
                            args.Data = "{\"object\":{\"code\":404,\"diagMessage\":\"Failure\"}}";
                        }
                        args.ResponseFunction = strResponseFunction;
                        handler(this, args);
                    }
                }
                strFile = string.Empty;
                strAction = string.Empty;
                strResponseFunction = string.Empty;
            }
        }

        /// <summary>
        /// Raised by MediaPlayer when the current file finishes playing.
        /// </summary>
        private void background_MediaEnded(object sender, EventArgs e) {
            OnPlayComplete();
        }
        
        /// <summary>
        /// The values 1 and 2 of _iPlayAudioResourceType each select the response function named
        /// for that recording kind. Any other value sends nothing. The "end" action closes the
        /// player and resets the type to 0, so one finish produces one response.
        /// </summary>
        private void OnPlayComplete() {
            if (_iPlayAudioResourceType.Equals(1)) {
                this.PlayPauseAudio("", "end", "sapphirePageLevelManipulateRecording");
            }
            else if (_iPlayAudioResourceType.Equals(2)) {
                this.PlayPauseAudio("", "end", "sapphireSubmittedManipulateRecording");
            }
        }

        /// <summary>
        /// Recursively removes the read-only NFR folder that CreateTempFiles uses in that mode. Any
        /// failure is ignored.
        /// </summary>
        private void DeleteAudioFolder() {
            try {
                if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\NFR")) {
                    Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\NFR", true);
                }
            }
            catch {                
            }
        }

        /// <summary>
        /// A null objProductVM leads to temp-file cleanup and UnblockReaderUI(true). A non-null one
        /// leads to server requests or PrepareJSON with UnblockReaderUI(false).
        /// </summary>
        public void SyncProductResources(string strProductID, ProductViewModel objProductVM) {
            try {
                // Read-only modes never sync. Both read-only paths delete the NFR folder and
                // return. With a product, only the IDs are stored and the UI is not unblocked
                // here.
                if (Config.ReadOnlyMode || Config.ReadOnlyModeDebug) {
                    if (objProductVM == null) {
                        UnblockReaderUI(true);
                        DeleteAudioFolder();
                        return;
                    }
                }

                if (Config.ReadOnlyMode || Config.ReadOnlyModeDebug) {
                    if (objProductVM != null) {
                        _strProductID = strProductID;
                        _objProductViewModel = objProductVM;
                        DeleteAudioFolder();
                        return;
                    }
                }
                

                // Re-arms SendProductResourcesData so this sync's payloads can be forwarded once.
                _bProductResourcesDataSent = false;
                if (Config.SyncProductResources || Config.SyncProductResourcesTeacherSubmission) {
                    // Blocks the UI only when some sync is on. The unblock later comes from
                    // SendProductResourcesData or from a CheckForUplaodProcess branch.
                    MReadManager.Instance.BlockReaderUI();
                }

                // A fresh, empty table keeps the Check methods' keys starting at "1". The upload
                // helpers receive the table as an argument. The field is cleared on the normal
                // exit below.
                _objHashtableToUploadResources = new Hashtable();
                bool isLearner = (LoginVM.Instance.UserTypeInJSON.Equals("LEARNER") || LoginVM.Instance.UserTypeInJSON.Equals("IND_LEARNER") || LoginVM.Instance.UserTypeInJSON.Equals("IND_USER"));
                // Learners with resource sync queue their own rows, plus submission rows when that
                // sync is also on, then request learner resource info. Other users with submission
                // sync queue only submission rows and request submission info.
                if (isLearner && Config.SyncProductResources) {
                    _strProductID = strProductID;

                    _objProductViewModel = objProductVM;
                    CheckProductResources();
                    if (Config.SyncProductResourcesTeacherSubmission) {
                        CheckProductResourcesTeacherSubmission();
                    }
                    CheckForUplaodProcess(objProductVM, true);
                }
                else if (Config.SyncProductResourcesTeacherSubmission) {
                    _strProductID = strProductID;

                    _objProductViewModel = objProductVM;
                    CheckProductResourcesTeacherSubmission();
                    CheckForUplaodProcess(objProductVM, false);
                }
                else if (objProductVM == null) {
                    // This branch does not assign _strProductID, so the cleanup targets the
                    // product ID stored by an earlier call, not strProductID.
                    DeleteTempFiles(_strProductID);                    
                    UnblockReaderUI(true);
                }
                else if (objProductVM != null) {
                    _strProductID = strProductID;
                    _objProductViewModel = objProductVM;
                    PrepareJSON();
                    UnblockReaderUI(false);
                }
                _objHashtableToUploadResources = null;
            }
            catch (Exception ex) {
                // Unblocks the same way the normal branches would, so the reader is not left
                // blocked after a failure. The field reset on the normal exit is skipped on this
                // path.
                if ((objProductVM == null) && !Config.ReadOnlyMode) {
                    DeleteTempFiles(_strProductID);                    
                    UnblockReaderUI(true);
                }
                else if ((objProductVM != null) && !Config.ReadOnlyMode) {
                    UnblockReaderUI(false);
                }
                HandleException.ExceptionLogging(Config.LogFile, "ProductResourcesManager : SyncProductResources() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }
    }
}
