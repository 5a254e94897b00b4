/*
 * Declares a small COM interop surface for the Windows Media Player control. The player's newMedia
 * call takes a URL and returns a media object that reports its duration as a text string. Calls go
 * through IDispatch by the given dispatch IDs, so each ID must match the one the player exposes.
 */
namespace WMPLib {

    using System.Runtime.InteropServices;
    
   [System.Runtime.InteropServices.TypeIdentifierAttribute()]
   [System.Runtime.InteropServices.ComImportAttribute()]
   [System.Runtime.InteropServices.GuidAttribute("94D55E95-3FAC-11D3-B155-00C04F79FAA6")]
   [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
   public interface IWMPMedia {
       
       string durationString {
           // Dispatch ID 758 selects the property at runtime; the BStr result is marshalled into a
           // managed string.
           [System.Runtime.InteropServices.DispIdAttribute(758)]
           [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
           get;
       }
   }

   [System.Runtime.InteropServices.ComImportAttribute()]
   [System.Runtime.InteropServices.GuidAttribute("6C497D62-8919-413C-82DB-E935FB3EC584")]
   [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
   [System.Runtime.InteropServices.CoClassAttribute(typeof(WindowsMediaPlayerClass))]
   public interface WindowsMediaPlayer {
       
       [System.Runtime.InteropServices.DispIdAttribute(41)]
       IWMPMedia newMedia([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrURL);
   }
   
   [System.Runtime.InteropServices.ComImportAttribute()]
   [System.Runtime.InteropServices.GuidAttribute("6BF52A52-394A-11D3-B153-00C04F79FAA6")]
   public class WindowsMediaPlayerClass {
   }
}
