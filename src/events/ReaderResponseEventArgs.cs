using System;

namespace evranex.com.magic.events
{
    /// <summary>Asks the view to call the reader's script function ResponseFunction with Data (JSON).</summary>
    public class ReaderResponseEventArgs : EventArgs
    {
        public string ResponseFunction { get; set; }
        public string Data { get; set; }
    }
}
