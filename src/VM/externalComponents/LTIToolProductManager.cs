/*
 * Opens a product for the logged-in user. It fills a configured URL template with the product ID
 * and the session token and passes the result to the operating system through Process.Start. One
 * lazily created instance is shared. Without a network connection it shows a message and opens
 * nothing.
 */
using System;
using evranex.com.magic.vo;
using evranex.com.magic.model;
using evranex.com.magic.config;
using System.Windows;
using System.Threading;
using evranex.Properties;
using evranex.com.utils;
using System.Diagnostics;
using evranex.com.magic.vm.externalComponents;

namespace evranex.com.magic.vm.externalComponents
{
    public class LTIToolProductManager
    {
        #region Variables

        private static LTIToolProductManager _objInstance = null;
        private DateTime _objStartDateTime;
        private System.Threading.Thread _objOpenLTIToolProduct = null;

        #endregion // Variables

        #region Constructor

        /// <summary>
        /// Construction is allowed only while no instance exists; a second attempt throws
        /// InvalidOperationException.
        /// </summary>
        private LTIToolProductManager()
        {
            if (_objInstance != null)
            {
                throw new InvalidOperationException("LTIToolProductManager can be instantiated only once");
            }
        }
        #endregion // Constructor

        #region Properties

        /// <summary>
        /// Instance property of LTIToolProductManager
        /// </summary>
        public static LTIToolProductManager Instance
        {
            get
            {
                
                if (_objInstance == null)
                {
                    _objInstance = new LTIToolProductManager();
                }
                return _objInstance;
            }
        }


        #endregion // Properties

        #region Methods

        public void Open(String productID)
        {
            if (!Network.IsAvailable)
            {
                DisplayError(Resources.INTERNET_UNAVAILABLE);
                return;
            }
            // String.Replace substitutes every occurrence of each placeholder as given; new Uri
            // then throws UriFormatException if the result is not a valid absolute URI, and
            // nothing is started.
            String urlPath = Config.LTIToolURL.Replace("[PRODUCT_ID]",productID).Replace("[TOKEN]",LoginVM.Instance.Token);
            Process.Start(new Uri(urlPath).ToString());
         }

        private void DisplayError(String strMsg)
        {
            CommonUtil.ShowMessage(strMsg);
        }
        #endregion // Methods
    }
}
