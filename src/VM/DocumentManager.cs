/*
 * Opens every file in a product's local folder with its associated program, and records an
 * analytics "attempted" statement for each file. The singleton subscribes to show-component events
 * through its base constructor. Its handler does nothing, so showing another component neither
 * closes nor times the launched program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.vm.externalComponents;

namespace evranex.com.magic.vm
{
    public class DocumentManager : ExternalComponent
    {
        private static DocumentManager _objInstance;
        private DateTime _objStartDateTime;
        
        /// <summary>
        /// Only reached through Instance. A second construction throws, so there is only ever one
        /// subscription to the show-component event.
        /// </summary>
        private DocumentManager()
            : base(Component.DocumentManager)
        {
            if (_objInstance != null)
            {
                throw new InvalidOperationException("PDFManager can be instantiated only once");
            }
            _objInstance = this;
        }
        public static DocumentManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new DocumentManager();
                }
                return _objInstance;
            }
        }

        public void Open(string strProductID, string strProductTitle, string strKey)
        {
            ID = strProductID;
            Title = strProductTitle;
            // The folder is the configured local path followed directly by the product ID; no
            // separator is added here.
            string[] strFiles = Directory.GetFiles(Config.ProductLocalFilePath + strProductID);
            foreach (string strfile in strFiles)
            {
                string strExt = Path.GetExtension(strfile);
                // Normalises the extension before matching: "Report.DOCX" gives ".DOCX", which
                // becomes "docx".
                strExt = strExt.Replace(".", "").ToLower();
                // PType is overwritten for each file, so SetAttempted reports the type of the file
                // about to be opened. Word files and unknown extensions both map to OtherDocument.
                switch (strExt)
                {
                    case "doc":
                    case "docx":
                        PType = ProductType.OtherDocument;
                        break;
                    case "xls":
                    case "xlsx":
                        PType = ProductType.Excel;
                        break;
                    case "ppt":
                    case "pptx":
                        PType = ProductType.PowerPoint;
                        break;
                    default:
                        PType = ProductType.OtherDocument;
                        break;
                }
                _objStartDateTime = DateTime.Now;
                SetAttempted("product");
                Process.Start(strfile);
            }
        }

        /// <summary>
        /// Deliberately empty. No time-spent statement is sent when another component is shown.
        /// </summary>
        internal override void OnShowComponentEvent(object objSender, ShowComponentEventArgs objArgs)
        {
        }
    }
}
