namespace evranex.com.magic.enums
{
    /// <summary>Resource tab (PRODUCTS, CLASS, TEACHER, MY, in menu order) and kind of a product's content; PRODUCTS, a plain product
    /// (a learner's shelf), is the Class tab.</summary>
    public enum ResourceType
    {
        PRODUCTS,
        CLASS = PRODUCTS,
        TEACHER,
        MY,
        CMS,
        NonArchived,
        ONLY_TEACHER,
        ONLY_SHARED,
        RESOURCE_INFORMATIONAL,
        RESOURCE_PRACTICE,
        RESOURCE_NON_IRS
    }
}
