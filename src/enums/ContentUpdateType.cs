namespace evranex.com.magic.enums
{
    /// <summary>Pending update of a product's content; Themed (no update pending) is the default.</summary>
    public enum ContentUpdateType
    {
        Themed,
        OptionalUpdate,
        ForceUpdate,
        BUILD_VERSION_UPDATE,
        TOTAL
    }
}
