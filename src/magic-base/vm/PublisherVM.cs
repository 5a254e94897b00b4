using evranex.com.magic.model;
using evranex.com.sharedlibrary.RedmineSDK;
using evranex.com.sharedlibrary.RedmineSDK.model;
using evranex.com.sl;
using evranex.com.sl.util;
using evranex.magic.admin_panel;
using evranex.magic.DB;
using evranex.magic.model;
using evranex.magic.util;
using evranex.magic.vm._17apps;
using evranex.magic.vm.claimAid;
using evranex.magic.vm.guidePanel;
using evranex.magic.vm.guidePanel.biggerFonts;
using evranex.magic.vm.util;
using evranex.magic.vm.util.adminMode;
using evranex.magic.vm.vault;
using evranex.magic.vm.vault.drawings;
using evranex.magic.vm.vector.drawing;
using evranex.magic.vm.wordSelection;
using MvvmFoundation.Wpf;
using System.Net.NetworkInformation;
using System.Timers;

namespace evranex.com.magic.vm
{
    public class PublisherVM :BaseUserVM
    {
        public PublisherVM()
        {
            Init();
        }

        private void Init()
        {
            AdminPanelManager.Instance.OpenAdminPanel();
        }
    }
}
