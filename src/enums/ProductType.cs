namespace evranex.com.magic
{
    /// <summary>Kind of a product; the server sends the member name, the database keeps the number. (In evranex.com.magic: MainViewModel uses it without importing the enums namespace.)</summary>
    public enum ProductType
    {
        EPUB,
        MGAME,
        MAUDIO,
        MVIDEO,
        MSIMULATION,
        FLSIMULATION,
        PDF,
        MSCORM,
        WORD,
        EXCEL,
        PPT,
        FOLDER,
        HEADER,
        EXTERNAL_RESOURCE,
        LINK_TYPE,
        LTI_TOOL,
        EXTERNAL_APP,
        Channel,
        BookSet,
        LAUNCH_EXECUTABLE,
        // Set by the players and the document manager.
        Audio,
        Video,
        VIDEOS,
        Excel,
        PowerPoint,
        OtherDocument
    }
}
