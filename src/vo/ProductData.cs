namespace evranex.com.magic.vo
{
    /// <summary>One annotation/product-data record of the reader (bookmark, note, ...), as stored locally and synced with the server; all values as text.</summary>
    public class ProductData
    {
        public string TransactionID { get; set; }
        public string LoginID { get; set; }
        public string ProductID { get; set; }
        public string PageNum { get; set; }
        public string DataType { get; set; }
        public string CreatedData { get; set; }
        public string LastModifiedDate { get; set; }
        public string Action { get; set; }
        /// <summary>"true" once the server has the record, else "false".</summary>
        public string IsDirty { get; set; }
        public string ResponseFunction { get; set; }
        /// <summary>The record as JSON, without responseFunction.</summary>
        public string Data { get; set; }
    }
}
