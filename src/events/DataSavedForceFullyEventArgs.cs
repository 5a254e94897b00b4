using System;

namespace evranex.com.magic.events
{
    /// <summary>The reader has saved its data on request.</summary>
    public class DataSavedForceFullyEventArgs : EventArgs
    {
    }
}
