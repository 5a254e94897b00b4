using System;

namespace evranex.com.magic.events
{
    /// <summary>Asks the view's browser to open Source, posting Data (form data, may be empty).</summary>
    public class NavigationInfoEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string Data { get; set; }
    }
}
