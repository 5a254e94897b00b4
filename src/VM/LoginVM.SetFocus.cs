/*
 * Moves focus once, after a timer delay, to the first input of whichever screen the visibility
 * manager reports as shown.
 */
using FocusVMLib;
using evranex.com.magic.config;
using MvvmFoundation.Wpf;
using System;
using System.Windows;
using System.Windows.Threading;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        private void SetFocus(object sender, EventArgs e)
        {
            try
            {
                // The sender must be the DispatcherTimer this handler is attached to. Stopping it
                // and detaching the handler makes each timer fire this only once.
                DispatcherTimer timer = (DispatcherTimer)sender;
                timer.Stop();
                timer.Tick -= SetFocus;

                // The checks run in order, so the first true flag wins, and "UserName" is used
                // when neither flag is set.
                if (ComponentVisibilityManager.Instance.CampionLogInVisibility)
                    RaiseMoveFocus("CampionUserName");
                else if (ComponentVisibilityManager.Instance.CompanyScreenVisibility)
                    RaiseMoveFocus("CompanyName");
                else
                    RaiseMoveFocus("UserName");
            }
            catch { }
        }

    }
}
