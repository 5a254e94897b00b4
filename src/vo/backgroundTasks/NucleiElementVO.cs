namespace evranex.com.magic.vo.backgroundTasks
{
    /// <summary>A module of the Nuclei bundle.</summary>
    public class NucleiElementVO
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string DownloadPath { get; set; }
        /// <summary>Folder under Config.NucleiBundlePath, with '\' separators.</summary>
        public string FolderStruncture { get; set; }
    }
}
