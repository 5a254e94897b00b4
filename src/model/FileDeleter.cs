using System;
using System.IO;
using System.Net;
using System.Threading;
using evranex.com.magic.config;
using evranex.com.utils;

namespace evranex.com.magic.model
{
    /// <summary>Asks the server to delete an uploaded recording (POST to its delete URL) and removes the local copy.</summary>
    public class FileDeleter
    {
        #region Members
        /// <summary>Raised when the server deleted the file.</summary>
        public event EventHandler DeleteComplete;
        /// <summary>Raised when the server could not be reached or refused.</summary>
        public event EventHandler DeleteError;

        /// <summary>Server id of the recording.</summary>
        public string ObjectID { get; private set; }
        /// <summary>Hot spot of a teacher submission; empty for a page-level recording.</summary>
        public string HotSpotID { get; private set; }
        /// <summary>"1" page-level recording, "2" teacher submission.</summary>
        public string ResourceType { get; private set; }
        /// <summary>Product the recording belongs to.</summary>
        public string ProductID { get; private set; }

        private readonly string _strURL;
        private readonly string _strLocalFilePath;
        /// <summary>
        /// Captured at construction, so results go back to the creating thread; it is null on
        /// threads without a context.
        /// </summary>
        private readonly SynchronizationContext _objContext = SynchronizationContext.Current;
        #endregion

        /// <summary>Prepares the delete of one recording.</summary>
        public FileDeleter(string strURL, string strObjectID, string strHotSpotID, string strResourceType, string strLocalFilePath, string strProductID)
        {
            _strURL = strURL;
            ObjectID = strObjectID;
            HotSpotID = strHotSpotID ?? string.Empty;
            ResourceType = strResourceType;
            _strLocalFilePath = strLocalFilePath;
            ProductID = strProductID;
        }

        /// <summary>Starts the delete; DeleteComplete or DeleteError follows on the creating thread's context when it had one.</summary>
        public void DeleteFile()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                // Starts as the error event. It becomes the complete event only after both the
                // server call and the local delete succeed, so a failed local delete also reports
                // DeleteError.
                EventHandler objResult = DeleteError;
                try
                {
                    HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(_strURL);
                    objRequest.Method = "POST";
                    // A POST with no body; GetResponse() throws WebException on error status
                    // codes, which lands in the catch.
                    objRequest.ContentLength = 0;
                    // Disposing the response releases the connection; its content is not needed.
                    using (objRequest.GetResponse())
                    {
                    }
                    if (File.Exists(_strLocalFilePath))
                        File.Delete(_strLocalFilePath);
                    objResult = DeleteComplete;
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "FileDeleter :: DeleteFile() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
                // With no subscriber on the chosen event, nothing is raised.
                if (objResult == null)
                    return;
                CommonUtil.RunOn(_objContext, () => objResult(this, EventArgs.Empty));
            });
        }
    }
}
