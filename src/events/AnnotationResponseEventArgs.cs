using System;
using evranex.com.magic.enums;

namespace evranex.com.magic.events
{
    /// <summary>Asks the view to call the reader's script function ResponseFunction with annotation Data of kind DataType.</summary>
    public class AnnotationResponseEventArgs : EventArgs
    {
        public string ResponseFunction { get; set; }
        public string Data { get; set; }
        public JSPropertyType DataType { get; set; }
    }
}
