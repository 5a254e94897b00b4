using System;

namespace evranex.com.magic.events
{
    /// <summary>The server ended the session; Message (may be empty) is shown on the login page.</summary>
    public class LogOutEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
