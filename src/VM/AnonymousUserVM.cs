/*
 * Handles a user session with no real sync: loading the library calls the sync-complete handler
 * directly, which reloads filters and reports a successful sync. Preparing the view loads
 * already-downloaded thumbnails, hides the message popup and raises the products-added event.
 */
using evranex.com.magic.vm;
using System;
using System.Security.Principal;

namespace evranex.com.magic.vm
{
    public class AnonymousUserVM : BaseUserVM
    {
        public AnonymousUserVM()
            : base()
        {
        }

        public override void PrepareView()
        {
            this.LoadAllAlreadyDownloadedThumbnails();
            PopupViewModel.Instance.DisplayMessagePopup = false;
            DispatchProductsAddedEvent();
        }

        public override void LibraryLoaded()
        {
            base.LibraryLoaded();
            // Called directly rather than from a sync event, so sender and args are null.
            OnSynchronizeComplete(null, null);
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        protected override void OnSynchronizeComplete(object sender, EventArgs e)
        {
            base.OnSynchronizeComplete(sender, e);
            FiltersViewModel.Instance.LoadFilterView();
            SyncVM.Instance.OnSyncComlete(true);
        }
    }
}
