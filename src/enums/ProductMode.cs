namespace evranex.com.magic.enums
{
    /// <summary>Shelf mode: a click opens the product (LIB) or selects it.</summary>
    public enum ProductMode
    {
        LIB,
        SelectionMode
    }
}
