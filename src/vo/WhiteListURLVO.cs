namespace evranex.com.magic.vo
{
    /// <summary>The URLs the internal browser may open, with the versions the server compares (saved as JSON).</summary>
    public class WhiteListURLVO
    {
        public string tenantVersion { get; set; }
        public string schoolVersion { get; set; }
        /// <summary>Hosts separated by '^'.</summary>
        public string urls { get; set; }
    }
}
