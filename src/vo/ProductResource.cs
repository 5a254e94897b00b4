namespace evranex.com.magic.vo
{
    /// <summary>A user's recording on a product page (ResourceType "1") or a teacher submission ("2"), local or on the server.</summary>
    public class ProductResource
    {
        public string UserID { get; set; }
        public string ProductID { get; set; }
        public string ObjectID { get; set; }
        public string HotSpotID { get; set; }
        public string PageTitle { get; set; }
        /// <summary>INSERT, UPDATE or DELETE: what the next upload does.</summary>
        public string ActionType { get; set; }
        public string ResourceType { get; set; }
        public string Status { get; set; }
        public string FileLocalPath { get; set; }
        public string FileDownloadPath { get; set; }
        public string FileCheckSum { get; set; }
    }
}
