/*
 * Builds a ProductViewModel for a Product, then forces the product into the finished state:
 * downloaded, extracted, not downloading, not archivable.
 */
using evranex.com.magic.vo;

namespace evranex.com.magic.vm
{
    public class LinkTypeProductViewModel : ProductViewModel
    {
        public LinkTypeProductViewModel(evranex.com.magic.vo.Product objProduct) : base(objProduct)
        {
          
			// These assignments run after the base constructor and overwrite the product's
			// incoming download state.
			objProduct.IsProductExtracted = true;
			objProduct.IsArchivable = false;
			objProduct.DownloadedPercentage = 100;
			objProduct.DownloadedSize = 1;
			objProduct.TotalSize = 1;
			objProduct.IsDownloaded = true;
			objProduct.IsDownloading = false;
        }
    }
}
