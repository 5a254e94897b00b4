using System;

namespace evranex.com.magic.events
{
    /// <summary>A service call failed; Message is shown to the user.</summary>
    public class SynchronizeErrorEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
