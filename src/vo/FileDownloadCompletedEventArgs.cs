using System;

namespace evranex.com.magic.vo
{
    /// <summary>End of a DownloadFileAsyncExtended download.</summary>
    public class FileDownloadCompletedEventArgs : EventArgs
    {
        /// <summary>The token passed to DowloadFileAsync.</summary>
        public object userToken { get; set; }
        /// <summary>Null when the download succeeded.</summary>
        public string ErrorMessage { get; set; }
    }
}
