using System;

namespace evranex.com.magic.events
{
    /// <summary>Unblocks the reader's UI, closing its browser when CloseBrowser is set.</summary>
    public class MReadBrowserEventArgs : EventArgs
    {
        public bool CloseBrowser { get; set; }
    }
}
