using System;

namespace evranex.com.magic.events
{
    /// <summary>Reply of a ServiceManager request: the parsed JSON and the handler the caller passed along.</summary>
    public class RestServiceResponseEventArgs : EventArgs
    {
        /// <summary>Parsed reply (a Newtonsoft JObject or JArray).</summary>
        public dynamic Response { get; set; }
        /// <summary>Callback the requester handed to ServiceManager; called with DynamicInvoke().</summary>
        public Delegate OnCompleteHandler { get; set; }
    }
}
