using System;

namespace evranex.com.magic.vo
{
    /// <summary>Progress of a DownloadFileAsyncExtended download.</summary>
    public class FileDownloadProgressChangedEventArgs : EventArgs
    {
        /// <summary>The token passed to DowloadFileAsync.</summary>
        public object userToken { get; set; }
        public long BytesReceived { get; set; }
        public long TotalBytesToReceive { get; set; }
    }
}
