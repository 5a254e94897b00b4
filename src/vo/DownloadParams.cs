using System;

namespace evranex.com.magic.vo
{
    /// <summary>Token of a DownloadFileAsyncExtended download: what is fetched, where to, and how far it got.</summary>
    public class DownloadParams
    {
        public Uri Uri { get; set; }
        public string Path { get; set; }
        /// <summary>Caller's tag (product id, theme id, "Setup", ...).</summary>
        public string ExtraInfo { get; set; }
        public long TotalByte { get; set; }
        public long ReceivedByte { get; set; }
    }
}
