using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using evranex.com.magic.config;
using evranex.com.utils;

namespace evranex.com.magic.model
{
    /// <summary>Uploads a file to a URL as a multipart/form-data POST (part "file") on a worker thread.</summary>
    public class FileUploader
    {
        #region Members
        /// <summary>Raised when the server accepted the file (HTTP 2xx).</summary>
        public event EventHandler UploadComplete;
        /// <summary>Raised when the file could not be read or the server refused it.</summary>
        public event EventHandler UploadError;

        /// <summary>The caller's table of pending uploads.</summary>
        public Hashtable Data { get; private set; }
        /// <summary>The key of this upload in Data.</summary>
        public string Key { get; private set; }

        private readonly string _strURL;
        private readonly string _strFilePath;
        private readonly string _strContentType;
        /// <summary>
        /// Captured when the uploader is constructed, so the events go to the creating thread's
        /// context, not the context of the thread that calls Upload().
        /// </summary>
        private readonly SynchronizationContext _objContext = SynchronizationContext.Current;
        #endregion

        /// <summary>Prepares the upload of strFilePath to strURL with the given content type.</summary>
        public FileUploader(string strURL, string strFilePath, string strContentType, Hashtable objData, string strKey)
        {
            _strURL = strURL;
            _strFilePath = strFilePath;
            _strContentType = strContentType;
            Data = objData;
            Key = strKey;
        }

        /// <summary>Starts the upload; UploadComplete or UploadError follows on the creating thread's context when it had one.</summary>
        public void Upload()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                // Starts as the error handler, so any exception before the response is read
                // reports UploadError. The handler list is read once here, so subscribers added
                // later miss this upload.
                EventHandler objResult = UploadError;
                try
                {
                    // A fresh random boundary per upload makes it unlikely to occur inside the
                    // file bytes, which would cut the part short.
                    string strBoundary = "----" + Guid.NewGuid().ToString("N");
                    byte[] bHead = Encoding.UTF8.GetBytes("--" + strBoundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" +
                                                          Path.GetFileName(_strFilePath) + "\"\r\nContent-Type: " + _strContentType + "\r\n\r\n");
                    byte[] bTail = Encoding.UTF8.GetBytes("\r\n--" + strBoundary + "--\r\n");
                    // The whole file is held in memory; a missing or locked file throws here and
                    // ends as UploadError.
                    byte[] bFile = File.ReadAllBytes(_strFilePath);

                    HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(_strURL);
                    objRequest.Method = "POST";
                    objRequest.ContentType = "multipart/form-data; boundary=" + strBoundary;
                    // Must equal exactly the bytes written below: head plus file plus tail.
                    objRequest.ContentLength = bHead.Length + bFile.Length + bTail.Length;
                    using (Stream objStream = objRequest.GetRequestStream())
                    {
                        objStream.Write(bHead, 0, bHead.Length);
                        objStream.Write(bFile, 0, bFile.Length);
                        objStream.Write(bTail, 0, bTail.Length);
                    }
                    // HttpWebRequest throws a WebException for non-2xx statuses, so reaching this
                    // line means the server accepted the file.
                    using (objRequest.GetResponse())
                    {
                        objResult = UploadComplete;
                    }
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "FileUploader :: Upload() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
                // No subscriber for the chosen outcome: nothing is raised.
                if (objResult == null)
                    return;
                CommonUtil.RunOn(_objContext, () => objResult(this, EventArgs.Empty));
            });
        }
    }
}
