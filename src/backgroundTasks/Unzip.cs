using System;
using System.IO;
using System.Threading;
using evranex.com.magic.config;
using evranex.com.magic.vo.backgroundTasks;
using evranex.com.utils;
using Ionic.Zip;

namespace evranex.com.magic.backgroundTasks
{
    /// <summary>Extracts a zip file on a worker thread.</summary>
    public class Unzip
    {
        private readonly SynchronizationContext _objContext = SynchronizationContext.Current;

        /// <summary>Extracts ZipFilePath into UnzipPath (overwriting), deletes the zip when asked and it succeeded, then calls back (on the creating thread's context when it had one).</summary>
        public void StartTask(UnzipTaskVO objTask, Action objCallback)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    using (ZipFile objZip = ZipFile.Read(objTask.ZipFilePath))
                    {
                        objZip.ExtractAll(objTask.UnzipPath, ExtractExistingFileAction.OverwriteSilently);
                    }
                    if (objTask.DeleteZipAfterExtraction)
                        File.Delete(objTask.ZipFilePath);
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "Unzip :: StartTask() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
                if (objCallback == null)
                    return;
                CommonUtil.RunOn(_objContext, objCallback);
            });
        }
    }
}
