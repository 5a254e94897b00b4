/*
 * Contract for filtering ProductViewModel items, singly or as a sequence, and clearing all
 * selected filters.
 */
using evranex.com.magic.vm;
using System.Collections.Generic;

namespace evranex.com.magic.interfaces
{
    public interface IFilter
    {
        void DeselectAllFilters(bool bUpdateView);

        void FilterProduct(ProductViewModel objProduct);

        void FilterList(IEnumerable<ProductViewModel> objListToFilter);
    }
}
