/*
 * Constructing the view model immediately opens the admin panel through the shared
 * AdminPanelManager instance.
 */
using evranex.com.magic.model;
using MvvmFoundation.Wpf;
using System.Net.NetworkInformation;
using System.Timers;

namespace evranex.com.magic.vm
{
    public class PublisherVM :BaseUserVM
    {
        public PublisherVM()
        {
            // Runs after the BaseUserVM constructor, so the panel opens only once base
            // construction has finished.
            Init();
        }

        private void Init()
        {
            AdminPanelManager.Instance.OpenAdminPanel();
        }
    }
}
