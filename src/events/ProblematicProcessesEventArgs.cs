using System;

namespace evranex.com.magic.events
{
    /// <summary>The view has answered the check for problematic processes.</summary>
    public class ProblematicProcessesEventArgs : EventArgs
    {
    }
}
