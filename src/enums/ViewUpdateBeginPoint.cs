namespace evranex.com.magic.enums
{
    /// <summary>Stage where ProductsViewModel.UpdateView starts; it runs that stage and every greater value, so an alias starts at its stage.</summary>
    public enum ViewUpdateBeginPoint
    {
        /// <summary>Collection filter.</summary>
        FILTER = 0,
        ByAll = FILTER,
        Collections = FILTER,
        /// <summary>Smart filters, then leave collection edit mode.</summary>
        COLLECTION = 1,
        SMART_FILTER = COLLECTION,
        /// <summary>Sort order or page refresh.</summary>
        ORDER = 2,
        CURRENT_VIEW = ORDER,
        /// <summary>A resource tab: starts at the smart filters, which show the products an earlier tab hid, through RESOURCES.</summary>
        RESOURCE = COLLECTION,
        /// <summary>Resource tab filter.</summary>
        RESOURCES = 4
    }
}
