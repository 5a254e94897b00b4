using System;
using System.IO;

namespace evranex.com.utils
{
    /// <summary>Writes errors to the program's log file.</summary>
    public static class HandleException
    {
        #region Variables

        private static readonly object _objLock = new object();

        #endregion

        #region Public Methods

        /// <summary>Appends a dated line with the message (and the stack trace below it) to the log file when bWrite is set; never throws.</summary>
        public static void ExceptionLogging(string strLogFile, string strMessage, string strStackTrace, bool bWrite)
        {
            if (!bWrite || string.IsNullOrEmpty(strLogFile))
                return;

            try
            {
                string strEntry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strMessage + Environment.NewLine;
                if (!string.IsNullOrEmpty(strStackTrace))
                    strEntry += strStackTrace + Environment.NewLine;

                lock (_objLock)
                {
                    string strFolder = Path.GetDirectoryName(strLogFile);
                    if (!string.IsNullOrEmpty(strFolder))
                        Directory.CreateDirectory(strFolder);
                    File.AppendAllText(strLogFile, strEntry);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
