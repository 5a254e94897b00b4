/**
 * ExternalResourceProductViewModel
 * 
 * This class controls the product that are for external resource type and can be use to open and download resource
 * 
 */
using evranex.com.magic.vo;

namespace evranex.com.magic.vm
{
    public class ExternalResourceProductViewModel : ProductViewModel
    {        
        public ExternalResourceProductViewModel(Product objProduct)
            : base(objProduct)
        {
            // make product extracted and non archivable
            objProduct.IsProductExtracted = true;
            objProduct.IsArchivable = false;            
            // Show the product as fully downloaded: 100 percent, with a downloaded size of 1 out
            // of a total of 1.
            objProduct.DownloadedPercentage = 100;
            objProduct.DownloadedSize = 1;
            objProduct.TotalSize = 1;
            objProduct.IsDownloaded = true;
            objProduct.IsDownloading = false;
        }
    }
}
