using System;
using System.Collections.Generic;
using System.Data;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.utils;
using MvvmFoundation.Wpf;
using Newtonsoft.Json;

namespace evranex.com.magic.vm
{
    /// <summary>Base of the user view models: fills the shelf from the local store and follows the session's key and product synchronisation.</summary>
    public class BaseUserVM : ObservableObject
    {
        #region Fields

        /// <summary>The service layer.</summary>
        protected ServiceManager _objServiceManager;

        #endregion

        #region Events

        /// <summary>Raised after products were put on the shelf (ProductsViewModel refreshes the shelf).</summary>
        public event EventHandler ProductsAdded;

        #endregion

        #region Constructor

        public BaseUserVM()
        {
            _objServiceManager = ServiceManager.Instance;
        }

        #endregion

        #region Properties

        /// <summary>False while a sync runs (SyncVM sets it), true once the session's products are synchronised.</summary>
        public static bool SynchronizeComplete { get; set; }

        /// <summary>The session's notifications.</summary>
        public NotificationItemsVM NotificationsManager { get; protected set; }

        #endregion

        #region Public Methods

        /// <summary>Prepares the library for the user; the base has nothing to prepare.</summary>
        public virtual void PrepareView()
        {
        }

        /// <summary>Synchronises the session again (LoginVM during SyncVM.Sync); the base has nothing to do.</summary>
        public virtual void Sync()
        {
        }

        /// <summary>Called by the view once per user view model, when the library view has loaded: prepares the view.</summary>
        public virtual void LibraryLoaded()
        {
            PrepareView();
        }

        /// <summary>Ends the session (logout): stops following key and product synchronisation.</summary>
        public virtual void Dispose()
        {
            SecurityVM.Instance.KeySyncProcessComplete -= OnKeySyncProcessComplete;
            _objServiceManager.SynchronizeComplete -= OnSynchronizeComplete;
            SynchronizeComplete = false;
        }

        #endregion

        #region Protected Methods

        /// <summary>Follows SecurityVM's key synchronisation and ServiceManager's product synchronisation (once, however often called).</summary>
        protected virtual void SetEvents()
        {
            SecurityVM.Instance.KeySyncProcessComplete -= OnKeySyncProcessComplete;
            SecurityVM.Instance.KeySyncProcessComplete += OnKeySyncProcessComplete;
            _objServiceManager.SynchronizeComplete -= OnSynchronizeComplete;
            _objServiceManager.SynchronizeComplete += OnSynchronizeComplete;
        }

        /// <summary>The master key is ready; the subclasses then fetch or load the products.</summary>
        protected virtual void OnKeySyncProcessComplete(object sender, EventArgs e)
        {
        }

        /// <summary>Products synchronised: marks it, loads the user's stored products when ServiceManager reports it (sender set), raises ProductsAdded.</summary>
        protected virtual void OnSynchronizeComplete(object sender, EventArgs e)
        {
            SynchronizeComplete = true;
            if (sender != null)
                LoadDownloadedThumbnails();
            DispatchProductsAddedEvent();
        }

        /// <summary>Raises ProductsAdded.</summary>
        protected void DispatchProductsAddedEvent()
        {
            EventHandler objHandler = ProductsAdded;
            if (objHandler != null)
                objHandler(this, EventArgs.Empty);
        }

        /// <summary>Puts the user's products (CommonUtil._strProducts, comma separated ids) from the local store on the shelf.</summary>
        protected void LoadDownloadedThumbnails()
        {
            try
            {
                ProcessProductsInfoFromDatabase(DatabaseManager.Instance.GetProductInfo(CommonUtil._strProducts));
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "BaseUserVM :: LoadDownloadedThumbnails() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>Puts every product of the local store on the shelf (no signed-in user).</summary>
        protected void LoadAllAlreadyDownloadedThumbnails()
        {
            try
            {
                ProcessProductsInfoFromDatabase(DatabaseManager.Instance.FetchAllProducts());
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "BaseUserVM :: LoadAllAlreadyDownloadedThumbnails() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>Adds each row of table Products to the shelf (ProductsViewModel.AddProduct, which skips ids already there).</summary>
        protected void ProcessProductsInfoFromDatabase(DataSet objDataSet)
        {
            if (objDataSet == null || !objDataSet.Tables.Contains("Products"))
                return;

            foreach (DataRow objRow in objDataSet.Tables["Products"].Rows)
            {
                try
                {
                    ProductsViewModel.Instance.AddProduct(ToProduct(objRow));
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "BaseUserVM :: ProcessProductsInfoFromDatabase() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>Builds a Product from a Products row: SecurityVM's columns decrypted, the download state columns plain.</summary>
        private static Product ToProduct(DataRow objRow)
        {
            csecure.com.security.SecurityManager objSecurer = SecurityVM.Instance.ContentSecurer;
            Func<string, string> Decode = strColumn => objSecurer == null ? objRow[strColumn].ToString() : objSecurer.DecryptString(objRow[strColumn].ToString());
            int iValue;
            double dDownloaded, dTotal;
            ResourceType eResourceType;

            Product objProduct = new Product();
            objProduct.ID = objRow["PRODUCTID"].ToString();
            objProduct.Name = Decode("Title").Replace("''", "'");
            objProduct.Author = Decode("Author").Replace("''", "'");
            objProduct.ListImagePath = Decode("ListThumbnailPath");
            objProduct.GridImagePath = Decode("GridThumbnailPath");
            objProduct.ThumbnailHeight = int.TryParse(Decode("ThumbnailHeight"), out iValue) ? iValue : 0;
            objProduct.ThumbnailWidth = int.TryParse(Decode("ThumbnailWidth"), out iValue) ? iValue : 0;
            objProduct.Description = Decode("MetaData").Replace("''", "'");
            objProduct.ISBN10 = Decode("ISBN10");
            objProduct.ISBN13 = Decode("ISBN13");
            objProduct.ReadingLevel = Decode("ReadingLevel").Replace("''", "'");
            objProduct.UDID = Decode("UDID");
            objProduct.ProductServerPath = Decode("ProductServerPath");
            objProduct.RenderMetadata = Decode("RenderMetadata");
            objProduct.Type = (ProductType)(int.TryParse(Decode("ProductType"), out iValue) ? iValue : 0);
            objProduct.LaunchToolId = Decode("LaunchToolId");
            objProduct.LaunchToolType = Decode("LaunchToolType");
            objProduct.PssUpdatePswdVisibility = objProduct.Type == ProductType.LAUNCH_EXECUTABLE && objProduct.LaunchToolType.ToLower() != "sso tile";
            objProduct.ModifiedDate = Decode("modified_date");
            objProduct.Key = Decode("ProductAuth");
            objProduct.SysDate = Decode("SysDate");
            objProduct.SubStartDate = Decode("SubStartDate");
            objProduct.SubExpiryDate = Decode("SubExpiryDate");
            objProduct.ProductPath = Decode("ProductPath");
            objProduct.OptionalUpdate = Decode("OptionalUpdate").ToLower() == "true" && Config.ContentUpdateNotification;
            objProduct.ForceUpdate = Decode("ForceUpdate").ToLower() == "true" && Config.ContentUpdateNotification;
            objProduct.KeyWords = Decode("KeyWords");
            if (Enum.TryParse(Decode("ResourceType"), out eResourceType))
                objProduct.ResourceType = eResourceType;

            objProduct.Version = objRow["Version"].ToString();
            objProduct.ReaderThemeID = objRow["ReaderThemeID"].ToString();
            objProduct.ReaderThemeVersion = objRow["ReaderThemeVersion"].ToString();
            objProduct.ThumbnailVersion = objRow["ThumbnailVersion"].ToString();
            objProduct.ProductOrder = objRow["ProductOrder"].ToString();
            objProduct.Parent = objRow["Parent"].ToString();
            objProduct.ListProductFilters = JsonConvert.DeserializeObject<List<ProductFilters>>(objRow["ProductFilters"].ToString()) ?? new List<ProductFilters>();

            objProduct.IsDownloaded = objRow["IsDownloaded"].ToString() == "YES";
            objProduct.DownloadedSize = double.TryParse(Decode("downloaded"), out dDownloaded) ? dDownloaded : 0;
            objProduct.TotalSize = double.TryParse(objRow["TotalSize"].ToString(), out dTotal) ? dTotal : 0;
            objProduct.DownloadedPercentage = objProduct.IsDownloaded ? 100 : dTotal > 0 ? Convert.ToInt32(dDownloaded / dTotal * 100) : 0;
            objProduct.IsProductExtracted = objRow["IsUnzipped"].ToString() == "YES";
            objProduct.ProductMenuVisibility = objProduct.IsProductExtracted;
            objProduct.IsArchivable = true;
            objProduct.CollectionChangable = true;
            objProduct.ShowReadingLevelInfo = true;
            // A folder has no content: like the link and tool types, it is installed as it is, so a click opens it.
            if (objProduct.Type == ProductType.FOLDER)
            {
                objProduct.IsDownloaded = objProduct.IsProductExtracted = true;
                objProduct.ProductPath = "themed";
                objProduct.IsArchivable = false;
                objProduct.DownloadedPercentage = 100;
            }
            return objProduct;
        }

        #endregion
    }
}
