/**
 * PDFManager
 * 
 * Class intercepts calls for handling component events from Magic
 * Simulates class properties and methods required by Magic to handle
 * loading and opening of videos and PDFs
 * 
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.vm.Analytics;
using evranex.com.utils;
using System.Windows;

namespace evranex.com.magic.vm.externalComponents
{
    public class PDFManager : ExternalComponent
    {
        #region Variable Declaration

        #region Private Variables

        // object instance holds only one instance of PDFManager class
        private static PDFManager _objInstance;

        // ojb start date holds the start date
        private DateTime _objStartDateTime;

        // thread instance to open pdf in thread
        private Thread _objOpenPDF;

        #endregion

        #region Public Variables

        // variable to hold the PDF Path
        public string Source { get; private set; }

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Creating a private constructor ensures that no other instances of this class instances
        /// can be created except internally        
        /// Assigning it our singleton instance
        /// <see cref="PDFManager"/>
        /// </summary>
        private PDFManager()
            : base(Component.PDF)
        {
            // _objInstance is assigned at the end of this constructor, so any second construction
            // throws.
            if (_objInstance != null)
            {
                throw new InvalidOperationException("PDFManager can be instantiated only once");
            }

            this.PType = ProductType.PDF;
            _objInstance = this;
        }

        /// <summary>
        /// Instance of the class
        /// </summary>
        public static PDFManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new PDFManager();
                }

                return _objInstance;
            }
        }

        #endregion

        #region Class Methods

        /// <summary>
        /// Open Content Resource
        /// </summary>
        public bool Open(string strProductID, string strProductTitle, string strKey)
        {
            // Set current ID and Title
            this.ID = strProductID;
            this.Title = strProductTitle;

            // construct Path string
            StringBuilder sbProductPath = new StringBuilder();
            // Path uses a backslash separator, e.g. ID "P1" gives <ProductLocalFilePath>P1\P1.pdf.
            // Unlike video, there is no existence check before decryption.
            sbProductPath.Append(config.Config.ProductLocalFilePath);
            sbProductPath.Append(strProductID);
            sbProductPath.Append("\\");
            sbProductPath.Append(strProductID);
            sbProductPath.Append(CommonUtil.ConcatenateString(".", "pdf"));

            // display please wait popup
            PopupViewModel.Instance.DisplayMessagePopup = true;
            PopupViewModel.Instance.PopupMessage = Properties.Resources.PLEASE_WAIT_MSG;

            // start a thread to decrypt the PDF and open it after
            this._objOpenPDF = new Thread(() =>
            {
                Thread.Sleep(500);

                // The returned path of the decrypted copy is what gets opened and later deleted.
                string strDecryptedFilePath = evranex.com.magic.vm.SecurityVM.Instance.CreateDecryptedFile(sbProductPath.ToString(), strKey, false);
                this.Source = strDecryptedFilePath;

                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                {
                    // Call Component and Product View Events to Show Component                    
                    _objStartDateTime = DateTime.Now;
                    SetAttempted("product");
                    this.Visible = true;
                    // Opens the file with whatever application the system associates with .pdf.
                    Process.Start(this.Source);

                    PopupViewModel.Instance.DisplayMessagePopup = false;
                }));

                Thread.CurrentThread.Abort();
            });

            this._objOpenPDF.Start();

            // True means only that the worker thread started; decryption or launch failures are
            // not reflected.
            return true;
        }

        /// <summary>
        /// Alert User incase Adobe reader was not found
        /// </summary>
        public void AskForReaderDownload()
        {
            System.Action objOnYes = new System.Action(delegate
            {
                Process.Start("http://get.adobe.com/reader/");
            });

            // Construct the message to show to the user              
            string strAlertMessage = Properties.Resources.SOFTWARE_REQUIRED;
            strAlertMessage = strAlertMessage.Replace("{@missing_software}", "Adobe Reader");

            // Display the message alert
            CommonUtil.ShowMessage(strAlertMessage, MessageBoxButton.YesNo, objOnYes, null, null);
        }

        /// <summary>
        /// Checks the adode reader install
        /// </summary>
        public bool IsAdobeReaderInstalled()
        {
            // The reader counts as installed when its App Paths key exists under HKLM. The key is
            // opened only to test for it, then closed.
            string strPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\AcroRd32.exe";
            var objKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strPath);
            if (objKey != null)
            {
                objKey.Close();
                return true;
            }
            return false;
        }

        #endregion

        #region Internal Events

        /// <summary>
        /// This event is dispatched when a component is shown
        /// </summary>
        internal override void OnShowComponentEvent(object sender, ShowComponentEventArgs e)
        {
            // Process Event when PDF players is visible and other component View is called
            if (e.Type != this.Type && Visible)
            {
                // PDF is closed
                TimeSpan ts = DateTime.Now.Subtract(_objStartDateTime);
                // Time spent is floored to whole seconds, e.g. 95.8 s is reported as "95".
                SetTimeSpent(Math.Floor(ts.TotalSeconds).ToString(), Verbs.Read, "product");

                // Set Status to hidden
                this.Visible = false;

                // Delete the decrypted PDF file (left for a later close while the external reader still holds it open)
                try
                {
                    File.Delete(Source);
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(config.Config.LogFile, "PDFManager :: OnShowComponentEvent() " + ex.Message, ex.StackTrace, config.Config.WriteLog);
                }
            }
        }

        #endregion
    }
}
