/*
 * Exposes the desktop view models to the reader's script: the class is COM-visible, so a
 * WebBrowser can hand it to JavaScript, and each public method passes its arguments unchanged to
 * one singleton manager or view model. Only FetchAutoBookMarkInfo and AudioPath hand a value
 * straight back to the script; every other call returns nothing, so any answer has to come back
 * later through the managers' events. The one piece of state, the current book id, is filled by a
 * LaunchBookEvent handler attached in the constructor and read by CloseBook, so a bridge built
 * after a book was launched passes null to the sync until the next launch.
 */
using System.Runtime.InteropServices;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.vm;
using evranex.com.magic.vm.Analytics;
using evranex.com.magic.vm.externalComponents;

namespace evranex.com.magic.view
{
    /// <summary>
    /// The browser's ObjectForScripting (window.external): hands the reader's and web pages' calls (JSON strings) to the view
    /// models; their replies come back through the events MainWindow forwards with InvokeScript.
    /// </summary>
    [ComVisible(true)]
    public class ReaderBridge
    {
        #region Fields
        /// <summary>
        /// Last id sent by MReadManager's LaunchBookEvent; each launch overwrites it and nothing
        /// clears it, so after a book is closed and before another opens it still holds the closed
        /// book's id.
        /// </summary>
        private string _strBookID;
        #endregion

        #region Constructor
        /// <summary>Remembers the book MReadManager opens: its recordings are synced when the reader closes it.</summary>
        public ReaderBridge() { MReadManager.Instance.LaunchBookEvent += (s, e) => _strBookID = e.ID; }
        #endregion

        #region Annotations
        /// <summary>
        /// The annotation calls pass the script's string through untouched; any parsing or checking
        /// of it happens in AnnotationsManager, and only FetchAutoBookMarkInfo's return value
        /// reaches the script directly.
        /// </summary>
        public void SaveDataInProductsInfoTable(string strData) { AnnotationsManager.Instance.SaveDataInProductsInfoTable(strData); }
        public void UpdateDataInProductsInfoTable(string strData) { AnnotationsManager.Instance.UpdateDataInProductsInfoTable(strData); }
        public void FetchDataFromProductsInfoTable(string strData) { AnnotationsManager.Instance.FetchDataFromProductsInfoTable(strData); }
        public string FetchAutoBookMarkInfo(string strData) { return AnnotationsManager.Instance.FetchAutoBookMarkInfo(strData); }
        #endregion

        #region Product resources (audio recordings)
        /// <summary>
        /// Recording and playback requests likewise reach ProductResourcesManager as the raw JSON
        /// text, one call per script call, with nothing queued or checked here.
        /// </summary>
        public void GetProductResourcesData(string strData) { ProductResourcesManager.Instance.GetProductResourcesData(strData); }
        public void GetResourceTypeData(string strData) { ProductResourcesManager.Instance.GetResourceTypeData(strData); }
        public void StartRecording(string strData) { ProductResourcesManager.Instance.StartRecording(strData); }
        public void StopRecording(string strData) { ProductResourcesManager.Instance.StopRecording(strData); }
        public void PlayPauseReplayStopAudio(string strData) { ProductResourcesManager.Instance.PlayPauseReplayStopAudio(strData); }
        public void DeleteResourceFile(string strData) { ProductResourcesManager.Instance.DeleteResourceFile(strData); }
        public void FindAudioDuration(string strData) { ProductResourcesManager.Instance.FindAudioDuration(strData); }
        public void UpdateResourceSubmitStatus(string strData) { ProductResourcesManager.Instance.UpdateResourceSubmitStatus(strData); }
        #endregion

        #region Text to speech
        public void PlaySpeech(string strData) { TextToSpeech.Instance.PlaySpeech(strData); }
        /// <summary>
        /// These three take no arguments, so the script cannot name the speech they act on; that
        /// rests with TextToSpeech's own state.
        /// </summary>
        public void PauseSpeech() { TextToSpeech.Instance.PauseSpeech(); }
        public void ResumeSpeech() { TextToSpeech.Instance.ResumeSpeech(); }
        public void StopSpeech() { TextToSpeech.Instance.StopSpeech(); }
        public void ReadText(string strText) { TextToSpeech.Instance.ReadText(strText); }
        public void StopReading() { TextToSpeech.Instance.StopReading(); }
        #endregion

        #region Analytics, products, recorder
        public void AddTransactionData(string strData, string strAdditionalInfo) { AnalyticsManager.Instance.AddTransactionData(strData, strAdditionalInfo); }
        public void LaunchPage(string strID, string strPageNo) { ProductsViewModel.Instance.LaunchPage(strID, strPageNo); }
        public void OpenInkPad(string strID, string strTitle) { ProductsViewModel.Instance.OpenInkPad(strID, strTitle); }
        /// <summary>
        /// The six strings go on by position, so the script must send them in this order; none of
        /// them is checked here.
        /// </summary>
        public void PerformAction(string strMappingName, string strActionType, string strID, string strEntityID, string strTitle, string strObjectID) { ActionableObjectManager.Instance.PerformAction(strMappingName, strActionType, strID, strEntityID, strTitle, strObjectID); }
        public void ShowRecorder(string strAssignmentID) { MainViewModel.Instance.RecordAudioVM.ShowRecorder(strAssignmentID); }
        /// <summary>
        /// RecordAudioVM is read from MainViewModel on each call, so this reaches whichever
        /// recorder view model is set at that moment.
        /// </summary>
        public void PlayAttachedAudio(string strAudioFilePath) { MainViewModel.Instance.RecordAudioVM.PlayAttachedAudio(strAudioFilePath); }
        /// <summary>The audio player page's file: the one AudioManager decrypted.</summary>
        public string AudioPath() { return AudioManager.Instance.AudioPath; }
        /// <summary>Closes the reader: syncs the book's recordings; their UnblockUI (CloseBrowser) returns to the library.</summary>
        public void CloseBook() { ProductResourcesManager.Instance.SyncProductResources(_strBookID, null); }
        #endregion
    }
}
