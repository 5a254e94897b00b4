/*
 * Converts the external link list from a dynamic server response into JSON text held in
 * CommonUtil._strExternalLinkInfo, then persists the login data.
 */
using System.Runtime.CompilerServices;
using System.Speech.Synthesis;
using System.Timers;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using Newtonsoft.Json;

using MvvmFoundation.Wpf;
using evranex.com;
using evranex.com.magic.model;
using evranex.com.utils;
using FocusVMLib;

namespace evranex.com.magic.vm
{
    #region LoginVM

    public partial class LoginVM : ObservableObject, IFocusMover
    {
        private void ProcessExternalLinkInfo(dynamic objDynamic)
        {
            if(objDynamic.userTypeUrlLinkSrvRes.menuNameAndUrl == null)
            {
                // A missing list is stored as an empty string rather than as JSON.
                CommonUtil._strExternalLinkInfo = "";
            }
            else if(objDynamic.userTypeUrlLinkSrvRes.menuNameAndUrl.Count == null)
            {
                // A value whose Count reads as null is treated as a single item and wrapped in
                // brackets, so it is stored as a one-element JSON array.
                CommonUtil._strExternalLinkInfo = "[" + JsonConvert.SerializeObject(objDynamic.userTypeUrlLinkSrvRes.menuNameAndUrl) + "]";    
            }
            else
            {
                CommonUtil._strExternalLinkInfo = JsonConvert.SerializeObject(objDynamic.userTypeUrlLinkSrvRes.menuNameAndUrl);
            }
            
            // Runs after every branch, so the saved data includes the link text just set.
            SavePersistenLogInData();
        }
    }
    #endregion LoginVM
}
