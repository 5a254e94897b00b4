namespace evranex.com.magic.vo.backgroundTasks
{
    /// <summary>Input of the DeleteExpiredProducts task: the server's date and the folders to clean.</summary>
    public class DeleteExpiredProductsTaskVO
    {
        /// <summary>Server date, "MM-dd-yyyy HH:mm:ss".</summary>
        public string SystemDate { get; set; }
        public string ProductPath { get; set; }
        public string ThumbnailPath { get; set; }
    }
}
