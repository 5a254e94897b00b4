/*
 * Opens a link-type product by parsing its path as a URI and passing it to the operating system
 * through Process.Start. One lazily created instance is shared, and when no network is available
 * an error message is shown instead.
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

namespace evranex.com.magic.vm.externalComponents
{
    public class LinkTypeProductManager
    {
        #region Variables

        private static LinkTypeProductManager _objInstance = null;
        private DateTime _objStartDateTime;
        private System.Threading.Thread _objOpenLinkTypeProduct = null;

        #endregion // Variables

        #region Constructor

        /// <summary>
        /// Constructing a second instance while one exists throws InvalidOperationException.
        /// </summary>
        private LinkTypeProductManager()
        {
            if (_objInstance != null)
            {
                throw new InvalidOperationException("LinkTypeProductManager can be instantiated only once");
            }
        }
        #endregion // Constructor

        #region Properties

        /// <summary>
        /// Instance property of LinkTypeProductManager
        /// </summary>
        public static LinkTypeProductManager Instance
        {
            get
            {
                
                if (_objInstance == null)
                {
                    _objInstance = new LinkTypeProductManager();
                }
                return _objInstance;
            }
        }


        #endregion // Properties

        #region Methods

        public void Open(String linkTypeProductPath)
        {
            if (!Network.IsAvailable)
            {
                DisplayError(Resources.INTERNET_UNAVAILABLE);
                return;
            }
            // The path must be an absolute URI; otherwise new Uri throws UriFormatException before
            // anything starts.
            Process.Start(new Uri(linkTypeProductPath).ToString());
         }

        private void DisplayError(String strMsg)
        {
            CommonUtil.ShowMessage(strMsg);
        }
        #endregion // Methods
    }
}
