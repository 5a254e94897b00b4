using System;

namespace evranex.com.magic.events
{
    /// <summary>A recording is ready to attach; AudioPath is its file.</summary>
    public class AttachAudioEventArgs : EventArgs
    {
        public string AudioPath { get; set; }
    }
}
