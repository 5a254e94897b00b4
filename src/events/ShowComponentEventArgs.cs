using System;
using evranex.com.magic.enums;

namespace evranex.com.magic.events
{
    /// <summary>A component is being shown; every other component hides.</summary>
    public class ShowComponentEventArgs : EventArgs
    {
        public Component Type { get; set; }
    }
}
