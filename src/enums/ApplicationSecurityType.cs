namespace evranex.com.magic.enums
{
    /// <summary>How SecurityManager protects content and metadata.</summary>
    public enum ApplicationSecurityType
    {
        AES
    }
}
