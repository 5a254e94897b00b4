namespace evranex.com.magic.constants
{
    /// <summary>Fixed names the program shares.</summary>
    public static class GlobalConstants
    {
        /// <summary>File, in Config.ReaderConfigFilePath, that keeps the reader configuration the server sent.</summary>
        public const string READER_CONFIG_JSON_FILE_NAME = "ReaderConfig.json";
    }
}
