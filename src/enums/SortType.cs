namespace evranex.com.magic.enums
{
    /// <summary>Shelf sort order; declaration order is the menu order, DATE is the order kept during a sync.</summary>
    public enum SortType
    {
        PRODUCT_ORDER,
        TITLE,
        RECENT,
        LEXILE_LEVEL,
        DATE
    }
}
