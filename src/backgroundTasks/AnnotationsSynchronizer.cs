using System;
using System.Threading;
using evranex.com.magic.config;
using evranex.com.magic.vm;
using evranex.com.utils;

namespace evranex.com.magic.backgroundTasks
{
    /// <summary>Runs AnnotationsManager's upload of unsynchronised annotations on a worker thread.</summary>
    public class AnnotationsSynchronizer
    {
        private static AnnotationsSynchronizer _objInstance;

        /// <summary>The single instance.</summary>
        public static AnnotationsSynchronizer Instance
        {
            get { return _objInstance ?? (_objInstance = new AnnotationsSynchronizer()); }
        }

        /// <summary>Calls AnnotationsManager.AutoSunchronizeAnnotationDataWithServer, then calls back with a string (on the caller's thread context when it had one).</summary>
        public void StartTask(object objTask, Action<object> objCallback)
        {
            SynchronizationContext objContext = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    AnnotationsManager.Instance.AutoSunchronizeAnnotationDataWithServer();
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "AnnotationsSynchronizer :: StartTask() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
                if (objCallback == null)
                    return;
                CommonUtil.RunOn(objContext, () => objCallback("AnnotationsSynchronizer"));
            });
        }
    }
}
