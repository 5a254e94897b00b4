namespace evranex.com.magic.vo
{
    /// <summary>An xAPI statement waiting to be sent to the LRS.</summary>
    public class TinCanTransaction
    {
        public string ID { get; set; }
        /// <summary>The statement as JSON.</summary>
        public string Data { get; set; }
        /// <summary>Caller's data handed back when the statement is synchronized.</summary>
        public string AdditionalInfo { get; set; }
    }
}
