using System.Collections.Generic;

namespace evranex.com.magic.vo
{
    /// <summary>One filter group of a product: Name is the group's id, ListRange the values the product has in it.</summary>
    public class ProductFilters
    {
        public string Name { get; set; }
        public List<string> ListRange { get; set; }
    }
}
