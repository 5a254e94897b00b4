/*
 * Downloads a URL to a file on a background thread and reports back through two events raised via
 * the captured SynchronizationContext. DowloadFileAsync resets the cancel flag and starts
 * Download. Download makes one HTTP request per attempt, asking for a byte range when a partial
 * file exists, and hands the response to ReadResponse. ReadResponse copies the body to disk and
 * throttles progress events. CancelAsync shares the cancelDownload flag and the current request
 * with the worker, aborting the request so that a blocked read ends. Every path out of Download's
 * loop ends with one DownloadCompleted.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using evranex.com.magic.config;
using evranex.com.utils;

namespace evranex.com.magic.vo
{
    /// <summary>Downloads a file on a worker thread; a resumed download appends to the partial file (HTTP Range).</summary>
    public class DownloadFileAsyncExtended
    {
        #region Members
        /// <summary>How often DownloadProgressChanged is raised while bytes arrive.</summary>
        public enum UpdateFrequency { Quick, BUFFER_100KB, EVERY_MB, ByInterval, ALERT_ON_TIME }

        /// <summary>Raised with the bytes received so far (partial file included) and the whole file size.</summary>
        public event EventHandler<FileDownloadProgressChangedEventArgs> DownloadProgressChanged;
        /// <summary>Raised once when the download ends: whole, cancelled or failed (ErrorMessage set).</summary>
        public event EventHandler<FileDownloadCompletedEventArgs> DownloadCompleted;

        /// <summary>How often progress is reported.</summary>
        public UpdateFrequency ProgressUpdateFrequency { get; set; }
        /// <summary>True once CancelAsync() stopped the current download.</summary>
        public bool cancelDownload;

        /// <summary>
        /// Captured when the object is constructed, so events go to the constructing thread's
        /// context, not the worker's.
        /// </summary>
        private readonly SynchronizationContext _objContext = SynchronizationContext.Current;
        private HttpWebRequest _objRequest;
        #endregion

        #region Methods
        /// <summary>Starts the download; bResume keeps a partial file, bCreateDirectory (unless false) creates the target folder, iRetries resumes after a failure.</summary>
        public void DowloadFileAsync(string strURL, string strFilePath, object objUserToken, bool bResume, bool bCreateDirectory = true,
                                     int iRetries = 0, NetworkCredential objCredential = null)
        {
            // Reset here so that a client cancelled earlier can start a new download.
            cancelDownload = false;
            // Background thread, so an unfinished download does not keep the process alive.
            new Thread(() => Download(strURL, strFilePath, objUserToken, bResume, bCreateDirectory, iRetries, objCredential)) { IsBackground = true }.Start();
        }

        /// <summary>Stops the current download; DownloadCompleted follows with the partial size.</summary>
        public void CancelAsync()
        {
            cancelDownload = true;
            // Read into a local because the worker may set _objRequest to null between the check
            // and Abort. Aborting makes a pending GetResponse or Read throw, and the worker's
            // catch then sees cancelDownload.
            HttpWebRequest objRequest = _objRequest;
            if (objRequest != null)
                objRequest.Abort();
        }

        private void Download(string strURL, string strFilePath, object objUserToken, bool bResume, bool bCreateDirectory, int iRetries, NetworkCredential objCredential)
        {
            long lReceived = 0, lTotal = 0;
            string strError = null;
            // One pass per attempt; only a failure with retries left loops again. Example: with
            // iRetries 2 there are at most 3 attempts.
            for (int iAttempt = 0; ; iAttempt++)
            {
                try
                {
                    if (bCreateDirectory && !string.IsNullOrEmpty(Path.GetDirectoryName(strFilePath)))
                        Directory.CreateDirectory(Path.GetDirectoryName(strFilePath));
                    // From the second attempt on, the partial file is always reused, even when
                    // bResume is false, so a retry resumes instead of restarting.
                    long lExisting = (bResume || iAttempt > 0) && File.Exists(strFilePath) ? new FileInfo(strFilePath).Length : 0;
                    HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(strURL);
                    if (objCredential != null)
                        objRequest.Credentials = objCredential;
                    if (lExisting > 0)
                        objRequest.AddRange(lExisting);
                    // Stored before the cancel check, so a CancelAsync arriving after this line
                    // can abort it. A cancel that came earlier, while the field was still null, is
                    // caught by the check below.
                    _objRequest = objRequest;
                    if (cancelDownload)
                        break;
                    HttpWebResponse objResponse;
                    try
                    {
                        objResponse = (HttpWebResponse)objRequest.GetResponse();
                    }
                    catch (WebException ex) when (lExisting > 0 && (ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        lReceived = lTotal = lExisting;   // the partial file is already whole
                        break;
                    }
                    using (objResponse)
                    {
                        // A server that ignores the range answers 200, so the file is rewritten
                        // from zero. Example: 4000 bytes on disk and a 206 with ContentLength 6000
                        // give lReceived 4000 and lTotal 10000.
                        bool bAppend = objResponse.StatusCode == HttpStatusCode.PartialContent;
                        lReceived = bAppend ? lExisting : 0;
                        // A negative ContentLength (unknown) leaves lTotal 0, which RaiseProgress
                        // receives as is.
                        lTotal = objResponse.ContentLength < 0 ? 0 : lReceived + objResponse.ContentLength;
                        ReadResponse(objResponse, strFilePath, bAppend, objUserToken, ref lReceived, lTotal);
                    }
                    // With an unknown length, a finished download reports its received size as the
                    // total. A cancelled one keeps 0, so no final progress is raised.
                    if (!cancelDownload && lTotal == 0)
                        lTotal = lReceived;
                    break;
                }
                catch (Exception ex)
                {
                    // An abort from CancelAsync ends up here; the loop ends with no ErrorMessage,
                    // so completion looks like a success with a partial size.
                    if (cancelDownload)
                        break;
                    if (iAttempt < iRetries)
                        continue;
                    strError = ex.Message;
                    HandleException.ExceptionLogging(Config.LogFile, "DownloadFileAsyncExtended :: Download() " + ex.Message, ex.StackTrace, Config.WriteLog);
                    break;
                }
            }
            _objRequest = null;
            // One last progress event precedes DownloadCompleted whenever a total is known,
            // including after a failure on a later attempt.
            if (lTotal > 0)
                RaiseProgress(objUserToken, lReceived, lTotal);
            Raise(() => DownloadCompleted?.Invoke(this, new FileDownloadCompletedEventArgs { userToken = objUserToken, ErrorMessage = strError }));
        }

        private void ReadResponse(HttpWebResponse objResponse, string strFilePath, bool bAppend, object objUserToken, ref long lReceived, long lTotal)
        {
            // Quick gives step 0 and interval 0, so every read reports. BUFFER_100KB with full
            // 16384-byte reads reports on every seventh read (114688 ≥ 102400).
            long lStep = ProgressUpdateFrequency == UpdateFrequency.BUFFER_100KB ? 102400 : ProgressUpdateFrequency == UpdateFrequency.EVERY_MB ? 1048576 : 0;
            int iInterval = ProgressUpdateFrequency == UpdateFrequency.ByInterval ? 500 : ProgressUpdateFrequency == UpdateFrequency.ALERT_ON_TIME ? 1000 : 0;
            // Counted from the resume point, so the first step of a resumed download is measured
            // from the bytes already on disk.
            long lLastReported = lReceived;
            DateTime dtLastReported = DateTime.Now;
            byte[] buffer = new byte[16384];
            using (Stream objInput = objResponse.GetResponseStream())
            using (FileStream objOutput = new FileStream(strFilePath, bAppend ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                int iRead;
                while (!cancelDownload && (iRead = objInput.Read(buffer, 0, buffer.Length)) > 0)
                {
                    objOutput.Write(buffer, 0, iRead);
                    lReceived += iRead;
                    // Both limits must be met. Each mode sets at most one of them, leaving the
                    // other at 0, which always passes.
                    if (lReceived - lLastReported >= lStep && (DateTime.Now - dtLastReported).TotalMilliseconds >= iInterval)
                    {
                        lLastReported = lReceived;
                        dtLastReported = DateTime.Now;
                        RaiseProgress(objUserToken, lReceived, lTotal);
                    }
                }
            }
        }

        private void RaiseProgress(object objUserToken, long lReceived, long lTotal)
        {
            Raise(() => DownloadProgressChanged?.Invoke(this, new FileDownloadProgressChangedEventArgs { userToken = objUserToken, BytesReceived = lReceived, TotalBytesToReceive = lTotal }));
        }

        /// <summary>Raises an event on the thread that created this client when it had a SynchronizationContext, else here.</summary>
        private void Raise(Action objRaise)
        {
            CommonUtil.RunOn(_objContext, objRaise);
        }
        #endregion
    }
}
