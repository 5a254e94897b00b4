using System;
using MvvmFoundation.Wpf;
using evranex.com.magic.config;

namespace evranex.com.magic.vm
{
    /// <summary>The book-info panel: the product it shows and that product's download/update state, which the product tiles keep up to date.</summary>
    public class BookInfoViewModel : ObservableObject
    {
        #region Fields

        private static BookInfoViewModel _objInstance;
        private ProductViewModel _objProductVM;
        private bool _bShowAnimation;
        private int _iDownloadedPercentage;
        private bool _bDownloaded;
        private bool _bDownloading;
        private bool _bOptionalUpdate;
        private bool _bForceUpdate;
        private bool _bFavourite;
        private string _strPreProcessingMsg;

        #endregion

        #region Constructor

        private BookInfoViewModel()
        {
            if (_objInstance != null)
                throw new InvalidOperationException("BookInfoViewModel can only be instantiated once");
        }

        #endregion

        #region Properties

        /// <summary>The single instance.</summary>
        public static BookInfoViewModel Instance
        {
            get
            {
                if (_objInstance == null)
                    _objInstance = new BookInfoViewModel();

                return _objInstance;
            }
        }

        /// <summary>The product shown.</summary>
        public ProductViewModel ProductVM
        {
            get { return _objProductVM; }
        }

        /// <summary>Busy animation of the product.</summary>
        public bool ShowAnimation
        {
            get { return _bShowAnimation; }
            set { _bShowAnimation = value; RaisePropertyChanged("ShowAnimation"); }
        }

        /// <summary>Download progress in percent.</summary>
        public int DownloadedPercentage
        {
            get { return _iDownloadedPercentage; }
            set { _iDownloadedPercentage = value; RaisePropertyChanged("DownloadedPercentage"); }
        }

        /// <summary>Whether the product is downloaded.</summary>
        public bool Downloaded
        {
            get { return _bDownloaded; }
            set { _bDownloaded = value; RaisePropertyChanged("Downloaded"); }
        }

        /// <summary>Whether the product is downloading.</summary>
        public bool Downloading
        {
            get { return _bDownloading; }
            set { _bDownloading = value; RaisePropertyChanged("Downloading"); }
        }

        /// <summary>Whether an optional content update is offered.</summary>
        public bool OptionalUpdate
        {
            get { return _bOptionalUpdate; }
            set { _bOptionalUpdate = value; RaisePropertyChanged("OptionalUpdate"); }
        }

        /// <summary>Whether a content update is forced.</summary>
        public bool ForceUpdate
        {
            get { return _bForceUpdate; }
            set { _bForceUpdate = value; RaisePropertyChanged("ForceUpdate"); }
        }

        /// <summary>Whether the product is a favourite.</summary>
        public bool Favourite
        {
            get { return _bFavourite; }
            set { _bFavourite = value; RaisePropertyChanged("Favourite"); }
        }

        /// <summary>Text shown while the product is being prepared.</summary>
        public string PreProcessingMsg
        {
            get { return _strPreProcessingMsg; }
            set { _strPreProcessingMsg = value; RaisePropertyChanged("PreProcessingMsg"); }
        }

        #endregion

        #region Public Methods

        /// <summary>Shows the given product in the panel and opens the panel.</summary>
        public void InitiateValues(ProductViewModel objProductVM)
        {
            _objProductVM = objProductVM;
            RaisePropertyChanged("ProductVM");
            ApplyStyles();
            ComponentVisibilityManager.Instance.BookInfoVisibility = true;
        }

        /// <summary>Re-reads the shown product's state (e.g. after it was archived).</summary>
        public void ApplyStyles()
        {
            if (_objProductVM == null)
                return;

            ShowAnimation = _objProductVM.ShowAnimation;
            DownloadedPercentage = _objProductVM.DownloadedPercentage;
            Downloaded = _objProductVM.IsDownloaded;
            Downloading = _objProductVM.IsDownloading;
            OptionalUpdate = _objProductVM.OptionalUpdate;
            ForceUpdate = _objProductVM.ForceUpdate;
            Favourite = _objProductVM.Favourite;
            PreProcessingMsg = _objProductVM.PreProcessingMsg;
        }

        #endregion
    }
}
