using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.utils;
using System;

namespace evranex.com.magic.vm.externalComponents
{
    /// <summary>
    /// Single shared manager that asks the browser view to navigate and hides it when another
    /// component is shown.
    /// </summary>
    public class InternalBrowserManager : ExternalComponent
    {
        #region Fields

        #region Constants
        /// <summary>
        /// Reset web browser source to inactive state
        /// </summary>
        public const string ABOUT_BLANK = "about:blank";
        #endregion

        #region Private
        private static InternalBrowserManager _objInstance;
        #endregion

        #region Event References

        /// <summary>
        /// Event that requests the browser to navigate to a URL
        /// </summary>
        public event EventHandler<NavigationInfoEventArgs> NavigateToURLEvent;

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Class constructor is private to ensure only one instance of the class is created
        /// </summary>
        private InternalBrowserManager()
            : base(Component.InternalBrowser)
        {
            // Guards the private constructor so a second instance can never replace the one held
            // in _objInstance.
            if (_objInstance != null)
            {
                throw new InvalidOperationException("InternalBrowserManager can be instantiated only once");
            }
            _objInstance = this;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Returns the singleton instance of the class
        /// </summary>
        public static InternalBrowserManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new InternalBrowserManager();
                }
                return _objInstance;
            }
        }
        #endregion

        #region Methods

        /* Function to open content in web browser 
         * Called from Navigation component.
         */
        public void NavigateToURL(string strURL)
        {
            // Navigates without post data.
            NavigateToURL(strURL, null);
        }
        public void NavigateToURL(string strURL, string strPostData)
        {
            // Relative URLs pass this check, but they are opened only when the network is
            // available.
            if (Uri.TryCreate(strURL, UriKind.RelativeOrAbsolute, out Uri tempUri) ==  false)
            {
                throw new ArgumentException("Invalid URL");
            }
            else if (Network.IsAvailable == true || strURL == ABOUT_BLANK || tempUri.IsAbsoluteUri && tempUri.Scheme == Uri.UriSchemeFile)
            {
                ComponentVisibilityManager.Instance.BrowserVisibility = true;

                // Resetting to "about:blank" happens while a show event is already being handled,
                // so it must not raise another show event.
                if (strURL != ABOUT_BLANK)
                {
                    ComponentViewManager.ShowComponent(Type);
                }
                DispatchNavigateToURLEvent(strURL, strPostData);
                Visible = true;
            }//if network available
            else
            {
                CommonUtil.ShowMessage(Properties.Resources.INTERNET_UNAVAILABLE);
            }//else
        }// NavigateToURL

        /// <summary>
        /// Function used to fire NavigateToURLEvent to request opening a URL to a HTML page
        /// </summary>
        /// <param name="strURL">Path to HTML file to display</param>
        private void DispatchNavigateToURLEvent(string strURL, string strData)
        {
            // A local copy keeps the delegate from becoming null if the last handler unsubscribes
            // between the check and the call.
            EventHandler<NavigationInfoEventArgs> objHandler = NavigateToURLEvent;
            // With no subscribers the request is silently dropped, but NavigateToURL still marks
            // the browser visible.
            if (objHandler != null)
            {
                NavigationInfoEventArgs objEventArgs = new NavigationInfoEventArgs();
                objEventArgs.Source = strURL;
                objEventArgs.Data = strData;

                objHandler(this, objEventArgs);
            }
        }// DispatchNavigateToURLEvent

        /// <summary>
        /// - Used by ComponentViewManager to hide InternalBrowser ensuring only one component is visible at a time
        /// </summary>
        /// <param name="objSender"> component manager who called this method</param>
        /// <param name="objArgs">  event argument containing type of component</param>
        internal override void OnShowComponentEvent(object objSender, ShowComponentEventArgs objArgs)
        {
            if (objArgs.Type != Type && Visible == true)
            {
                //reset source to prevent videos from playing in the background
                NavigateToURL(ABOUT_BLANK);
                // Must follow the reset above, otherwise NavigateToURL would leave Visible true.
                Visible = false;
            }
        }// OnShowComponentEvent
        #endregion
    }
}
