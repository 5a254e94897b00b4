using Ionic.Zip;
using evranex.com.magic.backgroundTasks;
using evranex.com.magic.config;
using evranex.com.magic.constants;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.magic.vo.backgroundTasks;
using evranex.com.utils;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using evranex.com.magic.commands;
using System.Threading;
using evranex.com.magic.enums;
using System.Diagnostics;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace evranex.com.magic.vm
{
    public class ProductViewModel : ObservableObject
    {
        /// <summary>
        /// Command objects are created lazily by their properties on first read and then reused, so
        /// each bound control gets the same instance.
        /// </summary>
        private ICommand _cmdInkPad;
        private ICommand _cmdSelectProduct;
        private ICommand _cmdUpgradeProduct;
        private ICommand _cmdPssUpdatePswd;

        #region Events

        /// <summary>
        /// Signature of ProgressChanged: the percentage of the local file copied so far (0 to 100)
        /// and whether the copy has been asked to stop.
        /// </summary>
        public delegate void ProgressChangeDelegate(double percentage, bool cancel);

        /// <summary>
        /// Raised by UpdateHeight with null sender and arguments; an instance event, so only
        /// subscribers of this product hear it.
        /// </summary>
        public event EventHandler UpdateProductHeight;
        /// <summary>
        /// The static events here are shared by all products and are raised with null sender and
        /// arguments, except LaunchProduct, which passes the product being opened as sender; for
        /// the others a subscriber cannot tell from the arguments which product changed.
        /// </summary>
        public static event EventHandler LaunchProduct;
        public static event EventHandler ForceUpdateValueChanged;
        public static event EventHandler Download_Completed;
        public static event EventHandler ProductSelectionChanged;
        public static event EventHandler TotalProductsDownloadingCountChanged;
        public event EventHandler ProductSelectionForCollectionMovementChanged;
        /// <summary>
        /// Raised from the copy thread in WriteContentInBuildPath, not on the UI thread, once per 1
        /// MB block copied from a local share.
        /// </summary>
        public event ProgressChangeDelegate ProgressChanged;

        #endregion Events

        #region Fields

        private Product _objProduct;
        private DatabaseManager _objDatabaseManager;
        private ServiceManager _objServiceManager;
        /// <summary>
        /// Count of downloads in progress across every instance; raised in StartDownload, lowered
        /// when a transfer ends in DownloadCompleted or CopyContentFromLocalServer, and compared
        /// against the connection limit in Download.
        /// </summary>
        private static int _iTotalProductsDownloading = 0;
        /// <summary>
        /// When false, the Visible setter ignores writes, freezing the product's current
        /// visibility.
        /// </summary>
        private bool _bAllowVisibilityChange = true;
        /// <summary>
        /// True only while one instance's low-disk-space message is being shown; another instance
        /// whose download completes in that time dismisses it with an Enter keystroke.
        /// </summary>
        private static bool _bLowDiskSpaceMessageAppearing;
        private bool _bLoad = true;
        /// <summary>
        /// Product download folder from Config.ProductLocalFilePath; paths are built by plain
        /// concatenation with the ID, so any separator must already be part of this value.
        /// </summary>
        private string _strProductRootPath;
        /// <summary>
        /// Client for the product file; reused across pauses and resumes, with its handlers
        /// attached in StartDownload and detached when the transfer completes.
        /// </summary>
        private DownloadFileAsyncExtended _objDownloadClient;
        /// <summary>
        /// Separate client for the reader theme; null until DownloadReaderTheme creates a fresh one
        /// for each theme download.
        /// </summary>
        private DownloadFileAsyncExtended _objReaderThemeDownloadClient;

        /// <summary>
        /// Disk-space bookkeeping in megabytes used by VerifyRequiredSpace: the flag marks whether
        /// this transfer's first estimate has been added to the shared total, and the current and
        /// previous estimates let later progress events subtract only the change.
        /// </summary>
        private bool _bRequiredSpaceVerified;
        private bool _bShowLowDiskSpaceMessage;
        private double _dRequiredSpaceCurrent;
        private double _dRequiredSpacePrevious;
        /// <summary>
        /// Sum of the outstanding estimates of every active download in all instances;
        /// CheckForLowDiskSpaceMsg removes this instance's share when its download completes.
        /// </summary>
        private static double _dTotalRequiredSpace;
        /// <summary>
        /// Holds the handle of the asynchronous unzip started after a local-share copy; EndInvoke
        /// is passed as the completion callback.
        /// </summary>
        private IAsyncResult _asyncResult;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Creates only the product download client; the theme client is created per theme
        /// download. The database and service managers are shared singletons.
        /// </summary>
        public ProductViewModel(Product objProduct)
        {
            _objProduct = objProduct;
            _objDownloadClient = new DownloadFileAsyncExtended();
            _strProductRootPath = Config.ProductLocalFilePath;
            _objDatabaseManager = DatabaseManager.Instance;
            _objServiceManager = ServiceManager.Instance;
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// The setter raises TotalProductsDownloadingCountChanged on every assignment, so each ++
        /// and -- on this property notifies listeners once.
        /// </summary>
        public static int TotalProductsDownloading
        {
            get
            {
                return _iTotalProductsDownloading;
            }

            set
            {
                _iTotalProductsDownloading = value;

                if (TotalProductsDownloadingCountChanged != null)
                {
                    TotalProductsDownloadingCountChanged(null, null);
                }
            }
        }

        #region Data Assignments

        public string ID
        {
            get
            {
                return _objProduct.ID;
            }

            set
            {
                _objProduct.ID = value;
            }
        }

        public bool ShowAnimation
        {
            get
            {
                return _objProduct.ShowAnimation;
            }

            // Mirrors into BookInfoViewModel.Instance, which is shared, so whichever product last
            // assigns this value sets what the book-info panel shows; the same holds for the other
            // setters that copy into BookInfoViewModel.
            set
            {
                _objProduct.ShowAnimation = value;
                BookInfoViewModel.Instance.ShowAnimation = _objProduct.ShowAnimation;
                RaisePropertyChanged("ShowAnimation");
            }
        }

        public bool ProductMenuVisibility
        {
            get
            {
                return _objProduct.ProductMenuVisibility;
            }

            set
            {
                _objProduct.ProductMenuVisibility = value;
                RaisePropertyChanged("ProductMenuVisibility");
            }
        }

        public bool BookInfoAnalyticsVisbility
        {
            get
            {
                return _objProduct.BookInfoAnalyticsVisbility;
            }

            private set
            {
                _objProduct.BookInfoAnalyticsVisbility = value;
                RaisePropertyChanged("BookInfoAnalyticsVisbility");
            }
        }

        public String ProductPath
        {
            get
            {
                return _objProduct.ProductPath;
            }

            private set
            {
                _objProduct.ProductPath = value;
                RaisePropertyChanged("ProductPath");
            }
        }

        public Visibility Visible
        {
            get
            {
                return _objProduct.Visible;
            }

            // Writes are dropped without a change notification while AllowVisibilityChange is
            // false.
            set
            {
                if (_bAllowVisibilityChange)
                {
                    _objProduct.Visible = value;
                    RaisePropertyChanged("Visible");
                }
            }
        }

        public string Name
        {
            get
            {
                return _objProduct.Name;
            }

            set
            {
                _objProduct.Name = value;
            }
        }

        public string Author
        {
            get
            {
                return _objProduct.Author;
            }

            set
            {
                _objProduct.Author = value;
            }
        }

        public string Description
        {
            get
            {
                return _objProduct.Description;
            }

            set
            {
                _objProduct.Description = value;
            }
        }

        public string ListImagePath
        {
            get
            {
                return _objProduct.ListImagePath;
            }

            set
            {
                _objProduct.ListImagePath = value;
            }
        }

        public string GridImagePath
        {
            get
            {
                return _objProduct.GridImagePath;
            }

            set
            {
                _objProduct.GridImagePath = value;
            }
        }

        public string ProductServerPath
        {
            get
            {
                return _objProduct.ProductServerPath;
            }

            set
            {
                _objProduct.ProductServerPath = value;
            }
        }

        public string ReadingLevel
        {
            get
            {
                return _objProduct.ReadingLevel;
            }

            set
            {
                _objProduct.ReadingLevel = value;
            }
        }

        public string ISBN10
        {
            get
            {
                return _objProduct.ISBN10;
            }

            set
            {
                _objProduct.ISBN10 = value;
            }
        }

        public string ISBN13
        {
            get
            {
                return _objProduct.ISBN13;
            }

            set
            {
                _objProduct.ISBN13 = value;
            }
        }

        public ProductType Type
        {
            get
            {
                return _objProduct.Type;
            }

            set
            {
                _objProduct.Type = value;
            }
        }

        public string LaunchToolId
        {
            get
            {
                return _objProduct.LaunchToolId;
            }

            set
            {
                _objProduct.LaunchToolId = value;
            }
        }

        public string LaunchToolType
        {
            get
            {
                return _objProduct.LaunchToolType;
            }

            set
            {
                _objProduct.LaunchToolType = value;
            }
        }

        public bool PssUpdatePswdVisibility
        {
            get
            {
                return _objProduct.PssUpdatePswdVisibility;
            }

            set
            {
                _objProduct.PssUpdatePswdVisibility = value;
            }
        }

        public string UDID
        {
            get
            {
                return _objProduct.UDID;
            }

            set
            {
                _objProduct.UDID = value;
            }
        }

        public string ProductRootDirectory
        {
            get
            {
                return _strProductRootPath;
            }
        }

        public string RenderMetadata
        {
            get
            {
                return _objProduct.RenderMetadata;
            }

            set
            {
                _objProduct.RenderMetadata = value;
            }
        }

        public int ThumbnailHeight
        {
            get
            {
                return _objProduct.ThumbnailHeight;
            }

            set
            {
                _objProduct.ThumbnailHeight = value;
            }
        }

        public int ThumbnailWidth
        {
            get
            {
                return _objProduct.ThumbnailWidth;
            }

            set
            {
                _objProduct.ThumbnailWidth = value;
            }
        }

        public int DownloadedPercentage
        {
            get
            {
                return _objProduct.DownloadedPercentage;
            }

            // Setting 100 clears OptionalUpdate and ForceUpdate, raising their own notifications,
            // then the shared ForceUpdateValueChanged, all before this property's own change
            // notification; any other value leaves the update flags alone.
            set
            {
                _objProduct.DownloadedPercentage = value;
                BookInfoViewModel.Instance.DownloadedPercentage = _objProduct.DownloadedPercentage;
                if (DownloadedPercentage == 100)
                {
                    OptionalUpdate = false;
                    ForceUpdate = false;
                    if (ForceUpdateValueChanged != null)
                    {
                        ForceUpdateValueChanged(null, null);
                    }
                }

                RaisePropertyChanged("DownloadedPercentage");
            }
        }

        public int ReadingLevelAsInteger
        {
            get
            {
                return _objProduct.ReadingLevelAsInteger;
            }
        }

        public double DownloadedSize
        {
            get
            {
                return _objProduct.DownloadedSize;
            }

            set
            {
                _objProduct.DownloadedSize = value;
            }
        }

        public double TotalSize
        {
            get
            {
                return _objProduct.TotalSize;
            }

            // Recomputes the percentage from the current DownloadedSize, so callers set
            // DownloadedSize first. A result that rounds to 100 is skipped, so this setter never
            // itself triggers the update-flag reset in DownloadedPercentage. Example: 40 of 50
            // bytes gives 80; 4,997 of 5,000 gives 99.94, which rounds to 100 and leaves the
            // percentage unchanged. Zero or the -1 archived sentinel skips the recompute entirely.
            set
            {
                _objProduct.TotalSize = value;

                if (TotalSize > 0)
                    if (Convert.ToInt32(((DownloadedSize / value) * 100)) != 100)
                    {
                        DownloadedPercentage = Convert.ToInt32(((DownloadedSize / value) * 100));
                    }
            }
        }

        public bool IsDownloaded
        {
            get
            {
                return _objProduct.IsDownloaded;
            }

            set
            {
                _objProduct.IsDownloaded = value;
                BookInfoViewModel.Instance.Downloaded = _objProduct.IsDownloaded;
                RaisePropertyChanged("IsDownloaded");
            }
        }

        public bool IsArchivable
        {
            get
            {
                return _objProduct.IsArchivable;
            }
        }

        public bool IsProductExtracted
        {
            get
            {
                return _objProduct.IsProductExtracted;
            }

            set
            {
                _objProduct.IsProductExtracted = value;
            }
        }

        public bool IsDownloading
        {
            get
            {
                return _objProduct.IsDownloading;
            }

            set
            {
                _objProduct.IsDownloading = value;
                BookInfoViewModel.Instance.Downloading = _objProduct.IsDownloading;
                RaisePropertyChanged("IsDownloading");
            }
        }

        public bool IsPaused
        {
            get
            {
                return _objProduct.IsPaused;
            }

            set
            {
                _objProduct.IsPaused = value;
                BookInfoViewModel.Instance.Downloading = _objProduct.IsDownloading;
                RaisePropertyChanged("IsPaused");
            }
        }

        public bool IsPreProcessing
        {
            get
            {
                return _objProduct.IsPreProcessing;
            }

            set
            {
                _objProduct.IsPreProcessing = value;
                RaisePropertyChanged("IsPreProcessing");
            }
        }

        public bool IsReaderThemeDownloading
        {
            get
            {
                return _objProduct.IsReaderThemeDownloading;
            }

            set
            {
                _objProduct.IsReaderThemeDownloading = value;
                RaisePropertyChanged("IsReaderThemeDownloading");
            }
        }

        public bool Load
        {
            get
            {
                return _bLoad;
            }

            // Raises a notification only when the value actually changes, unlike the other
            // notifying setters here, which notify on every allowed write.
            set
            {
                if (_bLoad == value)
                {
                    return;
                }

                _bLoad = value;
                RaisePropertyChanged("Load");
            }
        }

        public Boolean Selected
        {
            get
            {
                return _objProduct.Selected;
            }

            // Raises the shared ProductSelectionChanged after every write, even when the value is
            // unchanged, so listeners hear every assignment and not only actual changes.
            set
            {
                _objProduct.Selected = value;
                RaisePropertyChanged("Selected");
                if (ProductSelectionChanged != null)
                {
                    ProductSelectionChanged(null, null);
                }
            }
        }

        public Boolean CollectionChangable
        {
            get
            {
                return _objProduct.CollectionChangable;
            }

            set
            {
                _objProduct.CollectionChangable = value;
            }
        }

        public bool ShowReadingLevelInfo
        {
            get
            {
                return _objProduct.ShowReadingLevelInfo;
            }
        }

        public bool ManageSessionData
        {
            get
            {
                return _objProduct.ManageSessionData;
            }
        }

        public bool AllowVisibilityChange
        {
            get
            {
                return _bAllowVisibilityChange;
            }

            set
            {
                _bAllowVisibilityChange = value;
            }
        }

        public string ModifiedDate
        {
            get
            {
                return _objProduct.ModifiedDate;
            }

            set
            {
                _objProduct.ModifiedDate = value;
            }
        }

        public string SysDate
        {
            get
            {
                return _objProduct.SysDate;
            }

            set
            {
                _objProduct.SysDate = value;
            }
        }

        public string SubStartDate
        {
            get
            {
                return _objProduct.SubStartDate;
            }

            set
            {
                _objProduct.SubStartDate = value;
            }
        }

        public string SubExpiryDate
        {
            get
            {
                return _objProduct.SubExpiryDate;
            }

            set
            {
                _objProduct.SubExpiryDate = value;
            }
        }

        public string ExpiryPeriod
        {
            get
            {
                return _objProduct.ExpirtyPeriod;
            }

            set
            {
                _objProduct.ExpirtyPeriod = value;

                RaisePropertyChanged("ExpiryPeriod");
            }
        }

        public bool ExpiryPeriodVisibility
        {
            get
            {
                return _objProduct.ExpirtyPeriodVisibility;
            }

            set
            {
                _objProduct.ExpirtyPeriodVisibility = value;
                RaisePropertyChanged("ExpiryPeriodVisibility");
            }
        }

        public ICommand SelectProduct
        {
            get
            {
                // The can-execute delegate returns true, so the command is never disabled; guards
                // such as Archiving and IsPreProcessing are checked inside OnClick instead.
                if (_cmdSelectProduct == null)
                {
                    _cmdSelectProduct = new DelegateCommand(new Action(OnClick), delegate
                    {
                        return true;
                    });
                }

                return _cmdSelectProduct;
            }
        }

        public ICommand UpgradeProduct
        {
            get
            {
                if (_cmdUpgradeProduct == null)
                {
                    // Also always executable; OnUpgradeClick itself returns early while Archiving.
                    _cmdUpgradeProduct = new DelegateCommand(new Action(OnUpgradeClick), delegate
                    {
                        return true;
                    });
                }

                return _cmdUpgradeProduct;
            }
        }

        public String Key
        {
            get
            {
                return _objProduct.Key;
            }

            set
            {
                _objProduct.Key = value;
            }
        }

        public ICommand InkPadClick
        {
            get
            {
                if (_cmdInkPad == null)
                {
                    _cmdInkPad = new DelegateCommand(new Action(OnInkPadClick), delegate
                    {
                        return true;
                    });
                }

                return _cmdInkPad;
            }
        }

        public string ProductOrder
        {
            get
            {
                return _objProduct.ProductOrder;
            }

            set
            {
                _objProduct.ProductOrder = value;
            }
        }

        public int ProductOrderAsInteger
        {
            get
            {
                return _objProduct.ProductOrderAsInteger;
            }
        }

        public bool IsArchived
        {
            get
            {
                return _objProduct.IsArchived;
            }

            set
            {
                _objProduct.IsArchived = value;
            }
        }

        public bool IsRedownloaded
        {
            get
            {
                return _objProduct.IsRedownloaded;
            }

            set
            {
                _objProduct.IsRedownloaded = value;
            }
        }

        public bool OptionalUpdate
        {
            get
            {
                return _objProduct.OptionalUpdate;
            }

            set
            {
                _objProduct.OptionalUpdate = value;
                BookInfoViewModel.Instance.OptionalUpdate = _objProduct.OptionalUpdate;
                RaisePropertyChanged("OptionalUpdate");
            }
        }

        public bool ForceUpdate
        {
            get
            {
                return _objProduct.ForceUpdate;
            }

            set
            {
                _objProduct.ForceUpdate = value;
                BookInfoViewModel.Instance.ForceUpdate = _objProduct.ForceUpdate;
                RaisePropertyChanged("ForceUpdate");
            }
        }

        public string Version
        {
            get
            {
                return _objProduct.Version;
            }

            set
            {
                _objProduct.Version = value;
                RaisePropertyChanged("Version");
            }
        }

        public bool Archiving
        {
            get
            {
                return _objProduct.Archiving;
            }

            set
            {
                _objProduct.Archiving = value;
                RaisePropertyChanged("Archiving");
            }
        }

        public ContentUpdateType UpdateType
        {
            get
            {
                return _objProduct.UpdateType;
            }

            set
            {
                _objProduct.UpdateType = value;
                RaisePropertyChanged("UpdateType");
            }
        }

        public string KeyWords
        {
            get
            {
                return _objProduct.KeyWords;
            }

            set
            {
                _objProduct.KeyWords = value;
            }
        }

        public string ReaderThemeID
        {
            get
            {
                return _objProduct.ReaderThemeID;
            }

            set
            {
                _objProduct.ReaderThemeID = value;
            }
        }

        public string ReaderThemeVersion
        {
            get
            {
                return _objProduct.ReaderThemeVersion;
            }

            set
            {
                _objProduct.ReaderThemeVersion = value;
            }
        }

        public List<ProductFilters> ListProductFilters
        {
            get
            {
                return _objProduct.ListProductFilters;
            }

            set
            {
                _objProduct.ListProductFilters = value;
            }
        }

        public ResourceType ResourceType
        {
            get
            {
                return _objProduct.ResourceType;
            }

            set
            {
                _objProduct.ResourceType = value;
            }
        }

        public string ThumbnailVersion
        {
            get
            {
                return _objProduct.ThumbnailVersion;
            }

            set
            {
                _objProduct.ThumbnailVersion = value;
            }
        }

        public ICommand PssUpdatePswdClick
        {
            get
            {
                if (_cmdPssUpdatePswd == null)
                {
                    // Runs OnPssUpdatePswdClick, which hands this product's ID and LaunchToolId to
                    // the shared PssViewModel.
                    _cmdPssUpdatePswd = new DelegateCommand(OnPssUpdatePswdClick, delegate
                    {
                        return true;
                    });
                }

                return _cmdPssUpdatePswd;
            }
        }

        public bool CancelLocalFileDownload
        {
            get
            {
                return _objProduct.CancelLocalFileDownload;
            }

            // Checked after each 1 MB block in WriteContentInBuildPath; PauseDownload sets it and
            // CopyContentFromLocalServer clears it before a copy starts.
            set
            {
                _objProduct.CancelLocalFileDownload = value;
                RaisePropertyChanged("CancelLocalFileDownload");
            }
        }

        public String PreProcessingMsg
        {
            get
            {
                return _objProduct.PreProcessingMsg;
            }

            set
            {
                _objProduct.PreProcessingMsg = value;
                BookInfoViewModel.Instance.PreProcessingMsg = value;

                RaisePropertyChanged("PreProcessingMsg");
            }
        }

        public string Parent
        {
            get
            {
                return _objProduct.Parent;
            }

            set
            {
                _objProduct.Parent = value;
            }
        }

        public bool Folder
        {
            get
            {
                return _objProduct.Folder;
            }

            set
            {
                _objProduct.Folder = value;
            }
        }

        public bool Favourite
        {
            get
            {
                return _objProduct.Favourite;
            }

            set
            {
                _objProduct.Favourite = value;
                BookInfoViewModel.Instance.Favourite = _objProduct.Favourite;
                RaisePropertyChanged("Favourite");
            }
        }

        public bool Assigned
        {
            get
            {
                return _objProduct.Assigned;
            }

            set
            {
                _objProduct.Assigned = value;
                RaisePropertyChanged("Assigned");
            }
        }

        public string Genre
        {
            get
            {
                return _objProduct.Genre;
            }

            set
            {
                _objProduct.Genre = value;
                RaisePropertyChanged("Genre");
            }
        }

        public string LexileLevel
        {
            get
            {
                return _objProduct.LexileLevel;
            }
            set
            {
                _objProduct.LexileLevel = value;
                RaisePropertyChanged("LexileLevel");
            }
        }

        public string DraReadingLevel
        {
            get
            {
                return _objProduct.DraReadingLevel;
            }
            set 
            {
                _objProduct.DraReadingLevel = value;
                RaisePropertyChanged("DraReadingLevel");
            }
        }

        public string GuidedReadingLevel
        {
            get
            {
                return _objProduct.GuidedReadingLevel;
            }
            set
            {
                _objProduct.GuidedReadingLevel = value;
                RaisePropertyChanged("GuidedReadingLevel");
            }
        }

        public string Language
        {
            get
            {
                return _objProduct.Language;
            }

            set
            {
                _objProduct.Language = value;
                RaisePropertyChanged("Language");
            }
        }

        public string GradeFrom
        {
            get
            { 
                return _objProduct.GradeFrom; 
            }

            set
            {
                _objProduct.GradeFrom = value;
                RaisePropertyChanged("GradeFrom");
            }
        }
        
        public string GradeTo
        {
            get
            {
                return _objProduct.GradeTo;
            }

            set
            {
                _objProduct.GradeTo = value;
                RaisePropertyChanged("GradeTo");
            }
        }

        public string GradeLevel
        {
            get
            {
                return _objProduct.GradeLevel;
            }

            set
            {
                _objProduct.GradeLevel = value;
                RaisePropertyChanged("GradeLevel");
            }
        }

        public string BookType
        {
            get
            {
                return _objProduct.BookType;
            }

            set
            {
                _objProduct.BookType = value;
                RaisePropertyChanged("BookType");
            }
        }

        public string Publisher
        {
            get
            {
                return _objProduct.Publisher;
            }

            set
            {
                _objProduct.Publisher = value;
                RaisePropertyChanged("Publisher");
            }
        }

        public string Subject
        {
            get
            {
                return _objProduct.Subject;
            }

            set
            {
                _objProduct.Subject = value;
                RaisePropertyChanged("Subject");
            }
        }

        public string Subject2
        {
            get
            {
                return _objProduct.Subject2;
            }

            set
            {
                _objProduct.Subject2 = value;
                RaisePropertyChanged("Subject2");
            }
        }

        public string ReadingEarly
        {
            get
            {
                return _objProduct.ReadingEarly;
            }

            set
            {
                _objProduct.ReadingEarly = value;
                RaisePropertyChanged("ReadingEarly");
            }
        }

        public string TCMReadingLevel
        {
            get
            {
                return _objProduct.TCMReadingLevel;
            }

            set
            {
                _objProduct.TCMReadingLevel = value;
                RaisePropertyChanged("TCMReadingLevel");
            }
        }

        public string AgeFrom
        {
            get
            {
                return _objProduct.AgeFrom;
            }

            set
            {
                _objProduct.AgeFrom = value;
                RaisePropertyChanged("AgeFrom");
            }
        }

        public string AgeTo
        {
            get
            {
                return _objProduct.AgeTo;
            }

            set
            {
                _objProduct.AgeTo = value;
                RaisePropertyChanged("AgeTo");
            }
        }

        #endregion Data Assignments

        #endregion Properties

        #region Private Methods
        private void OnPssUpdatePswdClick()
        {
            PssViewModel.Instance.GetPssDetails(ID, LaunchToolId);
        }

        /// <summary>
        /// Converts a given <see cref="String"/> in the format, MM-DD-YYYY HH:MM:SS to a UTC <see cref="DateTime"/>
        /// </summary>
        /// <param name="strDateTime"> <see cref="String"/> in the format, MM-DD-YYYY HH:MM:SS</param>
        /// <returns> a <see cref="DateTime"/></returns>
        private DateTime GetFormatedDateTime(String strDateTime)
        {
            // Splits on the single space into date and time, then on '-' and ':'; date parts [2],
            // [0] and [1] become year, month and day. Fewer than two space-separated parts, fewer
            // than three subparts, non-numeric text, fractional seconds or out-of-range values
            // throw, and nothing here catches that.
            String[] strSplittedDateTime = strDateTime.Split(' ');
            String strDate = strSplittedDateTime[0];
            String strTime = strSplittedDateTime[1];

            String[] strSplittedDate = strDate.Split('-');
            String[] strSplittedTime = strTime.Split(':');

            DateTime dtHelper;
            DateTime.TryParse(strDateTime, out dtHelper);

            // The result is tagged UTC without any conversion, so the string must already be in
            // the time base it is compared in.
            DateTime dtFormatedDateTime = new DateTime(int.Parse(strSplittedDate[2]), int.Parse(strSplittedDate[0]), int.Parse(strSplittedDate[1]), int.Parse(strSplittedTime[0]), int.Parse(strSplittedTime[1]), int.Parse(strSplittedTime[2]), DateTimeKind.Utc);

            return dtFormatedDateTime;
        }

        private bool ConfirmProductValidity()
        {
            bool bResult = true;
            // In read-only mode the license is treated as valid without reading any dates.
            if (Config.ReadOnlyMode)
            {
                return bResult;
            }

            DateTime dtSysDate = GetFormatedDateTime(SysDate);
            DateTime dtSubExpiryDate = GetFormatedDateTime(SubExpiryDate);

            // The current time is taken in the "GMT Standard Time" zone, then printed and
            // re-parsed through GetFormatedDateTime so it has whole-second precision and the same
            // UTC tag as the server dates. FindSystemTimeZoneById throws if that zone is not
            // registered on the machine, and the exception is not caught here.
            TimeZoneInfo tstZones = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");
            DateTime dtCurrentDate = TimeZoneInfo.ConvertTime(DateTime.Now, tstZones);

            String strCurrentDateTime = dtCurrentDate.ToString("MM-dd-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            dtCurrentDate = GetFormatedDateTime(strCurrentDateTime);

            // If the device clock is at least one full day behind the server's SysDate, SysDate is
            // used as the current time, so rolling the clock back cannot extend a license; a gap
            // of less than a day leaves the device time in use.
            TimeSpan ts = dtCurrentDate.Subtract(dtSysDate);
            if (ts.Days < 0)
            {
                dtCurrentDate = dtSysDate;
            }

            ts = dtCurrentDate.Subtract(dtSubExpiryDate);

            // Any positive component means the current time is at least one second past expiry,
            // because a negative span has no positive components. Example: two hours past expiry
            // gives Hours = 2 and fails the check; one day before expiry gives Days = -1 and
            // passes.
            if (ts.Seconds > 0 || ts.Minutes > 0 || ts.Hours > 0 || ts.Days > 0)
            {
                CommonUtil.ShowMessage(evranex.Properties.Resources.LINCESE_EXPIRED_MSG);
                // Only a downloaded, archivable and extracted product is archived on expiry; other
                // products just get the message and a false result.
                if (IsDownloaded && IsArchivable && IsProductExtracted)
                    ArchiveVM.Instance.ArchiveProduct(this);
                bResult = false;
            }
            return bResult;
        }

        #region Event Handlers

        private void OnClick()
        {
            // Clicks are ignored while the product is being archived or extracted.
            if ((Archiving) || IsPreProcessing)
            {
                return;
            }

            // The license check runs only when both dates are present; a product missing either is
            // treated as valid here.
            if (!String.IsNullOrEmpty(SysDate) && !String.IsNullOrEmpty(SubExpiryDate))
            {
                if (!ConfirmProductValidity())
                {
                    return;
                }
            }

            // In selection mode a click only toggles Selected, and nothing is downloaded or
            // opened.
            if (ProductsViewModel.Instance.Mode == ProductMode.SelectionMode)
            {
                toggleSelection();
            }
            else
            {
                // Channel products skip the download states and open directly; every other type
                // goes through download, pause or open.
                if (_objProduct.Type != ProductType.Channel)
                {
                    if (IsDownloaded == false)
                    {
                        // A click on a product that is downloading pauses it, so the same tile
                        // action both starts and pauses a transfer.
                        if (IsDownloading == false)
                        {
                            Download();
                        }
                        else
                        {
                            PauseDownload();
                        }
                    }
                    else
                    {
                        // A pending forced update replaces opening: the product is archived with
                        // UpdateType set, and ForceUpdateOnArchiveComplete downloads it again when
                        // told the archive succeeded.
                        if (ForceUpdate)
                        {
                            UpdateType = ContentUpdateType.ForceUpdate;
                            ForceUpdate = false;
                            ArchiveVM.Instance.ArchiveProduct(this);
                            return;
                        }
                        OpenProduct();
                    }
                }
                else
                {
                    OpenProduct();
                }
            }
        }

        private void OnUpgradeClick()
        {
            // Unlike OnClick, this does not check IsPreProcessing, and a downloaded product is
            // archived for an optional update rather than opened.
            if (Archiving)
            {
                return;
            }

            if (!String.IsNullOrEmpty(SysDate) && !String.IsNullOrEmpty(SubExpiryDate))
            {
                if (!ConfirmProductValidity())
                {
                    return;
                }
            }
            if (ProductsViewModel.Instance.Mode == ProductMode.SelectionMode)
            {
                toggleSelection();
            }
            else
            {
                if (IsDownloaded == false)
                {
                    Download();
                }
                else
                {
                    // Archiving is set first so further clicks on either command return early
                    // while the archive runs; UpdateType tells ForceUpdateOnArchiveComplete which
                    // flag to restore if archiving fails.
                    Archiving = true;
                    UpdateType = ContentUpdateType.OptionalUpdate;
                    OptionalUpdate = false;
                    ProductMenuVisibility = false;
                    ArchiveVM.Instance.ArchiveProduct(this);
                }
            }
        }

        #endregion Event Handlers

        /// <summary>
        /// Raises the instance event with this product as sender, so a listener can tell which
        /// product's selection changed.
        /// </summary>
        private void RaiseProductSelectionForCollectionMovementChangedEvent()
        {
            if (ProductSelectionForCollectionMovementChanged != null)
            {
                ProductSelectionForCollectionMovementChanged(this, new EventArgs());
            }
        }

        #region Content Handling

        private void Download()
        {
            // A failed network ping stops here before any state changes.
            bool isConnected = MainViewModel.Instance.PingNetwork();

            if (isConnected == false)
            {
                CommonUtil.ShowMessage(evranex.Properties.Resources.INTERNET_UNAVAILABLE);
                return;
            }

            // The test is equality with ServicePointManager.DefaultConnectionLimit: once that many
            // downloads are running across all products, a new one is refused with a message.
            if (TotalProductsDownloading == ServicePointManager.DefaultConnectionLimit)
            {
                CommonUtil.ShowMessage(evranex.Properties.Resources.MAX_DOWNLOAD_LIMIT_MSG);
                return;
            }
            IsDownloading = true;

            // -1 for both sizes is the sentinel SetToArchivedState leaves behind, meaning no
            // partial data: the database row is reset to not downloaded with zero sizes and a
            // fresh download starts. Any other values resume.
            if (DownloadedSize == -1 && TotalSize == -1)
            {
                DownloadedPercentage = 0;

                _objDatabaseManager.UpdateIsProductDownloaded(ID, "NO".ToUpper(), 0, 0, null);
                CommonUtil.createDirectory(ProductRootDirectory);

                StartDownload(false);
            }
            else
            {
                StartDownload(true);
            }
        }

        private void StartDownload(bool bResume)
        {
            try
            {
                // Resetting this makes the first progress event of this transfer add a fresh
                // estimate to the shared disk-space total.
                _bRequiredSpaceVerified = false;
                // Handlers are added on every start and removed in DownloadCompleted, or in
                // GetFileFromServerContentPath when the file comes from a local share.
                _objDownloadClient.DownloadProgressChanged += DownloadProgressChanged;
                _objDownloadClient.DownloadCompleted += DownloadCompleted;
                _objDownloadClient.ProgressUpdateFrequency = DownloadFileAsyncExtended.UpdateFrequency.BUFFER_100KB;

                TotalProductsDownloading++;

                string strFilePath = string.Empty;

                // Non-archived content keeps the server file's own extension inside a folder named
                // after the ID: a server path ending in "/book.epub?sig=x" is cut at "?" and saved
                // as root + ID + "\" + ID + ".epub". If the path is not an absolute URI or has no
                // extension, strFilePath stays empty.
                if (_objProduct.ResourceType == ResourceType.NonArchived)
                {
                    if (!String.IsNullOrEmpty(_objProduct.ProductServerPath))
                    {
                        string productServerPath = string.Empty;

                        if (_objProduct.ProductServerPath.Contains("?"))
                        {
                            productServerPath = _objProduct.ProductServerPath.Split('?')[0];
                        }
                        else
                        {
                            productServerPath = _objProduct.ProductServerPath;
                        }

                        if (System.Uri.IsWellFormedUriString(productServerPath, UriKind.Absolute))
                        {
                            Uri productUri = new Uri(productServerPath);
                            if (Path.HasExtension(productUri.AbsoluteUri))
                            {
                                string productExtension = Path.GetExtension(productUri.AbsoluteUri);
                                String strFormatFolderPath = _strProductRootPath + ID;

                                if (!Directory.Exists(strFormatFolderPath))
                                {
                                    Directory.CreateDirectory(strFormatFolderPath);
                                }
                                else if (!bResume)
                                {
                                    // A fresh, non-resume download wipes the folder so no stale
                                    // partial file is picked up.
                                    Directory.Delete(strFormatFolderPath, true);
                                    Directory.CreateDirectory(strFormatFolderPath);
                                }

                                strFilePath = strFormatFolderPath + "\\" + ID + productExtension;
                            }
                        }
                    }
                }
                else
                {
                    // Archived content is saved as a single zip directly in the root folder, the
                    // path Unzip later reads.
                    strFilePath = _strProductRootPath + ID + CommonUtil.ConcatenateString(".", "zip");
                }

                // The DownloadParams object is the user token handed back in progress and
                // completion events, where it accumulates the byte counts.
                DownloadParams param = new DownloadParams();
                param.Uri = new Uri(ProductServerPath);
                param.Path = strFilePath;
                param.ExtraInfo = ID;

                // The server is told START for a new file and INPROGRESS when a partial file is
                // already on disk.
                string strArg = "&downloadStatus=START";

                if (File.Exists(strFilePath))
                {
                    strArg = "&downloadStatus=INPROGRESS";
                }

                // For zipped content a one-shot 100 ms dispatcher timer runs UpdateEncryption,
                // refreshing the stored encryption key from the service while the transfer
                // proceeds.
                if (_objProduct.ResourceType != ResourceType.NonArchived)
                {
                    DispatcherTimer timer = new DispatcherTimer();
                    timer.Tick += UpdateEncryption;
                    timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                    timer.Start();
                }

                string strURL = "";

                string localContentPath = LanConfigurationInfoViewModel.Instance.LocalContentPath;
                bool localContentExist = false;

                IsDownloading = true;

                // For a new download the sizes are zeroed; TotalSize = 0 skips the percentage
                // recompute in its setter.
                if (!bResume)
                {
                    DownloadedPercentage = 0;
                    DownloadedSize = 0;
                    TotalSize = 0;
                }

                // The existence check may issue an HTTP HEAD request, so it and the start of the
                // transfer run on a new thread; the returned URL is kept only in the captured
                // local.
                Thread downloadThread = new Thread(() =>
                {
                    localContentExist = IsLocalContentExist();
                    strURL = DownloadContent(bResume, strFilePath, param, strArg, strURL, localContentPath, localContentExist);
                });

                downloadThread.Start();

            }
            catch (Exception ex)
            {
                evranex.com.utils.HandleException.ExceptionLogging(Config.LogFile, "StartDownload() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private string DownloadContent(bool bResume, string strFilePath, DownloadParams param, string strArg, string strURL, string localContentPath, bool localContentExist)
        {
            // The LAN source is used only when the content was found there and the LAN popup
            // setting is visible; otherwise the server URL gets the login token in place of
            // [TOKEN] and the status argument appended.
            if (localContentExist && ComponentVisibilityManager.Instance.LanPopupVisibility == true)
            {
                strURL = GetFileFromServerContentPath(bResume, strFilePath, param, strURL, localContentPath);
            }
            else
            {
                strURL = ProductServerPath.Replace("[TOKEN]", LoginVM.Instance.Token) + strArg;
                // Passes bResume so the client can continue a partial file.
                _objDownloadClient.DowloadFileAsync(strURL, strFilePath, param, bResume);
            }
            return strURL;
        }

        private bool IsLocalContentExist()
        {
            bool localContentExist = false;
            string localContentPath = LanConfigurationInfoViewModel.Instance.LocalContentPath;

            if (!String.IsNullOrEmpty(localContentPath))
            {
                if (Directory.Exists(localContentPath))
                {
                    if (File.Exists(localContentPath + "\\" + ID + "." + "zip"))
                    {
                        return true;
                    }
                }

                if (!String.IsNullOrEmpty(localContentPath) || (!String.IsNullOrEmpty(LanConfigurationInfoViewModel.Instance.UserName) && !String.IsNullOrEmpty(LanConfigurationInfoViewModel.Instance.Password)))
                {
                    string strURL = "http://" + localContentPath + "/" + ID + "." + "zip";
                    localContentExist = CheckIfIntranetContentExist(localContentExist, strURL);
                }
            }

            return localContentExist;
        }

        /// <summary>
        /// Sends a HEAD request, so only headers travel. Any response that does not throw counts as
        /// present; GetResponse throws for error status codes such as 404 and for timeouts or
        /// unreachable hosts, all of which give false. The incoming localContentExist value is
        /// overwritten on every path.
        /// </summary>
        private static bool CheckIfIntranetContentExist(bool localContentExist, string strURL)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)System.Net.WebRequest.Create(strURL);
                webRequest.Method = "HEAD";

                // Credentials are attached only when both user name and password are set.
                if (!String.IsNullOrEmpty(LanConfigurationInfoViewModel.Instance.UserName) && !String.IsNullOrEmpty(LanConfigurationInfoViewModel.Instance.Password))
                {
                    webRequest.Credentials = new NetworkCredential(LanConfigurationInfoViewModel.Instance.UserName, LanConfigurationInfoViewModel.Instance.Password);
                }

                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    localContentExist = true;
                }
            }
            catch (Exception)
            {
                localContentExist = false;
            }

            return localContentExist;
        }

        private string GetFileFromServerContentPath(bool bResume, string strFilePath, DownloadParams param, string strURL, string localContentPath)
        {
            // A file on the share is copied rather than downloaded; otherwise the intranet URL is
            // fetched over HTTP with the LAN credentials, through the normal progress and
            // completion handlers.
            if (File.Exists(localContentPath + "\\" + ID + "." + "zip"))
            {
                ThreadStart copyContentStart = null;
                String localSourceFilePath = localContentPath + "\\" + ID + "." + "zip";

                if (File.Exists(localSourceFilePath))
                {
                    // The copy raises none of the download client's events, so the handlers
                    // attached in StartDownload are removed; otherwise the next StartDownload
                    // would attach a second copy of each.
                    _objDownloadClient.DownloadProgressChanged -= DownloadProgressChanged;
                    _objDownloadClient.DownloadCompleted -= DownloadCompleted;
                    // TotalSize comes from the source file length; its setter recomputes the
                    // percentage against the current DownloadedSize.
                    TotalSize = (new FileInfo(localSourceFilePath)).Length;
                    // An existing destination is removed because WriteContentInBuildPath opens it
                    // with FileMode.CreateNew, which fails if the file exists; a local copy
                    // therefore always starts from the first byte.
                    if (File.Exists(strFilePath))
                    {
                        File.Delete(strFilePath);
                    }
                    if (copyContentStart == null)
                        copyContentStart = delegate ()
                       {

                           CopyContentFromLocalServer(localSourceFilePath, strFilePath);

                           // Extraction and the theme copy run only after a complete copy; a
                           // paused or failed copy stops here.
                           if (DownloadedPercentage == 100)
                           {
                               Action unzipAction = () =>
                               {
                                   Unzip();
                                   CopyThemeFromLocalContentServer(localContentPath);

                               };
                               // Delegate BeginInvoke runs Unzip and the theme copy on a
                               // thread-pool thread with EndInvoke as the callback; this
                               // asynchronous delegate form exists only on .NET Framework.
                               _asyncResult = unzipAction.BeginInvoke(new AsyncCallback(unzipAction.EndInvoke), null);
                           }
                       };
                    Thread copyContentThread = new Thread(copyContentStart);
                    copyContentThread.Start();
                }

            }
            else if (!String.IsNullOrEmpty(LanConfigurationInfoViewModel.Instance.LocalContentPath) || (!String.IsNullOrEmpty(LanConfigurationInfoViewModel.Instance.UserName) && !String.IsNullOrEmpty(LanConfigurationInfoViewModel.Instance.Password)))
            {
                strURL = "http://" + localContentPath + "/" + ID + "." + "zip";
                // The HTTP fallback always passes credentials, built from whatever user name and
                // password are set, including empty ones.
                _objDownloadClient.DowloadFileAsync(strURL, strFilePath, param, bResume, false, 0,
                new NetworkCredential(LanConfigurationInfoViewModel.Instance.UserName, LanConfigurationInfoViewModel.Instance.Password));
            }
            return strURL;
        }

        public void CopyContentFromLocalServer(string sourceFilePath, string destFilePath)
        {
            byte[] buffer = new byte[1024 * 1024];

            // Cleared before copying so a pause from an earlier transfer does not stop this one at
            // the first block.
            CancelLocalFileDownload = false;
            // Copy errors are logged, not rethrown; the state update below still runs and judges
            // the copy from the sizes reached.
            try
            {
                WriteContentInBuildPath(sourceFilePath, destFilePath, buffer);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ProductViewModel :: CopyContentFromLocalServer() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }

            IsDownloading = false;
            if (TotalSize > 0)
            {
                // Floor, unlike the rounding in the TotalSize setter, so 100 is reached only when
                // every byte was copied: 1,048,575 of 1,048,576 bytes gives 99.9999 and becomes
                // 99.
                DownloadedPercentage = Convert.ToInt32(Math.Floor(DownloadedSize / TotalSize * 100));
            }

            IsDownloaded = DownloadedPercentage == 100;

            // The counter is lowered on both branches, balancing the increment in StartDownload.
            if (DownloadedPercentage == 100)
            {
                IsDownloaded = true;
                TotalProductsDownloading--;
            }
            else
            {
                IsDownloaded = false;
                TotalProductsDownloading--;
            }
        }

        private void WriteContentInBuildPath(string sourceFilePath, string destFilePath, byte[] buffer)
        {
            // Reads the source with FileMode.Open and creates the destination with CreateNew,
            // which throws if it already exists.
            using (System.IO.FileStream source = new System.IO.FileStream(sourceFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                long fileLength = source.Length;
                using (System.IO.FileStream dest = new System.IO.FileStream(destFilePath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write))
                {
                    long totalBytes = 0;
                    int currentBlockSize = 0;

                    // For each block, DownloadedSize is set before TotalSize so the TotalSize
                    // setter recomputes the percentage from fresh numbers. Example: a 3.5 MB
                    // source is read as 1, 1, 1 and 0.5 MB blocks; after the second block
                    // 2,097,152 of 3,670,016 bytes gives 57.14 percent.
                    while ((currentBlockSize = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        totalBytes += currentBlockSize;
                        double persentage = (double)totalBytes * 100.0 / fileLength;
                        DownloadedSize = totalBytes;
                        TotalSize = fileLength;
                        dest.Write(buffer, 0, currentBlockSize);

                        OnProgressChanged(persentage, CancelLocalFileDownload);
                        // Cancellation is checked after the block is written and ProgressChanged
                        // raised, so a pause leaves whole blocks on disk and the flag reaches
                        // listeners before the loop stops.
                        if (CancelLocalFileDownload)
                            break;
                    }
                }
            }
        }

        private void OnProgressChanged(double percentage, bool cancel)
        {
            // The handler is copied to a local first, so a subscriber removed on another thread
            // between the null check and the call cannot cause a null invocation.
            ProgressChangeDelegate handler = ProgressChanged;
            if (handler != null)
                handler(percentage, cancel);
        }

        private void CopyThemeFromLocalContentServer(string localContentPath)
        {
            try
            {
                // localThemeFilePath is the zip on the share; sourceThemeFilePath is the
                // destination under Config.ReaderThemePath that UnzipReaderTheme reads.
                String localThemeFilePath = localContentPath + @"/Themes/" + ReaderThemeID + "." + "zip";
                String sourceThemeFilePath = Config.ReaderThemePath + ReaderThemeID + "." + "zip";
                if (!Directory.Exists(Config.ReaderThemePath))
                {
                    Directory.CreateDirectory(Config.ReaderThemePath);
                }
                // Copies only when the theme is not already extracted and the share has it.
                // File.Copy fails if the destination zip already exists; that and any other error
                // is logged.
                if (!Directory.Exists(Config.ReaderThemePath + ReaderThemeID) && File.Exists(localThemeFilePath))
                {
                    File.Copy(localThemeFilePath, sourceThemeFilePath);
                    double dThemeSize = (new FileInfo(localThemeFilePath)).Length, dThemeCopied;
                    // Spins re-reading the destination length until it equals the source length
                    // before unzipping; there is no timeout.
                    do
                    {
                        FileInfo readerThemeFileInfo = new FileInfo(sourceThemeFilePath);
                        dThemeCopied = readerThemeFileInfo.Length;
                    }
                    while (dThemeSize != dThemeCopied);
                    if (File.Exists(sourceThemeFilePath))
                    {
                        UnzipReaderTheme();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "CopyThemeFromLocalContentServer() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void UpdateEncryption(object sender, EventArgs e)
        {
            // One-shot tick: the timer is stopped and detached first, so
            // UpdateProductEncryptionKey runs once per started download.
            DispatcherTimer timer = (DispatcherTimer)sender;
            timer.Stop();
            timer.Tick -= UpdateEncryption;
            timer = null;

            UpdateProductEncryptionKey();
        }

        private void DownloadProgressChanged(object sender, FileDownloadProgressChangedEventArgs e)
        {
            try
            {
                // Byte counts are stored on the DownloadParams token because DownloadCompleted
                // later compares them to decide whether the file is complete. DownloadedSize is
                // set before TotalSize so the TotalSize setter works out the percentage from the
                // newest count.
                DownloadParams dParams = (DownloadParams)e.userToken;
                dParams.TotalByte = e.TotalBytesToReceive;
                dParams.ReceivedByte = e.BytesReceived;
                DownloadedSize = dParams.ReceivedByte;
                TotalSize = e.TotalBytesToReceive;
                // Every progress event, at the update frequency set in StartDownload, re-checks
                // disk space and can pause the download.
                VerifyRequiredSpace();
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "DownloadProgressChanged() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void VerifyRequiredSpace()
        {
            // Estimates in whole megabytes: remaining and total bytes are converted to int and
            // divided by 1,048,576 with integer division, and the total is counted another 1.5
            // times on top. Example: total 104,857,600 bytes, 41,943,040 received: remaining 60 MB
            // plus 100 × 1.5 = 150 MB gives 210 MB. Sizes above Int32.MaxValue bytes throw
            // OverflowException, which DownloadProgressChanged logs, skipping the check.
            double dDownloadedSpace = Convert.ToInt32((Convert.ToInt32(TotalSize) - Convert.ToInt32(DownloadedSize))) / 1048576;
            double dAdditionalSpaceRequired = ((Convert.ToInt32(TotalSize) / 1048576) * 1.5);
            _dRequiredSpaceCurrent = dDownloadedSpace + dAdditionalSpaceRequired;

            if (_dRequiredSpacePrevious == 0.0)
            {
                _dRequiredSpacePrevious = _dRequiredSpaceCurrent;
            }

            // The first estimate of a transfer is added whole to the shared total; later ones
            // subtract only the drop since the previous estimate. Continuing the example, at
            // 52,428,800 bytes received the estimate is 200 MB and the shared total falls by 10.
            if (!_bRequiredSpaceVerified)
            {
                _dTotalRequiredSpace += _dRequiredSpaceCurrent;
            }
            else
            {
                _dTotalRequiredSpace -= (_dRequiredSpacePrevious - _dRequiredSpaceCurrent);
                _dRequiredSpacePrevious = _dRequiredSpaceCurrent;
            }

            // When free space is below the combined estimate of all active downloads, this one is
            // paused and its message is deferred to the completion event, in
            // CheckForLowDiskSpaceMsg.
            if (!IsEnoughDiskSpaceAvailable(_dTotalRequiredSpace))
            {
                PauseDownload();
                _bShowLowDiskSpaceMessage = true;
            }

            _bRequiredSpaceVerified = true;
        }

        private void DownloadCompleted(object sender, FileDownloadCompletedEventArgs e)
        {
            DownloadParams dParams = (DownloadParams)e.userToken;

            try
            {
                // Releases this transfer's disk reservation before anything else, and shows the
                // low-space message if the download was paused for space.
                CheckForLowDiskSpaceMsg();

                DownloadFileAsyncExtended downloadClient = (DownloadFileAsyncExtended)sender;

                // Handlers are detached after a short pause; StartDownload attaches them again on
                // the next start.
                Thread.Sleep(100);
                _objDownloadClient.DownloadProgressChanged -= DownloadProgressChanged;
                _objDownloadClient.DownloadCompleted -= DownloadCompleted;

                // A complete transfer, received equal to total with a non-zero total, is saved as
                // downloaded with path state "zipped" and sets IsRedownloaded for a previously
                // archived product; a partial one saves the byte counts for a later resume; a zero
                // total writes nothing.
                if (dParams.ReceivedByte == dParams.TotalByte && dParams.TotalByte != 0)
                {
                    _objDatabaseManager.UpdateIsProductDownloaded(ID, "YES".ToUpper(), dParams.ReceivedByte,
                                    dParams.TotalByte, "zipped".ToLower());

                    if (IsArchived)
                    {
                        IsRedownloaded = true;
                    }

                    // If another product's low-space message is on screen, an Enter keystroke is
                    // sent to the active window through SendKeys to dismiss it.
                    if (_bLowDiskSpaceMessageAppearing)
                    {
                        SendKeys.SendWait("{Enter}");
                        _bLowDiskSpaceMessageAppearing = false;
                    }
                }
                else if (dParams.TotalByte != 0)
                {
                    _objDatabaseManager.UpdateIsProductDownloaded(ID, "NO".ToUpper(), dParams.ReceivedByte,
                                    dParams.TotalByte, null);
                }

                // Errors are reported only for transfers that were not cancelled, only when the
                // network ping fails, and only when this is the last active download; the counter
                // still includes this one because it is lowered at the very end.
                if (!downloadClient.cancelDownload)
                {
                    bool isConnected = MainViewModel.Instance.PingNetwork();
                    if (isConnected == false)
                    {
                        if (e.ErrorMessage != null && Network.IsAvailable == false && isConnected == false && TotalProductsDownloading == 1)
                        {
                            CommonUtil.ShowMessage(evranex.Properties.Resources.INTERNET_UNAVAILABLE);
                        }
                        else if (e.ErrorMessage != null && Network.IsAvailable && TotalProductsDownloading == 1)
                        {
                            CommonUtil.ShowMessage(Errors.GetMessage((int)Errors.ErrorCodes.NO_RESPONSE, "COD106: ", LoginVM.Instance.UserInfo.Type));
                            HandleException.ExceptionLogging(Config.LogFile, "DownloadCompleted() " + e.ErrorMessage, String.Empty, Config.WriteLog);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "DownloadCompleted() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }

            // The steps from here run even after an exception above.
            IsDownloading = false;

            if (TotalSize > 0)
            {
                // Floor makes 100 mean every byte arrived; 1,023 of 1,024 bytes gives 99 and the
                // product stays not downloaded.
                DownloadedPercentage = Convert.ToInt32(Math.Floor(DownloadedSize / TotalSize * 100));
            }

            IsDownloaded = DownloadedPercentage == 100;

            if (IsDownloaded)
            {
                // Download_Completed is raised through the application dispatcher, so its
                // listeners run on the UI thread.
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                {
                    if (Download_Completed != null)
                    {
                        Download_Completed(null, null);
                    }
                });

                // Non-archived files need no extraction: they are recorded as "themed" and shown
                // as ready at once. Zipped content goes through Unzip, which runs before the
                // active-download counter is lowered.
                if (_objProduct.ResourceType == ResourceType.NonArchived)
                {
                    UpdateType = ContentUpdateType.Themed;

                    DatabaseManager.Instance.UpdateIsProductUpzipped(ID, "YES", "themed");
                    IsProductExtracted = true;

                    UpdateThumbnailView();
                    GC.Collect();
                }
                else
                {
                    Unzip();
                }
            }
            TotalProductsDownloading--;
        }

        private void UpdateProductEncryptionKey()
        {
            // Asynchronous service request; the callback stores the product's key in the database
            // only when a product came back, and logs any failure.
            _objServiceManager.GetProductData(ID, LoginVM.Instance.UserName, delegate (Product objProduct)
            {
                try
                {
                    if (objProduct != null)
                    {
                        _objDatabaseManager.UpdateProductEncryptionKey(objProduct);
                    }
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "OnUnzipComplete(), OnResponseReceived Handler from _objServiceManager.GetProductData ::: " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
            });
        }

        private void UpdateDownloadStatus()
        {
            // On a returned product the encryption key is saved for zipped content only, this view
            // model's fields are refreshed from the server copy, and the server is told the
            // download completed. A null product skips all three.
            _objServiceManager.GetProductData(ID, LoginVM.Instance.UserName, delegate (Product objProduct)
            {
                try
                {
                    if (objProduct != null)
                    {
                        if (objProduct.ResourceType != ResourceType.NonArchived)
                        {
                            _objDatabaseManager.UpdateProductEncryptionKey(objProduct);
                        }
                        UpdateProductViewModelInstance(objProduct);
                        OnContentDownloadUpdateServer();
                    }
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "OnUnzipComplete(), OnResponseReceived Handler from _objServiceManager.GetProductData ::: " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
            });
        }

        private void CheckForLowDiskSpaceMsg()
        {
            // Removes this transfer's last estimate from the shared total and zeroes both
            // estimates, so the next transfer starts fresh in VerifyRequiredSpace.
            _dTotalRequiredSpace -= _dRequiredSpacePrevious;
            _dRequiredSpacePrevious = 0;
            _dRequiredSpaceCurrent = 0;
            if (_bShowLowDiskSpaceMessage)
            {
                // The shared flag is true only for the duration of ShowMessage, the window in
                // which another instance's DownloadCompleted sends Enter to dismiss it.
                _bLowDiskSpaceMessageAppearing = true;
                CommonUtil.ShowMessage(evranex.Properties.Resources.NOT_ENOUGH_MEMORY_MSG);
                _bLowDiskSpaceMessageAppearing = false;
                _bShowLowDiskSpaceMessage = false;
            }
        }

        private void StartReaderthemeDownload()
        {
            try
            {
                IsReaderThemeDownloading = true;

                if (!Directory.Exists(Config.ReaderThemePath))
                {
                    Directory.CreateDirectory(Config.ReaderThemePath);
                }

                // Depends on DownloadReaderTheme having created _objReaderThemeDownloadClient; if
                // it is null, the NullReferenceException is caught and logged.
                _objReaderThemeDownloadClient.DownloadProgressChanged += ReaderThemeDownloadProgressChanged;
                _objReaderThemeDownloadClient.DownloadCompleted += ReaderThemeDownloadCompleted;
                _objReaderThemeDownloadClient.ProgressUpdateFrequency = DownloadFileAsyncExtended.UpdateFrequency.BUFFER_100KB;

                // The URL template's [READER_THEME_ID] and [TENANT] placeholders are filled in,
                // and the zip lands at ReaderThemePath + ID + ".zip", the path UnzipReaderTheme
                // reads.
                string strURL = Config.ReaderThemeDownloadURL.Replace("[READER_THEME_ID]", ReaderThemeID).Replace("[TENANT]", Config.Tenant);
                string strFilePath = Config.ReaderThemePath + ReaderThemeID + CommonUtil.ConcatenateString(".", "zip");

                DownloadParams param = new DownloadParams();
                param.Uri = new Uri(strURL);
                param.Path = strFilePath;
                param.ExtraInfo = ReaderThemeID;
                // Always requests a resume, so a partial theme zip left on disk can be continued.
                _objReaderThemeDownloadClient.DowloadFileAsync(strURL, strFilePath, param, true);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "StartReaderthemeDownload() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void ReaderThemeDownloadProgressChanged(object sender, FileDownloadProgressChangedEventArgs e)
        {
            try
            {
                // Only records the byte counts on the token for ReaderThemeDownloadCompleted;
                // theme progress updates no UI and no disk-space estimate.
                DownloadParams dParams = (DownloadParams)e.userToken;
                dParams.TotalByte = e.TotalBytesToReceive;
                dParams.ReceivedByte = e.BytesReceived;
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "DownloadProgressChanged() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void ReaderThemeDownloadCompleted(object sender, FileDownloadCompletedEventArgs e)
        {
            DownloadParams dParams = (DownloadParams)e.userToken;

            try
            {
                IsReaderThemeDownloading = false;

                DownloadFileAsyncExtended downloadClient = (DownloadFileAsyncExtended)sender;

                Thread.Sleep(100);
                _objReaderThemeDownloadClient.DownloadProgressChanged -= ReaderThemeDownloadProgressChanged;
                _objReaderThemeDownloadClient.DownloadCompleted -= ReaderThemeDownloadCompleted;

                // Same completeness test as the product download; any shortfall or exception takes
                // the invalid-theme path, which still lets the product finish once its own
                // extraction is done.
                if (dParams.ReceivedByte == dParams.TotalByte && dParams.TotalByte != 0)
                {
                    UnzipReaderTheme();
                }
                else
                {
                    OnInvalidReaderThemeZip();
                }
            }
            catch (Exception ex)
            {
                OnInvalidReaderThemeZip();
                HandleException.ExceptionLogging(Config.LogFile, "DownloadCompleted() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void UnzipReaderTheme()
        {
            string strZipFilePath = Config.ReaderThemePath + ReaderThemeID + CommonUtil.ConcatenateString(".", "zip");
            FileInfo objFileInfo = new FileInfo(strZipFilePath);

            try
            {
                // A missing file, a zip that fails ZipFile.CheckZip, or any exception all end in
                // OnInvalidReaderThemeZip.
                if (objFileInfo.Exists)
                {
                    ShowAnimation = true;
                    bool bIsValidZip = ZipFile.CheckZip(strZipFilePath);
                    FileInfo objCheckedFileInfo = new FileInfo(strZipFilePath);

                    if (bIsValidZip)
                    {
                        // Extracts into a folder named after the theme ID beside the zip and
                        // deletes the zip afterwards; OnReaderThemeUnzipComplete runs when the
                        // task finishes.
                        UnzipTaskVO objUnzipTaskVO = new UnzipTaskVO();
                        objUnzipTaskVO.ZipFilePath = strZipFilePath;
                        objUnzipTaskVO.UnzipPath = Config.ReaderThemePath + ReaderThemeID;

                        objUnzipTaskVO.DeleteZipAfterExtraction = true;

                        Unzip objUnzip = new Unzip();

                        objUnzip.StartTask(objUnzipTaskVO, OnReaderThemeUnzipComplete);
                    }
                    else
                    {
                        OnInvalidReaderThemeZip();
                    }
                }
                else
                {
                    OnInvalidReaderThemeZip();
                }
            }
            catch (Exception ex)
            {
                OnInvalidReaderThemeZip();
                HandleException.ExceptionLogging(Config.LogFile, "ProductViewModel :: UnzipReaderTheme() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void OnInvalidReaderThemeZip()
        {
            // Starts, on the UI dispatcher, a 500 ms timer that waits for the product's own
            // extraction through UpdateUIOnUnzipComplete, so a theme failure does not block the
            // product from becoming ready.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                DispatcherTimer dTimer = new DispatcherTimer();
                dTimer.Tick += UpdateUIOnUnzipComplete;
                dTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                dTimer.Start();
            });
        }

        private void UpdateUIOnUnzipComplete(object sender, EventArgs e)
        {
            try
            {
                // With ProductPath empty the tick returns before stopping, so the timer keeps
                // firing until a path is set.
                if (String.IsNullOrEmpty(ProductPath))
                {
                    return;
                }

                // Stopped on each later tick and restarted only while ProductPath is neither
                // "unzipped" nor "themed", compared case-insensitively; once it is, polling ends
                // and the product is recorded as "unzipped" and marked extracted.
                DispatcherTimer timer = (DispatcherTimer)sender;
                timer.Stop();

                if (ProductPath.ToLower().Equals("unzipped".ToLower()) || ProductPath.ToLower().Equals("themed".ToLower()))
                {
                    timer.Tick -= CheckForContentUnzipComplete;
                    timer = null;

                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                    {
                        DatabaseManager.Instance.UpdateIsProductUpzipped(ID, "YES", "unzipped");

                        IsProductExtracted = true;

                        UpdateThumbnailView();
                        GC.Collect();
                    });
                }
                else
                {
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ProductsViewModel :: CheckForContentUnzipComplete() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private bool IsEnoughDiskSpaceAvailable(double lRequiredSpace)
        {
            // Measures the drive holding Config.ApplicationPath; free bytes are divided by
            // 1,048,576 as integers, so the comparison is in whole megabytes. Example:
            // 5,368,709,120 free bytes give 5,120 MB, enough for an estimate of 5,000 but not of
            // 5,121.
            DriveInfo objDrive = new DriveInfo(Path.GetPathRoot(Config.ApplicationPath));
            double dFreeSpace = objDrive.AvailableFreeSpace / (1024 * 1024);

            if (dFreeSpace < lRequiredSpace)
            {
                return false;
            }

            return true;
        }

        private void OnInvalidZip()
        {
            // Clears the extraction UI, picks the popup text by user type, with the support
            // address put in place of {{supportmail}} for non-sponsored users, archives the
            // product, and starts a one-shot 10 second timer that hides the popup.
            IsPreProcessing = false;
            PreProcessingMsg = "";
            UpdateType = ContentUpdateType.Themed;
            ShowAnimation = false;

            if (LoginVM.Instance.UserInfo.Type == UserType.Sponsored)
            {
                PopupViewModel.Instance.PopupMessage = evranex.Properties.Resources.INVALID_ZIP_LEARNER;
            }
            else
            {
                PopupViewModel.Instance.PopupMessage = evranex.Properties.Resources.INVALID_ZIP_OTHERS.Replace("{{supportmail}}", Config.SupportEmail);
            }
            ArchiveVM.Instance.ArchiveProduct(this);

            DispatcherTimer dTimer = new DispatcherTimer();
            dTimer.Interval = new TimeSpan(0, 0, 10);
            dTimer.Tick += HideInvalidZipMessage;
            dTimer.Start();
        }

        private void HideInvalidZipMessage(object sender, EventArgs e)
        {
            // One-shot: stops and detaches itself before hiding the popup.
            DispatcherTimer timer = (DispatcherTimer)sender;
            timer.Stop();
            timer.Tick -= HideInvalidZipMessage;
            PopupViewModel.Instance.DisplayMessagePopup = false;
        }

        #endregion Content Handling

        private void toggleSelection()
        {
            // Goes through the Selected setter, so the shared ProductSelectionChanged is raised as
            // well.
            Selected = !Selected;
        }

        private void OpenProduct()
        {
            // Closes the book-info and privacy-policy panels before launching.
            if (ComponentVisibilityManager.Instance.BookInfoVisibility)
            {                
                ComponentVisibilityManager.Instance.BookInfoVisibility = false;
            }

            if(ComponentVisibilityManager.Instance.PrivacyPolicyViewVisibility)
            {
                ComponentVisibilityManager.Instance.PrivacyPolicyViewVisibility = false;
            }

            // The ID "help" is skipped; any other product has its modified date set to now and
            // saved to the database before launch.
            if (ID != "help")
            {
                DateTime dtModifiedDate;
                string format;
                format = "MM/dd/yyyy hh:mm:ss.fff tt";
                DateTime.TryParseExact(DateTime.Now.ToString(format), format, null, DateTimeStyles.None, out dtModifiedDate);
                ModifiedDate = CommonUtil.GetCurrentDateTime();
                DatabaseManager.Instance.UpdateModifiedDate(ID, ModifiedDate);
            }

            // LaunchProduct is the one shared event here raised with the product as sender.
            if (LaunchProduct != null)
            {
                LaunchProduct(this, new EventArgs());
            }
        }

        #region External App
        
        private void OnInkPadClick()
        {   
            try
            {
                // The UI language, when set, is turned into a language code whose part before the
                // first '-' is appended as lang, so "en-US" becomes "en".
                String strProductLanguage = MultiLanguageViewModel.Instance.GetLanguage();
                String strProductLangCode = "";
                if (!String.IsNullOrEmpty(strProductLanguage))
                {
                    strProductLangCode = MultiLanguageViewModel.Instance.GetLanguageCode(strProductLanguage); 
                }

                // Builds a form-style parameter string: URL-encoded user name and password, then a
                // landing page under the student portal whose own parameters are joined with '|'
                // and end with the "#blog" fragment. The string goes to the internal browser with
                // the admin URL, where [TENANT] is filled in.
                StringBuilder sb = new StringBuilder();
                sb.Append("j_username=");
                sb.Append(CommonUtil.UrlEncode(LoginVM.Instance.UserName));
                sb.Append("&j_password=");
                sb.Append(CommonUtil.UrlEncode(LoginVM.Instance.Password));
                sb.Append("&hideHeaderFooter=true&landingPage=" + Config.StudentPortalURLBase + "/index.html&landingPageParam=");
                sb.Append("productId=");
                sb.Append(ID);
                sb.Append("|isNative=true");
                sb.Append("|tenant=");
                sb.Append(Config.Tenant);
                sb.Append("#blog");
                
                if (!String.IsNullOrEmpty(strProductLangCode))
                {
                    sb.Append("&lang=");
                    sb.Append(strProductLangCode.Split('-')[0]);
                }

                evranex.com.magic.vm.externalComponents.InternalBrowserManager.Instance.NavigateToURL(Config.AdminURL.Replace("[TENANT]", Config.Tenant), sb.ToString());
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "MultiLanguageViewModel :: OnInkPadClick() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        #endregion External App

        private void UpdateProductViewModelInstance(Product objProduct)
        {
            // Copies the server's descriptive, license and theme fields into this view model and
            // clears both update flags; ID, Type, sizes and download state keep their local
            // values.
            Name = objProduct.Name;
            Author = objProduct.Author;
            ThumbnailHeight = objProduct.ThumbnailHeight;
            ThumbnailWidth = objProduct.ThumbnailWidth;
            Description = objProduct.Description;
            ISBN10 = objProduct.ISBN10;
            ISBN13 = objProduct.ISBN13;
            ReadingLevel = objProduct.ReadingLevel;
            ProductServerPath = objProduct.ProductServerPath;
            UDID = objProduct.UDID;
            RenderMetadata = objProduct.RenderMetadata;
            SysDate = objProduct.SysDate;
            SubStartDate = objProduct.SubStartDate;
            SubExpiryDate = objProduct.SubExpiryDate;
            Key = objProduct.Key;
            ForceUpdate = false;
            OptionalUpdate = false;
            Version = objProduct.Version;
            KeyWords = objProduct.KeyWords;
            ReaderThemeID = objProduct.ReaderThemeID;
            ReaderThemeVersion = objProduct.ReaderThemeVersion;
            ResourceType = objProduct.ResourceType;
            ThumbnailVersion = objProduct.ThumbnailVersion;
        }

        private void OnContentDownloadUpdateServer()
        {
            try
            {
                // Builds the JSON body by string concatenation: productId is inserted without
                // quotes, as a JSON number, and the other values as quoted strings.
                StringBuilder sb = new StringBuilder();
                sb.Append(@"{""object"":{""downloadStatus"":""COMPLETED"", ""deviceType"":""" + Config.DeviceType + @""", ""appId"": """ + Config.AppID + @""", ""productId"": " + ID);
                sb.Append(@", ""token"": """ + LoginVM.Instance.Token + @""", ""uuid"": """ + UDID + @""", ""tenantName"": """ + Config.Tenant + @"""}}");

                ServiceManager.Instance.UpdateServerOnDownloadComplete(Config.DownloadCompeteStatusURL, sb.ToString());
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ProductViewModel :: OnContentDownloadUpdateServer() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void CheckForContentUnzipComplete(object sender, EventArgs e)
        {
            try
            {
                // Polled every 500 ms after the theme has been extracted; an empty ProductPath
                // returns before stopping the timer, so it keeps firing.
                if (String.IsNullOrEmpty(ProductPath))
                {
                    return;
                }

                DispatcherTimer timer = (DispatcherTimer)sender;
                timer.Stop();

                // Once OnUnzipComplete has set "unzipped", or the path already reads "themed", the
                // product is recorded and shown as "themed" and extracted, ending the poll;
                // otherwise the timer restarts.
                if (ProductPath.ToLower().Equals("unzipped".ToLower()) || ProductPath.ToLower().Equals("themed".ToLower()))
                {
                    timer.Tick -= CheckForContentUnzipComplete;
                    timer = null;

                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                    {
                        DatabaseManager.Instance.UpdateIsProductUpzipped(ID, "YES", "themed");
                        ProductPath = "themed";

                        IsProductExtracted = true;

                        UpdateThumbnailView();
                        GC.Collect();
                    });
                }
                else
                {
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ProductsViewModel :: CheckForContentUnzipComplete() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void UpdateThumbnailView()
        {
            // Resets the extraction indicators and shows the menu. A product with a Parent is
            // refreshed through its parent's child list while the back button is visible;
            // otherwise the whole list is rebuilt, except while a search filter is applied, when
            // the filtered view is left as it is.
            PreProcessingMsg = "";
            ShowAnimation = false;
            ProductMenuVisibility = true;
            IsPreProcessing = false;

            if (!String.IsNullOrEmpty(_objProduct.Parent) && ComponentVisibilityManager.Instance.MyResourcesBackButtonVisibility)
            {
                ProductsViewModel.Instance.ShowChildProduct(_objProduct.Parent);
            }
            else
            {
                if (!ProductsViewModel.Instance.SearchFilterApplied)
                {
                    ProductsViewModel.Instance.UpdateView(ViewUpdateBeginPoint.ByAll);
                }
            }
        }

        private void UpdateThemeDownloaded(object sender, EventArgs e)
        {
            try
            {
                // Same poll as CheckForContentUnzipComplete, started at one-second intervals by
                // ValidateAndDownloadReaderTheme when the stored theme is current, so it waits
                // only for the product's extraction.
                if (String.IsNullOrEmpty(ProductPath))
                {
                    return;
                }

                DispatcherTimer timer = (DispatcherTimer)sender;
                timer.Stop();

                if (ProductPath.ToLower().Equals("unzipped".ToLower()) || ProductPath.ToLower().Equals("themed".ToLower()))
                {
                    timer.Tick -= UpdateThemeDownloaded;
                    timer = null;

                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                    {
                        DatabaseManager.Instance.UpdateIsProductUpzipped(ID, "YES", "themed");
                        ProductPath = "themed";

                        IsProductExtracted = true;

                        UpdateThumbnailView();
                        GC.Collect();
                    });
                }
                else
                {
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ProductsViewModel :: CheckForContentUnzipComplete() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        public string GetExpiryPeriod()
        {
            string strExpiryPeriod = "";
            try
            {
                // Hidden in read-only mode or when expiry text is turned off, returning an empty
                // string.
                if (Config.ReadOnlyMode || !ComponentVisibilityManager.Instance.ProductExpiryTextVisibility)
                {
                    ExpiryPeriodVisibility = false;
                    return strExpiryPeriod;
                }

                DateTime dtSysDate = GetFormatedDateTime(SysDate);
                DateTime dtSubExpiryDate = GetFormatedDateTime(SubExpiryDate);

                TimeZoneInfo tstZones = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");
                DateTime dtCurrentDate = TimeZoneInfo.ConvertTime(DateTime.Now, tstZones);

                String strCurrentDateTime = dtCurrentDate.ToString("MM-dd-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                dtCurrentDate = GetFormatedDateTime(strCurrentDateTime);

                // Same clock handling as ConfirmProductValidity, except that Days <= 0 also
                // replaces a current time less than a full day after SysDate with SysDate.
                TimeSpan ts = dtCurrentDate.Subtract(dtSysDate);
                if (ts.Days <= 0)
                {
                    dtCurrentDate = dtSysDate;
                }

                ts = dtSubExpiryDate.Subtract(dtCurrentDate);

                int iDays;
                iDays = ts.Days;

                // The remaining days are rounded by the hours component: 5 days 3 hours counts as
                // 6, and 0 days minus 2 hours as -1; minutes alone do not count, so 0 days 0 hours
                // 40 minutes gives 0.
                if (ts.Hours > 0)
                {
                    iDays += 1;
                }
                else if (ts.Hours < 0)
                {
                    iDays -= 1;
                }

                // 1 to 30 days shows the "expires in" text, zero or less shows the fixed expired
                // text, and 31 or more hides the label.
                if (iDays > 0 && iDays < 31)
                {
                    strExpiryPeriod = evranex.Properties.Resources.EXPIRES_IN_TEXT + iDays.ToString() + evranex.Properties.Resources.DAYS_TEXT;
                    ExpiryPeriodVisibility = true;
                }
                else if (iDays <= 0)
                {
                    strExpiryPeriod = "License expired.";
                    ExpiryPeriodVisibility = true;
                }
                else
                {
                    ExpiryPeriodVisibility = false;
                }
            }
            catch (Exception ex)
            {
                // A parse failure, such as a missing date, is logged; the string is empty and
                // ExpiryPeriodVisibility keeps its previous value.
                HandleException.ExceptionLogging(Config.LogFile, "ProductViewModel :: GetExpiryPeriod() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }

            return strExpiryPeriod;
        }

        public void ValidateAndDownloadReaderTheme()
        {
            bool downloadThemeNow = false;
            try
            {
                downloadThemeNow = false;
                // Marks the product busy; it stays so until extraction ends in UpdateThumbnailView
                // or OnInvalidZip clears it.
                IsPreProcessing = true;
                DataSet dsReaderThemeInfo = DatabaseManager.Instance.FetchReaderThemeInfo(ReaderThemeID);

                // The theme is downloaded again when there is no data set, no row, or a stored
                // version whose string differs from ReaderThemeVersion, so "1.0" and "1" count as
                // different; its record is deleted first.
                if (dsReaderThemeInfo != null)
                {
                    if (dsReaderThemeInfo.Tables["ReaderThemeInfo"].Rows.Count > 0)
                    {
                        if (!dsReaderThemeInfo.Tables["ReaderThemeInfo"].Rows[0]["ReaderThemeVersion"].ToString().Equals(ReaderThemeVersion))
                        {
                            downloadThemeNow = true;
                        }
                    }
                    else 
                    {
                        downloadThemeNow = true;
                    }
                }
                else
                {
                    downloadThemeNow = true;
                }

                if (downloadThemeNow)
                {
                    DatabaseManager.Instance.DeleteReaderTheme(ReaderThemeID);
                    DownloadReaderTheme();
                }
                else
                {
                    // An up-to-date theme needs no work, so a one-second timer just waits for the
                    // product's extraction through UpdateThemeDownloaded.
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                    {
                        DispatcherTimer theTimer = new DispatcherTimer();
                        theTimer.Tick += UpdateThemeDownloaded;
                        theTimer.Interval = new TimeSpan(0, 0, 1);
                        theTimer.Start();
                    });
                }
            }
            catch (Exception ex)
            {
                // A missing ReaderThemeInfo table throws above and is only logged, leaving neither
                // a theme download nor a wait timer.
                HandleException.ExceptionLogging(Config.LogFile, "ProductViewModel :: ValidateAndDownloadReaderTheme() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        public void DownloadReaderTheme()
        {
            try
            {
                // Shows the busy state, hides the menu and marks the product not extracted while
                // the theme is fetched.
                ShowAnimation = true;
                ProductMenuVisibility = false;
                IsProductExtracted = false;

                // Any previous extraction of the theme is removed, ignoring failures such as
                // locked files.
                if (Directory.Exists(Config.ReaderThemePath + ReaderThemeID))
                {
                    try
                    {
                        Directory.Delete(Config.ReaderThemePath + ReaderThemeID, true);
                    }
                    catch
                    {
                    }
                }

                // A fresh client is created for each theme download; without network the
                // invalid-theme path still lets the product finish once its extraction completes.
                if (Network.IsAvailable)
                {
                    _objReaderThemeDownloadClient = new DownloadFileAsyncExtended();
                    StartReaderthemeDownload();
                }
                else
                {
                    OnInvalidReaderThemeZip();
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ProductViewModel :: DownloadReaderTheme() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        public void PauseDownload()
        {
            try
            {
                // Stops both kinds of transfer: the flag ends a local-share copy after its current
                // block, and CancelAsync cancels an HTTP download. Any exception is logged.
                CancelLocalFileDownload = true;
                _objDownloadClient.CancelAsync();
                IsPaused = true;
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PauseDownload() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        public void PauseReaderThemeDownload()
        {
            try
            {
                // Before any theme download the client is null; the resulting exception is caught
                // and logged.
                _objReaderThemeDownloadClient.CancelAsync();
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PauseReaderThemeDownload() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        public void SetToArchivedState()
        {
            // The -1 sizes are the sentinel Download reads to start from scratch; TotalSize -1
            // skips the percentage recompute, and a -1 percentage does not trigger the reset that
            // 100 does.
            DownloadedSize = -1;
            DownloadedPercentage = -1;
            IsDownloaded = false;
            IsDownloading = false;
            IsProductExtracted = false;
            Selected = false;
            TotalSize = -1;
            ProductMenuVisibility = false;
            ForceUpdate = false;
            OptionalUpdate = false;

            // Only book sets are flagged IsArchived, which makes their next complete download set
            // IsRedownloaded.
            if (Type.Equals(ProductType.BookSet))
            {
                IsArchived = true;
            }
            ProductsViewModel.Instance.UpdateView(ViewUpdateBeginPoint.ByAll);
        }

        public void Unzip()
        {
            IsPreProcessing = true;
            PreProcessingMsg = evranex.Properties.Resources.AWATING_EXTRACTION_MSG;
            // Reads the same root + ID + ".zip" path StartDownload writes for zipped content.
            string zipFilePath = _strProductRootPath + ID + CommonUtil.ConcatenateString(".", "zip");
            ShowAnimation = true;

            // Starts an asynchronous service refresh of the key, the metadata and the completed
            // status before extraction; its result may arrive at any point in the steps below.
            UpdateDownloadStatus();

            FileInfo fileInfoZip = new FileInfo(zipFilePath);
            // If the zip is missing nothing else happens, and the busy state set above stays on.
            if (fileInfoZip.Exists)
            {
                try
                {
                    _objDatabaseManager.UpdateIsProductDownloaded(ID, "YES".ToUpper(), DownloadedSize,
                                        TotalSize, "unzipping".ToLower());

                    bool bIsValidZip = ZipFile.CheckZip(zipFilePath);
                    FileInfo fileInfoCheckedZip = new FileInfo(zipFilePath);

                    // The zip must pass ZipFile.CheckZip and its length must equal TotalSize;
                    // extraction then goes to Config.ProductUnzipPath and deletes the zip
                    // afterwards, with OnUnzipComplete as the callback.
                    if (bIsValidZip && fileInfoCheckedZip.Length == TotalSize)
                    {
                        UnzipTaskVO objUnzipTaskVO = new UnzipTaskVO();
                        objUnzipTaskVO.ZipFilePath = zipFilePath;
                        objUnzipTaskVO.UnzipPath = Config.ProductUnzipPath;
                        objUnzipTaskVO.DeleteZipAfterExtraction = true;

                        Unzip objUnzip = new Unzip();
                        objUnzip.StartTask(objUnzipTaskVO, OnUnzipComplete);

                        PreProcessingMsg = evranex.Properties.Resources.EXTRACTING_MSG;
                    }
                    else
                    {
                        OnInvalidZip();
                    }

                    // Theme validation starts right after extraction is launched, or after
                    // OnInvalidZip, without waiting; the theme steps later wait for ProductPath
                    // through their own timers.
                    ValidateAndDownloadReaderTheme();
                }
                catch (Exception ex)
                {
                    OnInvalidZip();
                    HandleException.ExceptionLogging(Config.LogFile, "ProductViewModel :: Launch() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
            }
        }

        public void Dispose()
        {
            // Pauses an active transfer, leaving any partial data in place for a later resume.
            if (IsDownloading)
            {
                PauseDownload();
            }
        }

        public void ForceUpdateOnArchiveComplete(bool bErrorOnArchive)
        {
            // After a failed archive the product is restored as fully downloaded, and the update
            // flag matching UpdateType is set again with the menu shown.
            if (bErrorOnArchive)
            {
                IsDownloading = false;
                DownloadedPercentage = 100;
                if (UpdateType == ContentUpdateType.ForceUpdate)
                {
                    OptionalUpdate = false;
                    ForceUpdate = true;
                }
                else if (UpdateType == ContentUpdateType.OptionalUpdate)
                {
                    OptionalUpdate = true;
                    ForceUpdate = false;
                }
                ProductMenuVisibility = true;
                return;
            }

            // After a successful archive the product is downloaded again unless UpdateType is
            // Themed.
            if (!UpdateType.Equals(ContentUpdateType.Themed))
            {
                Download();
            }
        }

        public bool CheckTheme()
        {
            bool result = false;
            try
            {
                DataSet dsReaderThemeInfo = DatabaseManager.Instance.FetchReaderThemeInfo(ReaderThemeID);
                                
                // True only when a stored theme record exists and its version string equals
                // ReaderThemeVersion; errors are logged and give false.
                if (dsReaderThemeInfo != null && 
                    dsReaderThemeInfo.Tables["ReaderThemeInfo"].Rows.Count > 0 &&
                    dsReaderThemeInfo.Tables["ReaderThemeInfo"].Rows[0]["ReaderThemeVersion"].ToString().Equals(ReaderThemeVersion))
                {
                    result = true;                    
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ProductViewModel :: CheckTheme() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }

            return result;
        }

        public void UpdateThemeDownloadCompleteStatus()
        {
            // Acts on BookInfoViewModel's current product, not on this instance.
            DatabaseManager.Instance.UpdateIsProductUpzipped(BookInfoViewModel.Instance.ProductVM.ID, "YES", "themed");
            BookInfoViewModel.Instance.ProductVM.ProductPath = "themed";
        }
        
        public void UpdateHeight()
        {
            if (UpdateProductHeight != null)
            {
                UpdateProductHeight(null, null);
            }
        }

        public bool ConfirmValidity()
        {
            // Unlike the click handlers, this does not check that SysDate and SubExpiryDate are
            // set; outside read-only mode a null or malformed date makes GetFormatedDateTime throw
            // to the caller.
            return ConfirmProductValidity();
        }

        protected virtual void OnUnzipComplete()
        {
            PopupViewModel.Instance.PopupOpacity = 0;
            PreProcessingMsg = evranex.Properties.Resources.FINALIZING_MSG;
            UpdateType = ContentUpdateType.Themed;
            OptionalUpdate = false;
            ForceUpdate = false;
            // Setting ProductPath to "unzipped" is what the polling timers started by the theme
            // steps wait for before marking the product extracted.
            ProductPath = "unzipped";

            // Saves the product with both update flags cleared and the download row with path
            // state "unzipped".
            _objDatabaseManager.UpdateProductInfo(_objProduct, OptionalUpdate, ForceUpdate);
            _objDatabaseManager.UpdateIsProductDownloaded(ID, "YES".ToUpper(), DownloadedSize,
                    TotalSize, "unzipped".ToLower());
        }

        protected virtual void OnReaderThemeUnzipComplete()
        {
            try
            { 
                // Replaces the theme record with the current version, so CheckTheme and
                // ValidateAndDownloadReaderTheme treat the theme as up to date.
                DatabaseManager.Instance.DeleteReaderTheme(ReaderThemeID);
                _objDatabaseManager.InsertReaderThemeInfo(ReaderThemeID, ReaderThemeVersion);
            }
            catch(Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ProductsViewModel :: OnReaderThemeUnzipComplete() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }

            // Then polls every 500 ms on the UI dispatcher until the product's own extraction has
            // set ProductPath.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                DispatcherTimer dTimer = new DispatcherTimer();
                dTimer.Tick += CheckForContentUnzipComplete;
                dTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                dTimer.Start();
            });
        }
    }
    #endregion Private Methods
}
