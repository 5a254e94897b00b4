namespace evranex.com.magic.enums
{
    /// <summary>Kind of annotation reply sent back to the reader's script.</summary>
    public enum JSPropertyType
    {
        saveAnnotations,
        viewAnnotations
    }
}
