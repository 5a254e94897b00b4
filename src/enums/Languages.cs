namespace evranex.com.magic.enums
{
    /// <summary>Interface languages in menu order; the names are stored, so they keep this spelling.</summary>
    public enum Languages
    {
        Arebic,
        Chinese,
        Dutch,
        EnglishUs,
        French,
        German,
        Hindi,
        Italian,
        Japanese,
        Korean,
        Spanish,
        Urdu
    }
}
