namespace WMPLib {

    using System.Runtime.InteropServices;
    
   [System.Runtime.InteropServices.TypeIdentifierAttribute()]
   [System.Runtime.InteropServices.ComImportAttribute()]
   [System.Runtime.InteropServices.GuidAttribute("94D55E95-3FAC-11D3-B155-00C04F79FAA6")]
   public interface IWMPMedia {
       
       string durationString {
           [System.Runtime.InteropServices.DispIdAttribute(758)]
           [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
           get;
       }
   }
}
