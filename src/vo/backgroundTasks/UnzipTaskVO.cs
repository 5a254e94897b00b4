namespace evranex.com.magic.vo.backgroundTasks
{
    /// <summary>What the Unzip task extracts, and where.</summary>
    public class UnzipTaskVO
    {
        public string ZipFilePath { get; set; }
        public string UnzipPath { get; set; }
        public bool DeleteZipAfterExtraction { get; set; }
    }
}
