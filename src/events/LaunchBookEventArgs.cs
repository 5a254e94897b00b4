using System;

namespace evranex.com.magic.events
{
    /// <summary>Asks the view to open a book in the reader.</summary>
    public class LaunchBookEventArgs : EventArgs
    {
        public string ID { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public string Key { get; set; }
        public bool ReadSessionData { get; set; }
        public string strReaderThemeID { get; set; }
    }
}
