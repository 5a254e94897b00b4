/*
 * Adds analytics around the shared internal browser. Open records the content's ID, title, type
 * and verb, sends an "attempted" statement and navigates InternalBrowserManager. When a different
 * component is shown, the elapsed time is sent as a time-spent statement. Both managers use
 * Component.InternalBrowser, so the browser's own show event does not end the timing.
 */
using System;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.vm.Analytics;
using RusticiSoftware.TinCanAPILibrary.Model;

namespace evranex.com.magic.vm.externalComponents
{
    public class AnalyticsEnabledInternalBrowserManager : ExternalComponent
    {
        private static AnalyticsEnabledInternalBrowserManager _objInstance;

        private DateTime _objStartDateTime;
        private StatementVerb _objVerb;

        private AnalyticsEnabledInternalBrowserManager()
            : base(Component.InternalBrowser)
        {
            if (_objInstance != null)
            {
                throw new InvalidOperationException("AnalyticsEnabledInternalBrowserManager can be instantiated only once");
            }
            _objInstance = this;
        }

        public static AnalyticsEnabledInternalBrowserManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new AnalyticsEnabledInternalBrowserManager();
                }
                return _objInstance;
            }
        }

        public void Open(string strURL, string strProductID, string strProductTitle, ProductType objProductype, StatementVerb objVerb)
        {
            // ID, Title and PType must be set before SetAttempted, which builds its statement from
            // them.
            ID = strProductID;
            Title = strProductTitle;
            PType = objProductype;
            _objVerb = objVerb;
            // The start time is taken before navigation and is read back when another component is
            // shown.
            _objStartDateTime = DateTime.Now;

            SetAttempted("product");
            InternalBrowserManager.Instance.NavigateToURL(strURL);
            Visible = true;
        }
        internal override void OnShowComponentEvent(object objSender, ShowComponentEventArgs objArgs)
        {
            if (objArgs.Type != Type && Visible == true)
            {
                TimeSpan objTimeSpan = DateTime.Now.Subtract(_objStartDateTime);
                // Elapsed seconds are floored and sent as text: 75.9 s is reported as "75".
                SetTimeSpent(Math.Floor(objTimeSpan.TotalSeconds).ToString(), _objVerb, "product");
                // Clearing Visible ensures a later show event does not send the time a second
                // time.
                Visible = false;
            }
        }
    }
}
