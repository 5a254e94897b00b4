/*
 * Holds the single library view model that owns every product tile. It turns product records into
 * typed tile view models, resumes each product's unzip, theme or archive stage, and decides which
 * tiles are visible, selected and loaded. Visibility is rebuilt by UpdateView, which runs the
 * FILTER, COLLECTION, ORDER and RESOURCES stages in enum order through other singletons and then
 * recounts visible tiles; LoadUnloadProductViews then loads only the tiles inside the StartIndex
 * to EndIndex window. Launching goes through LaunchPage, a one-second timer and LaunchNow, which
 * either raises an update event or calls LaunchProduct to route by product type. Folder navigation
 * swaps the shell between library and folder layouts using CurrentFolderProductId and private
 * flags shared by LibraryViewVisibility and FolderViewVisibility.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.IO;
using System.Text;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.interfaces;
using MvvmFoundation.Wpf;
using evranex.com.magic.commands;
using System.Data;
using System.Linq;
using evranex.com.magic.vm.externalComponents;
using evranex.com.magic.vo;
using evranex.com.utils;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.vm;
using csecure.com.security;
using HtmlAgilityPack;
using evranex.com.magic.vm.Analytics;
using evranex.Properties;


namespace evranex.com.magic.vm
{
    using RusticiSoftware.TinCanAPILibrary.Model;
    using System.Windows.Threading;

    /// <summary>
    /// The main view model
    /// </summary>
    public class ProductsViewModel : ObservableObject, IActionableObject
    {
        #region Public Events

        /// <summary>
        /// Raised once downloads have stopped after CancelAllDownloads was called with the
        /// app-exiting flag; TotalProductsDownloadingCountChanged decides when.
        /// </summary>
        public event EventHandler ProductsDownloadCancelled;
        /// <summary>
        /// Raised by PromptSelected just before a downloaded product's SelectProduct command runs.
        /// </summary>
        public event EventHandler ProductLaunching;
        /// <summary>
        /// Raised by InvokeEvents with null sender and args whenever TitleAuthorVisibility is set.
        /// </summary>
        public event EventHandler UpdateLibraryHeight;
        /// <summary>
        /// Raised by LaunchNow instead of launching when the product has OptionalUpdate set; the
        /// product view model is the sender.
        /// </summary>
        public event EventHandler ProductOptionalUpdate;
        /// <summary>
        /// Raised by LaunchNow instead of launching when the product has ForceUpdate set; this is
        /// checked before the optional update.
        /// </summary>
        public event EventHandler ProductForceUpdate;
        /// <summary>
        /// Raised by LaunchPage before every launch except Excel, PDF, PowerPoint and Word
        /// products.
        /// </summary>
        public event EventHandler CloseBrowserInstance;
        /// <summary>
        /// Static event raised by LaunchPage for a product that is not downloaded, after
        /// BookInfoViewModel has been filled, and only when it has subscribers.
        /// </summary>
        public static event EventHandler DisplayBookInfo;

        #endregion

        #region

        /// <summary>
        /// Default tile load window used at construction and by Reset; the bounds are inclusive, so
        /// 0 to 50 loads up to 51 visible tiles.
        /// </summary>
        private const int INITIAL_START_INDEX   = 0;
        private const int INITIAL_END_INDEX     = 50;

        #endregion

        #region DataMembers

        /// <summary>
        /// Pairs of product ID and reader theme ID queued by DownloadReaderThemes for a fresh theme
        /// download; this class appends entries and never removes them.
        /// </summary>
        private List<KeyValuePair<string, string>> _lstReaderThemes = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Flat list kept alongside the observable collection, used for ID lookups in AddProduct
        /// and for picking out pre-processing products in Reset; both hold the same view model
        /// objects.
        /// </summary>
        private List<ProductViewModel> _lstAllProducts = new List<ProductViewModel>();
        /// <summary>
        /// Observable collection bound to the shelf; its order is the display order, and UpdateView
        /// passes it by ref so sorting and resource filtering can replace the instance.
        /// </summary>
        private ObservableCollection<ProductViewModel> _objAllProducts = new ObservableCollection<ProductViewModel>();
        /// <summary>
        /// Set by CancelAllDownloads; while true, the download counter reaching zero raises
        /// ProductsDownloadCancelled.
        /// </summary>
        bool _bAppExiting                 = false;
        private static ProductsViewModel _objInstance = null;
        private bool _bIsAnyDownloadInProgress = false;
        private bool _bProductsManipulation = false;
        private bool _bTitleAuthorVisbility = true;
        ICommand _cmdSearch;
        ICommand _cmdSearchCancel;
        
        /// <summary>
        /// The serach text to search
        /// </summary>
        private string _strSearchText;
        /// <summary>
        /// Search text recorded at the last search click or cancel; cleared by Reset.
        /// </summary>
        private string _strPrevSearchText;
        
        /// <summary>
        /// Running count of tiles selected while collections are being edited, kept by
        /// OnProductSelectionForCollectionMovementChanged and zeroed by
        /// DeselectAllForCollectionMovement.
        /// </summary>
        int _iNumProductsForCollectionMovementSelected;
        bool _bNoContent = false;
        private string _strLockScreenMsg;

        /// <summary>
        /// Reader used for the last launched EPUB; it stays null until one is opened, and the
        /// reader-backed members below depend on it.
        /// </summary>
        private BaseReaderManager _objBookReader;
        /// <summary>
        /// True after a search click with non-empty text; cleared by search cancel, an empty search
        /// and Reset.
        /// </summary>
        public bool SearchFilterApplied;
        /// <summary>
        /// Inclusive bounds of the tile load window, counted in visible tiles; set by
        /// ScrollProducts and reset to 0 and 50.
        /// </summary>
        public int StartIndex;
        public int EndIndex;
        /// <summary>
        /// ObjectID is stored by Open and PageNo by LaunchPage; this class only writes them.
        /// </summary>
        public string ObjectID;
        public string PageNo;
        /// <summary>
        /// Product chosen by LaunchPage and read by LaunchNow when the timer fires; a later
        /// LaunchPage call overwrites it.
        /// </summary>
        private ProductViewModel LinkedProduct;

        #endregion

        #region Singelton Implementation
        /// <summary>
        /// Each flag records that LibraryViewVisibility has already turned its shell button on;
        /// FolderViewVisibility clears a flag when it hides that button, so the button is turned on
        /// again on the next return to the library.
        /// </summary>
        private bool Sync_Check = false;
        private bool Teach_Noti_Check = false;
        private bool Assessment_Check = false;
        private bool admin_check = false;
        private bool Library_visibility = false;
        /// <summary>
        /// Filter panel state saved by FolderViewVisibility before it hides the panel, and restored
        /// by LibraryViewVisibility.
        /// </summary>
        private bool IsFilterViewVisible = false;
        private bool Search_check = false;
        private bool Sort_check = false;
        /// <summary>
        /// Private so creation goes through Instance; a second construction throws, which keeps the
        /// static event subscriptions below from being added twice.
        /// </summary>
        private ProductsViewModel()
        {
            if (_objInstance != null)
                throw new InvalidOperationException("ProductsViewModel can only be instantiated once");

            // Assigned before the registrations below so ActionableObjectManager receives this
            // instance rather than null.
            _objInstance = this;

            this.Mode                                           = ProductMode.LIB;
            StartIndex                                          = INITIAL_START_INDEX;
            EndIndex                                            = INITIAL_END_INDEX;

            // These static events come from ProductViewModel and ServiceManager, so download
            // counting, launching and theme checks for every tile land here.
            ProductViewModel.TotalProductsDownloadingCountChanged += new EventHandler(TotalProductsDownloadingCountChanged);
            ProductViewModel.LaunchProduct += new EventHandler(LaunchProduct);
            ServiceManager.Instance.CheckForContentThemeDownload += new EventHandler(CheckForProductThemeDownload);

            ActionableObjectManager.Instance.Register("Product", _objInstance);
            ActionableObjectManager.Instance.Register("Collaboration", _objInstance);
            
            // Goes through the property setter, so it also raises the change notification and
            // InvokeEvents; Products is still empty at this point, so no tile heights change.
            TitleAuthorVisibility = Config.TitleAuthorVisbility;
        }
       

        /// <summary>
        /// gives the singelton object of the view model
        /// </summary>
        public static ProductsViewModel Instance
        {
            // Created on first access; the constructor already sets _objInstance itself, so the
            // assignment here stores that same object.
            get
            {
                if (_objInstance == null)
                    _objInstance = new ProductsViewModel();

                return _objInstance;
            }
        }

        /// <summary>
        /// Whether tiles show title and author; the setter asks the library and every tile to
        /// recompute their height after the change.
        /// </summary>
        public bool TitleAuthorVisibility
        {
            get
            {
                return this._bTitleAuthorVisbility;
            }
            set
            {
                this._bTitleAuthorVisbility = value;
                this.RaisePropertyChanged("TitleAuthorVisibility");
                this.InvokeEvents();
            }
        }

        /// <summary>
        /// Raises UpdateLibraryHeight, then calls UpdateHeight on each tile in display order.
        /// </summary>
        private void InvokeEvents()
        {
            if (UpdateLibraryHeight != null)
            {
                UpdateLibraryHeight(null, null);
            }
            foreach (ProductViewModel item in this.Products)
            {
                item.UpdateHeight();
            }
        }
        
        #endregion

        #region Public Methods and Properties

        /// <summary>
        /// Tells whether user is in a mode to do products manipulation or not
        /// </summary>
        public bool ProductsManipulation
        {
            get
            {
                return _bProductsManipulation;
            }
            set
            {
                _bProductsManipulation = value;

                RaisePropertyChanged("ProductsManipulation");
            }
        }

        /// <summary>
        /// gives the collection of products
        /// </summary>
        public ObservableCollection<ProductViewModel> Products
        {
            get
            {
                return _objAllProducts;
            }
            // Replaces the collection without raising a property change, so WPF bindings to
            // Products are not told about the new instance.
            set
            {
                _objAllProducts = value;
            }
        }

        /// <summary>
        /// Says whether any file is being downlaoded or not
        /// </summary>
        public bool IsAnyDownloadInProgress
        {
            get
            {
                return _bIsAnyDownloadInProgress;
            }
            // Set from TotalProductsDownloadingCountChanged in this class; raises no change
            // notification.
            set
            {
                _bIsAnyDownloadInProgress = value;
            }
        }

        /// <summary>
        /// command to perform searching
        /// </summary>
        public ICommand SearchClick
        {
            get
            {
                // Built lazily once; the can-execute delegate always returns true, so the command
                // never disables the search button.
                if (_cmdSearch == null)
                {
                    _cmdSearch = new DelegateCommand(() => OnSearchClick(), () =>
                    {
                        return true;
                    });
                }
                return _cmdSearch;
            }
        }

        public ICommand SearchCancel
        {
            get
            {
                // Same lazy pattern as SearchClick, running OnSearchCancel.
                if (_cmdSearchCancel == null)
                {
                    _cmdSearchCancel = new DelegateCommand(() => OnSearchCancel(), () =>
                    {
                        return true;
                    });
                }
                return _cmdSearchCancel;
            }
        }

        /// <summary>
        /// provides the search text
        /// </summary>
        public String SearchText
        {
            get
            {
                return _strSearchText;
            }
            set
            {
                _strSearchText = value;
                // The cancel button shows whenever there is text, so clearing the box hides it
                // without running a search.
                SearchCancelVisibility = !string.IsNullOrEmpty(_strSearchText);
                RaisePropertyChanged("SearchText");
            }
        }

        private bool searchCancelVisibility;
        public bool SearchCancelVisibility
        {
            get
            {
                return searchCancelVisibility;
            }
            set
            {
                searchCancelVisibility = value;
                RaisePropertyChanged("SearchCancelVisibility");
            }
        }

        /// <summary>
        /// Changed only through SetToMode or by Open, which switches to LIB before opening a
        /// product.
        /// </summary>
        public ProductMode Mode
        {
            get;
            private set;
        }

        /// <summary>
        /// False until an EPUB has been launched, because _objBookReader is assigned only in
        /// LaunchProduct's EPUB case.
        /// </summary>
        public bool AllowDataSavingForcefully
        {
            get
            {
                return _objBookReader == null ? false : _objBookReader.AllowDataSavingForcefully;
            }
        }

        public bool CheckForProblematicProcesses
        {
            get
            {
                return _objBookReader == null ? false : _objBookReader.CheckForProblematicProcesses;
            }
            // Precondition for the setter: an EPUB must have been launched so that _objBookReader
            // is set; unlike the getter, it does not check for null.
            set
            {
                _objBookReader.CheckForProblematicProcesses = value;
            }
        }

        public BaseReaderManager BookReader
        {
            get
            {
                return _objBookReader;
            }
        }

        /// <summary>
        /// Set by TotalVisibleProductsOnShelf: true when no non-header tile is visible.
        /// </summary>
        public bool NoContent
        {
            get
            {
                return _bNoContent;
            }
            set
            {
                _bNoContent = value;
                RaisePropertyChanged("NoContent");
            }
        }

        public List<KeyValuePair<string, string>> LstReaderThemes
        {
            get { return _lstReaderThemes; }
        }

        /// <summary>
        /// Set by LaunchNow before the lock screen is shown for a forced or optional update.
        /// </summary>
        public string LockScreenMsg
        {
            get
            {
                return _strLockScreenMsg;
            }
            set
            {
                _strLockScreenMsg = value;
                RaisePropertyChanged("LockScreenMsg");
            }
        }

        /// <summary>
        /// ID of the folder product whose children are on screen, empty at the library root;
        /// LaunchProduct sets it for folders and the back-navigation methods clear it on reaching
        /// the root.
        /// </summary>
        private string _currentFolderProductId = string.Empty;
        public string CurrentFolderProductId 
        { 
            get
            {
                return this._currentFolderProductId;
            }
            set
            {
                this._currentFolderProductId = value;
            }
        }

        /// <summary>
        /// Adds Product to the collection and creates its view model
        /// </summary>
        /// <param name="objProductInfo">information about the product</param>
        public void AddProduct(Product objProductInfo)
        {
            // External resources, links and LTI tools are dropped entirely when external resources
            // are hidden, so they get no view model and no collection entry.
            if (objProductInfo.Type == ProductType.EXTERNAL_RESOURCE && !ComponentVisibilityManager.Instance.ShowExternalResources)
            {
                return;
            }
            if (objProductInfo.Type == ProductType.LINK_TYPE && !ComponentVisibilityManager.Instance.ShowExternalResources)
            {
                return;
            }
            if (objProductInfo.Type == ProductType.LTI_TOOL && !ComponentVisibilityManager.Instance.ShowExternalResources)
            {
                return;
            }
            // Duplicate check by ID against the flat list; a record whose ID is already known is
            // ignored rather than updated.
            ProductViewModel objTempProduct = _lstAllProducts.Find(objTemp => objTemp.ID == objProductInfo.ID);

            if (objTempProduct == null)
            {
                //Product doesn't exists. Add to the view and create its view model
                ProductViewModel objProduct = GetActualProductViewModel(objProductInfo);
                // The expiry period is computed once, when the tile is created.
                objProduct.ExpiryPeriod = objProduct.GetExpiryPeriod();

                // For a model not yet in the collection IndexOf returns -1, so the pre-increment
                // gives 0 and the new tile is inserted at the front of the shelf.
                int iIndex = _objAllProducts.IndexOf(objProduct);
                _objAllProducts.Insert(++iIndex, objProduct);

                _lstAllProducts.Add(objProduct);
                // The tile is also added, by ID, to the all-products collection held by
                // CollectionsViewModel.
                CollectionsViewModel.Instance.AddProductToAllProductsCollection(objProduct.ID);

                // CMS items skip the unzip step; every other product resumes the stage its
                // ProductPath records.
                if (objProduct.ResourceType != ResourceType.CMS)
                    UnzipProduct(objProduct);

                // Subscribed so that selection changes feed the collection-editing counter; Reset
                // removes this handler.
                objProduct.ProductSelectionForCollectionMovementChanged += new EventHandler(OnProductSelectionForCollectionMovementChanged);
            }
        }

        /// <summary>
        /// ProductPath holds a stage word, matched case-insensitively: "unzipping" deletes the
        /// existing ID folder under ProductRootDirectory and extracts again, "zipped" extracts,
        /// "unzipped" fetches the reader theme unless a sync is running, and "archiving" hands the
        /// product to ArchiveVM. Any other value, or an empty path, leaves the product as it is.
        /// </summary>
        private static void UnzipProduct(ProductViewModel objProduct)
        {
            if (!string.IsNullOrEmpty(objProduct.ProductPath))
            {
                if (objProduct.ProductPath.ToLower().Equals("unzipping".ToLower()))
                {
                    // The folder is deleted first so a fresh extraction does not merge with files
                    // already in it.
                    DeleteDirectory(objProduct.ProductRootDirectory + "\\" + objProduct.ID);
                    objProduct.Unzip();
                }
                else if (objProduct.ProductPath.ToLower().Equals("zipped".ToLower()))
                {
                    objProduct.Unzip();
                }
                else if (objProduct.ProductPath.ToLower().Equals("unzipped".ToLower()) && !SyncVM.Instance.SyncFlag)
                {
                    // While SyncVM.SyncFlag is set this theme step is skipped;
                    // CheckForProductThemeDownload makes the same sync check later.
                    objProduct.PreProcessingMsg = Resources.FINALIZING_MSG;
                    objProduct.ValidateAndDownloadReaderTheme();
                }
                else if (objProduct.ProductPath.ToLower().Equals("archiving".ToLower()))
                {
                    ArchiveVM.Instance.ArchiveProduct(objProduct);
                }
            }
        }

        /// <summary>
        /// Returns all the products selected for archiving
        /// </summary>
        /// <returns></returns>
        public List<ProductViewModel> GetProductsToArchive()
        {
            // Returns null when no tile is selected, and a possibly empty list when tiles are
            // selected but none qualify, so the two cases can be told apart.
            bool bIsAnyProductSelected = false;
            List<ProductViewModel> lstProductsToArchive = new List<ProductViewModel>();

            // A selected tile qualifies if it is downloaded, archivable, has ProductPath
            // "unzipped" or "themed", and is not a forced TOTAL update; each selected tile that
            // fails any test is deselected as a side effect.
            foreach (ProductViewModel objProduct in _objAllProducts)
            {
                if (objProduct.Selected)
                {
                    bIsAnyProductSelected = true;
                    if (objProduct.IsDownloaded)
                    {
                        if (objProduct.IsArchivable)
                        {
                            if (objProduct.ProductPath.ToLower().Equals("unzipped".ToLower()) || objProduct.ProductPath.ToLower().Equals("themed"))
                            {
                                // Example: a tile with ForceUpdate true and UpdateType TOTAL fails
                                // here and is deselected, while one with ForceUpdate true and any
                                // other update type is still archived.
                                if (!objProduct.ForceUpdate || !objProduct.UpdateType.Equals(ContentUpdateType.TOTAL))
                                {
                                    lstProductsToArchive.Add(objProduct);
                                }
                                else
                                {
                                    objProduct.Selected = false;
                                }
                            }
                            else
                            {
                                objProduct.Selected = false;
                            }
                        }
                        else
                        {
                            objProduct.Selected = false;
                        }
                    }
                    else
                    {
                        objProduct.Selected = false;
                    }
                }
            }

            if (bIsAnyProductSelected)
                return lstProductsToArchive;

            return null;
        }

        /// <summary>
        /// Cancels the download of any product
        /// </summary>
        public void CancelAllDownloads(bool bIsAppExiting)
        {
            // Stored first so that TotalProductsDownloadingCountChanged knows, as downloads stop,
            // whether to raise ProductsDownloadCancelled.
            _bAppExiting = bIsAppExiting;

            foreach (ProductViewModel objProduct in _objAllProducts)
            {
                // Tiles flagged IsPreProcessing are skipped even while downloading; only the other
                // downloading tiles are paused.
                if (!objProduct.IsPreProcessing && objProduct.IsDownloading)
                {
                    objProduct.PauseDownload();
                }
            }
        }

        /// <summary>
        /// Updates the view of the collection on the basis of filters
        /// </summary>
        public void UpdateView(ViewUpdateBeginPoint objPoint)
        {
            // bFinish starts false and only the COLLECTION stage sets it; the flag is then passed
            // to sorting and resource filtering in the same run.
            bool bFinish = false;

            // Walks the enum values in ascending order. After the stage matching objPoint runs,
            // objPoint moves to the next greater value, so the next iteration matches again and
            // every later stage also runs. Example: starting at a middle stage runs that stage and
            // all higher ones, but no lower ones.
            foreach (ViewUpdateBeginPoint eValue in Enum.GetValues(typeof(ViewUpdateBeginPoint)))
            {
                if (eValue == objPoint)
                {
                    switch (objPoint)
                    {
                        case ViewUpdateBeginPoint.FILTER:
                            {
                                CollectionsViewModel.Instance.FilterList(_objAllProducts);
                                break;
                            }
                        case ViewUpdateBeginPoint.COLLECTION:
                            {
                                // Reapplies each filter in FiltersViewModel to the tiles, then
                                // ends collection editing through DoneEditCollectionClick.
                                foreach (FilterViewModel objFilter in FiltersViewModel.Instance.Filters)
                                {
                                    objFilter.ApplyFilterOnUpdateView(this, new EventArgs());
                                }

                                CollectionsViewModel.Instance.DoneEditCollectionClick.Execute(null);
                                bFinish = true;
                                break;
                            }
                        case ViewUpdateBeginPoint.ORDER:
                            {
                                // Sorts only when SortingVM reports a changed order; otherwise it
                                // only refreshes the load window.
                                if (SortingVM.Instance.OrderChanged)
                                    SortingVM.Instance.SortList(ref _objAllProducts, bFinish);
                                else
                                    LoadUnloadProductViews();

                                break;
                            }
                        case ViewUpdateBeginPoint.RESOURCES:
                            {
                                ResourceVM.Instance.ApplyResourceFilter(ref _objAllProducts, bFinish);
                                break;
                            }
                    }

                    try
                    {
                        // First throws InvalidOperationException when objPoint is already the last
                        // value; the empty catch leaves objPoint unchanged, and no later value can
                        // match it, so the loop finishes.
                        objPoint = Enum.GetValues(typeof(ViewUpdateBeginPoint)).Cast<ViewUpdateBeginPoint>().First(e => e > objPoint);
                    }
                    catch (Exception) { }

                    // Recounted after every stage, so NoContent and the hidden header tiles follow
                    // the latest stage.
                    TotalVisibleProductsOnShelf();
                }
            }
        }

        /// <summary>
        /// Gives the list of products that are selected
        /// </summary>
        /// <returns></returns>
        public List<string> GetSelectedProductsForCollectionChange()
        {
            // IDs are collected in display order from selected tiles only; no visibility test is
            // made, so a hidden tile that is still selected is included.
            List<string> SelectedProducts = new List<string>();

            foreach (ProductViewModel item in Products)
            {
                if (item.Selected)
                {
                    SelectedProducts.Add(item.ID);
                }
            }
            return SelectedProducts;
        }

        /// <summary>
        /// Only currently visible tiles are selected, so tiles hidden by search or filters keep
        /// their previous selection state.
        /// </summary>
        public void SelectAllForCollectionMove()
        {
            foreach (var item in Products)
            {
                if (item.Visible == Visibility.Visible)
                {
                    item.Selected = true;
                }
            }
        }

        public void SelectAll()
        {
            foreach (var item in Products)
            {
                if (item.Visible == Visibility.Visible)
                {
                    item.Selected = true;
                }
            }
        }

        /// <summary>
        /// Clears the selection on every tile, visible or not.
        /// </summary>
        public void DeselectAll()
        {
            foreach (var item in Products)
            {
                item.Selected = false;
            }
        }

        public void DeselectAllForCollectionMovement()
        {
            foreach (var item in Products)
            {
                item.Selected = false;
            }
            // Zeroed after the loop, so the collection-editing counter starts from zero whatever
            // the selection handler counted during the loop.
            _iNumProductsForCollectionMovementSelected = 0;
        }

        public void Reset()
        {
            SearchText = string.Empty;
            _strPrevSearchText = string.Empty;
            SearchFilterApplied = false;
            NoContent = false;


            foreach (var item in Products)
            {
                // Each tile's handler is removed and the tile disposed before the lists are
                // cleared; removing with a new delegate works because delegates for the same
                // method and target compare equal.
                item.ProductSelectionForCollectionMovementChanged -= new EventHandler(OnProductSelectionForCollectionMovementChanged);
                item.Dispose();
            }
            //Store pre processing products to restore
            List<ProductViewModel> lstPreProcessing = _lstAllProducts.FindAll(p => p.IsPreProcessing);
            Products.Clear();
            _objAllProducts.Clear();
            _lstAllProducts.Clear();

            //Restore pre processing products
            for (int i = 0; i < lstPreProcessing.Count; i++)
            {
                // Pre-processing tiles go back in the order they had in the flat list, and
                // _lstAllProducts then becomes that same list, so both stores again hold identical
                // items.
                _objAllProducts.Insert(i, lstPreProcessing[i]);
            }
            _lstAllProducts = lstPreProcessing;

            CollectionsViewModel.Instance.CollectionSelected(CollectionsViewModel.Instance.CollectionItems.First(), false);
            FiltersViewModel.Instance.Dispose();
            // Removes the handler added by SetEventsOnLogin, when a user manager exists.
            if (MainViewModel.Instance.BaseUserManager != null)
                MainViewModel.Instance.BaseUserManager.ProductsAdded -= new EventHandler(OnProductsAdded);

            // The load window returns to 0..50 so the next shelf loads from the top.
            StartIndex = INITIAL_START_INDEX; EndIndex = INITIAL_END_INDEX;

            //Make Garbage Collector Collect
            GC.Collect();
        }

        /// <summary>
        /// Calls for a forceful save operation in the book file
        /// </summary>
        public void ForcefullySaveBookData()
        {
            // Precondition: an EPUB has been launched, because _objBookReader is set only in that
            // case.
            _objBookReader.SaveDataForcefully();
        }

        /// <summary>
        /// Gets the list of processes which are preventing the user from opening a product
        /// </summary>
        public void GetProblematicProcesses()
        {
            // Same precondition as ForcefullySaveBookData: an EPUB reader must have been opened.
            _objBookReader.GetProblematicProcesses();
        }

        public void SetToMode(ProductMode objMode)
        {
            this.Mode = objMode;
        }

        /// <summary>
        /// Call once per login; each call adds another handler, and Reset removes one.
        /// </summary>
        public void SetEventsOnLogin()
        {
            MainViewModel.Instance.BaseUserManager.ProductsAdded += new EventHandler(OnProductsAdded);
        }

        /// <summary>
        /// Looks the ID up among the current tiles: a downloaded tile raises ProductLaunching and
        /// runs its SelectProduct command, any other tile gets a not-downloaded message, and an
        /// unknown ID is ignored.
        /// </summary>
        public void PromptSelected(string strProductID)
        {
            List<ProductViewModel> objAllProducts = Products.ToList();
            ProductViewModel objProduct = objAllProducts.Find(objTemp => objTemp.ID == strProductID);
            if (objProduct != null)
            {
                if (objProduct.IsDownloaded)
                {
                    SendProductLaunchingEvent();
                    objProduct.SelectProduct.Execute(null);
                }
                else
                {
                    CommonUtil.ShowMessage(objProduct.Name + Resources.PRODUCT_NOT_DOWNLOADED_ERROR);
                }
            }
        }

        /// <summary>
        /// Moves the load window to the given inclusive range of visible-tile positions; tiles
        /// already loaded stay loaded, because LoadUnloadProductViews only ever sets Load to true.
        /// </summary>
        public void ScrollProducts(int iIndexFrom, int iIndexTo)
        {
            this.StartIndex = iIndexFrom;
            this.EndIndex = iIndexTo;

            LoadUnloadProductViews();
        }

        /// <summary>
        /// gives the string equivalent of the enum type
        /// </summary>
        /// <param name="Type"></param>
        /// <returns></returns>
        public static string GetProductType(ProductType Type)
        {
            // Maps product types to the lower-case name that LaunchProduct passes to the EPUB
            // reader; both simulation types map to "simulation", and any unlisted type gives an
            // empty string.
            switch (Type)
            {
                case ProductType.EPUB:
                    {
                        return "epub";
                    }
                case ProductType.MGAME:
                    {
                        return "game";
                    }
                case ProductType.MAUDIO:
                    {
                        return "audio";
                    }
                case ProductType.MVIDEO:
                    {
                        return "video";
                    }
                case ProductType.MSIMULATION:
                case ProductType.FLSIMULATION:
                    {
                        return "simulation";
                    }
                case ProductType.PDF:
                    {
                        return "pdf";
                    }

                case ProductType.MSCORM:
                    {
                        return "scorm";
                    }
                case ProductType.WORD:
                    {
                        return "word";
                    }
                case ProductType.EXCEL:
                    {
                        return "excel";
                    }
                case ProductType.PPT:
                    {
                        return "ppt";
                    }
                case ProductType.FOLDER:
                    {
                        return "folder";
                    }
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Queues and re-downloads reader themes for downloaded local products whose stored theme
        /// is missing or out of date, skipping external resource, link, LTI, external app and CMS
        /// items.
        /// </summary>
        public void DownloadReaderThemes()
        {
            //Validate Reader Themes
            List<ProductViewModel> lstReaderThemes = _lstAllProducts.FindAll(objTemp => objTemp.IsDownloaded
                                                                                        && !objTemp.Type.Equals(ProductType.EXTERNAL_RESOURCE)
                                                                                        && !objTemp.Type.Equals(ProductType.LINK_TYPE)
                                                                                        && !objTemp.Type.Equals(ProductType.LTI_TOOL)
                                                                                        && !objTemp.Type.Equals(ProductType.EXTERNAL_APP)
                                                                                        && !objTemp.ResourceType.Equals(ResourceType.CMS));
            foreach (ProductViewModel objProduct in lstReaderThemes)
            {
                // A product is queued when the database returns no data set, when the
                // ReaderThemeInfo table has no rows, when the product has no theme version, or
                // when the stored ReaderThemeVersion differs after trimming. Example: stored "2.1
                // " and product "2.1" match and are not queued.
                DataSet dstReaderTheme = DatabaseManager.Instance.FetchReaderThemeInfo(objProduct.ReaderThemeID);
                if (dstReaderTheme != null)
                {
                    if (dstReaderTheme.Tables["ReaderThemeInfo"].Rows.Count > 0
                        && !string.IsNullOrEmpty(objProduct.ReaderThemeVersion))
                    {
                        if (!dstReaderTheme.Tables["ReaderThemeInfo"].Rows[0]["ReaderThemeVersion"].ToString().Trim().Equals(objProduct.ReaderThemeVersion.Trim()))
                        {
                            _lstReaderThemes.Add(new KeyValuePair<string, string>(objProduct.ID, objProduct.ReaderThemeID));
                        }
                    }
                    else if (objProduct.IsDownloaded)
                    {
                        _lstReaderThemes.Add(new KeyValuePair<string, string>(objProduct.ID, objProduct.ReaderThemeID));
                    }
                }
                else if (objProduct.IsDownloaded)
                {
                    _lstReaderThemes.Add(new KeyValuePair<string, string>(objProduct.ID, objProduct.ReaderThemeID));
                }
            }

            KeyValuePair<string, string> pair;
            // Second pass over the displayed tiles. KeyValuePair is a struct, so Find returns a
            // default pair with a null Key when nothing matches, and the IsNullOrEmpty check
            // treats that as not queued.
            foreach (ProductViewModel objProduct in Products)
            {
                pair = LstReaderThemes.Find(objKeyValuePairTemp => objKeyValuePairTemp.Key.Equals(objProduct.ID));
                if (!string.IsNullOrEmpty(pair.Key))
                {
                    // The tile is marked pre-processing first, which also keeps it through a
                    // Reset; then its stored theme row is deleted and the theme downloaded again.
                    objProduct.IsPreProcessing = true;
                    DatabaseManager.Instance.DeleteReaderTheme(objProduct.ReaderThemeID);
                    objProduct.PreProcessingMsg = Resources.FINALIZING_MSG; 
                    objProduct.DownloadReaderTheme();
                }
            }
        }

        /// <summary>
        /// Deletes a folder tree depth-first. Files get Normal attributes first so that read-only
        /// files can be removed, subfolders are emptied recursively, and the folder itself is
        /// deleted last with recursive false, which succeeds only once it is empty. A missing
        /// folder is left alone.
        /// </summary>
        public static void DeleteDirectory(string target_dir)
        {
            
            if (Directory.Exists(target_dir))
            {
                string[] files = Directory.GetFiles(target_dir);
                string[] dirs = Directory.GetDirectories(target_dir);

                foreach (string file in files)
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }

                foreach (string dir in dirs)
                {
                    DeleteDirectory(dir);
                }

                Directory.Delete(target_dir, false);
            }
        }

        /// <summary>
        /// Opens a product by ID at a page. It checks access, sends products that are not
        /// downloaded to the book info screen, verifies EPUB themes, and then schedules LaunchNow
        /// one second later rather than launching at once.
        /// </summary>
        public void LaunchPage(string ID, string pageNo)
        {
            try
            {
                this.PageNo = pageNo;
                ProductViewModel objProductViewModel = this.Products.FirstOrDefault(p => p.ID.Equals(ID));
                // An unknown ID stops here with the inaccessible-content message; so does a failed
                // ConfirmValidity when both SysDate and SubExpiryDate are present.
                if (objProductViewModel == null)
                {
                    CommonUtil.ShowMessage(Resources.INACCESSIBLE_CONTENT_MSG);
                    return;
                }

                if (!string.IsNullOrEmpty(objProductViewModel.SysDate) && !string.IsNullOrEmpty(objProductViewModel.SubExpiryDate))
                {
                    if (!objProductViewModel.ConfirmValidity())
                    {
                        CommonUtil.ShowMessage(Resources.INACCESSIBLE_CONTENT_MSG);
                        return;
                    }
                }
                try
                {
                    // For a product that is not downloaded, the lock screen is shown and book info
                    // is raised, and nothing is launched.
                    if (!objProductViewModel.IsDownloaded)
                    {
                        ComponentViewManager.ShowComponent(Component.LOCK_SCREEN);

                        if (DisplayBookInfo != null)
                        {
                            if (objProductViewModel != null)
                            {
                                BookInfoViewModel.Instance.InitiateValues(objProductViewModel);
                            }
                            DisplayBookInfo(null, null);
                        }
                        return;
                    }
                    else if (objProductViewModel.Type.Equals(ProductType.EPUB))
                    {
                        // An EPUB whose ProductPath is not "themed" must pass CheckTheme before
                        // launch; a failure shows the unsuccessful-download message and stops.
                        if (!objProductViewModel.ProductPath.ToLower().Equals("themed".ToLower()))
                        {
                            if (!objProductViewModel.CheckTheme())
                            {
                                CommonUtil.ShowMessage(Resources.UNSUCCESSFUL_DOWNLOAD_MSG);
                                return;
                            }
                            objProductViewModel.UpdateThemeDownloadCompleteStatus();
                        }
                    }
                }
                catch
                {
                }

                // Any open browser instance is closed before the launch, except for Excel, PDF,
                // PowerPoint and Word products.
                if (!objProductViewModel.Type.Equals(ProductType.EXCEL) && !objProductViewModel.Type.Equals(ProductType.PDF) && !(objProductViewModel.Type.Equals(ProductType.PPT)) && !(objProductViewModel.Type.Equals(ProductType.WORD)))
                {
                    if (this.CloseBrowserInstance != null)
                        this.CloseBrowserInstance.Invoke(null, null);
                }

                // Stored in a field because the timer's tick handler receives only the timer as
                // its sender.
                LinkedProduct = objProductViewModel;

                // A new timer is created on each call; LaunchNow stops it and unhooks itself on
                // the first tick, so each timer fires once.
                DispatcherTimer objTimer = new DispatcherTimer();
                objTimer.Interval = new TimeSpan(0, 0, 1);
                objTimer.Tick += LaunchNow;

                objTimer.Start();

            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile,
                                                "ProductsViewModel :: LaunchPage() " + ex.Message,
                                                ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Forced updates take priority over optional ones. Either case shows the lock screen with
        /// the syncing message and raises the matching event with the product as sender, and only a
        /// product with neither flag is launched.
        /// </summary>
        private void LaunchNow(object sender, EventArgs e)
        {
            try
            {
                var objTimer = (DispatcherTimer)sender;
                objTimer.Stop();
                objTimer.Tick -= LaunchNow;
                if (LinkedProduct.ForceUpdate)
                {
                    LockScreenMsg = Resources.PRODUCT_RESOURCES_SYNCING_MSG;
                    ComponentViewManager.ShowComponent(Component.LOCK_SCREEN);

                    if (ProductForceUpdate != null)
                        this.ProductForceUpdate(LinkedProduct, new EventArgs());
                }
                else if (LinkedProduct.OptionalUpdate)
                {
                    LockScreenMsg = Resources.PRODUCT_RESOURCES_SYNCING_MSG;
                    ComponentViewManager.ShowComponent(Component.LOCK_SCREEN);

                    if (ProductOptionalUpdate != null)
                        this.ProductOptionalUpdate(LinkedProduct, new EventArgs());
                }
                else
                {
                    LaunchProduct(LinkedProduct, new EventArgs());
                }
            }
            catch { }
        }

        /// <summary>
        /// Stores strObjectID, then opens a product that is downloaded and extracted in library
        /// mode, or fills book info for one that is not; unknown IDs do nothing.
        /// </summary>
        public void Open(string strID, string strTitle, string strObjectID)
        {
            Product objProductInfo = new Product();
            List<ProductViewModel> lstAllProducts = this.Products.ToList();
            ProductViewModel objProduct = lstAllProducts.Find(objTemp => objTemp.ID == strID);
            if (objProduct != null)
            {
                ObjectID = strObjectID;
                if (objProduct.IsDownloaded && objProduct.IsProductExtracted)
                {
                    this.Mode = ProductMode.LIB;
                    objProduct.SelectProduct.Execute(null);
                }
                else
                {
                    BookInfoViewModel.Instance.InitiateValues(objProduct);
                }
            }
        }

        public void Delete(string strID)
        {
        }

        /// <summary>
        /// Needs network access; runs the tile's InkPadClick command with its ID, or reports the
        /// given title as not found.
        /// </summary>
        public void OpenInkPad(string strID, string strTitle)
        {
            if (!Network.IsAvailable)
            {
                CommonUtil.ShowMessage(Resources.INTERNET_UNAVAILABLE);
            }
            else
            {
                List<ProductViewModel> lstAllProducts = this.Products.ToList();
                ProductViewModel objProduct = lstAllProducts.Find(objTemp => objTemp.ID == strID);
                if (objProduct != null)
                {
                    objProduct.InkPadClick.Execute(strID);
                }
                else
                {
                    CommonUtil.ShowMessage("'" + strTitle + "'" + Resources.PRODUCT_NOT_FOUND_ERROR);
                }
            }
        }

        public void HandleUniqueCase(string strID, string strAction, string strEntityID, string strTitle)
        {
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// indicates whether any product is being downloaded or not
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event args</param>
        private void TotalProductsDownloadingCountChanged(object sender, EventArgs e)
        {
            // Follows ProductViewModel's static download count. When it is 0 after
            // CancelAllDownloads(true), ProductsDownloadCancelled is raised, and it is raised
            // again on each later change that leaves the count at 0.
            if (ProductViewModel.TotalProductsDownloading == 0)
                IsAnyDownloadInProgress = false;
            else
                IsAnyDownloadInProgress = true;

            if (!IsAnyDownloadInProgress && _bAppExiting)
            {
                if (this.ProductsDownloadCancelled != null)
                    this.ProductsDownloadCancelled(this, null);
            }
        }

        /// <summary>
        /// Returns the input unchanged when SecurityVM has no content securer; otherwise returns
        /// the securer's decryption of it.
        /// </summary>
        private string DecodeData(string strData)
        {
            SecurityManager objContentSecurer = SecurityVM.Instance.ContentSecurer;
            if (objContentSecurer == null)
                return strData;
            else
                return objContentSecurer.DecryptString(strData);
        }

        /// <summary>
        /// Opens a product according to its Type. The sender must be a ProductViewModel, because
        /// the as-cast gives null otherwise and reading Type then fails. bOpenWithExternalProgram
        /// stays true except for PDF and video, where it takes the result of the manager's Open.
        /// </summary>
        protected void LaunchProduct(object sender, EventArgs e)
        {
            ProductViewModel objProductViewModel = sender as ProductViewModel;
            bool bOpenWithExternalProgram = true;
            switch (objProductViewModel.Type)
            {
                case ProductType.EPUB:
                    {
                        // The EPUB reader is kept in _objBookReader, which the reader-backed
                        // members rely on; the product's resources are synced after it opens.
                        _objBookReader = GetLauncher(objProductViewModel);
                        _objBookReader.Open(objProductViewModel.ID, objProductViewModel.Name, GetProductType(objProductViewModel.Type), objProductViewModel.Key, objProductViewModel.ManageSessionData, objProductViewModel.ReaderThemeID);
                        ProductResourcesManager.Instance.SyncProductResources(objProductViewModel.ID, objProductViewModel);
                        break;
                    }
                case ProductType.PDF:
                    {
                        // PDF and video report whether they opened; a false result keeps the tile
                        // in place under RECENT sorting.
                        bOpenWithExternalProgram = PDFManager.Instance.Open(objProductViewModel.ID, objProductViewModel.Name, objProductViewModel.Key);
                        break;
                    }
                case ProductType.MVIDEO:
                    {
                        bOpenWithExternalProgram = VideoManager.Instance.Open(objProductViewModel.ID, objProductViewModel.Name, objProductViewModel.Key);
                        break;
                    }
                case ProductType.MAUDIO:
                    {
                        // Audio opens with the redownload flag, after which IsRedownloaded and
                        // IsArchived are both cleared on the tile.
                        AudioManager.Instance.Open(objProductViewModel.ID, objProductViewModel.Name, objProductViewModel.Key, objProductViewModel.IsRedownloaded);
                        objProductViewModel.IsRedownloaded = false;
                        objProductViewModel.IsArchived = false;
                        break;
                    }
                case ProductType.MGAME:
                    {
                        // Games need network access and a non-empty LRS configuration; if either
                        // is missing, a message is shown and the method returns before the
                        // recent-sort move at the end.
                        if (Network.IsAvailable == false)
                        {
                            CommonUtil.ShowMessage(Resources.INTERNET_UNAVAILABLE);
                            return;
                        }
                        if (string.IsNullOrEmpty(ReaderConfig.Instance.LRSCOnfig))
                        {
                            CommonUtil.ShowMessage("This course requires an update. Please click on Sync button to update it. Please ensure that you are connected to the internet");
                            return;
                        }
                        HtmlDocument objHtmlDoc = new HtmlDocument();
                        StringBuilder SB = new StringBuilder();
                        // The entry file is ProductLocalFilePath + ID + "/indexmb.htm"; if that
                        // file is missing, "l" is appended so "indexmb.html" is used instead.
                        SB.Append(evranex.com.magic.config.Config.ProductLocalFilePath);
                        SB.Append(objProductViewModel.ID);
                        SB.Append("/indexmb.htm");
                        if (!File.Exists(SB.ToString()))
                        {
                            SB.Append("l");
                        }
                        objHtmlDoc.Load(SB.ToString());

                        // Any script left by an earlier launch is removed first, so the page
                        // carries exactly one windowCheck script.
                        var elem = objHtmlDoc.GetElementbyId("windowCheck");
                        if (elem != null)
                            elem.Remove();
                        // The page must have a body element; the script is added as its first
                        // child, so it runs before the rest of the body content.
                        HtmlNode html = objHtmlDoc.DocumentNode.SelectSingleNode("//body");

                        var newNode = objHtmlDoc.CreateElement("script");
                        newNode.Id = "windowCheck";
                        newNode.Attributes.Add("type", "text/javascript");

                        // The script sets window.productId from the ID and window.scormData from
                        // ReaderConfig's LRS configuration, both concatenated in as raw text.
                        newNode.InnerHtml = "window.productId=" + objProductViewModel.ID.ToString() + "; window.scormData=" + ReaderConfig.Instance.LRSCOnfig;

                        html.PrependChild(newNode);

                        // The page is saved over the original file, so the injected script stays
                        // on disk between launches.
                        objHtmlDoc.Save(SB.ToString());

                        StringBuilder sbSCORMLocation = new StringBuilder();

                        sbSCORMLocation.Append(@"file:///");
                        sbSCORMLocation.Append(SB);


                        StatementVerb objPlayed = Verbs.Played;

                        // Shell buttons are hidden while the content runs in the internal browser;
                        // LibraryViewVisibility can turn them on again later.
                        ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                        ComponentVisibilityManager.Instance.AdminButtonVisible = false;
                        ComponentVisibilityManager.Instance.SyncVisibility = false;
                        ComponentVisibilityManager.Instance.AssignmentButtonVisibility = false;
                        ComponentVisibilityManager.Instance.NotificationVisibility = false;
                        ComponentVisibilityManager.Instance.TeacherNotificationVisibility = false;
                        AnalyticsEnabledInternalBrowserManager.Instance.Open(sbSCORMLocation.ToString(), objProductViewModel.ID, objProductViewModel.Name, objProductViewModel.Type, objPlayed);
                        break;
                    }
                // SCORM courses follow the same steps as games: network and LRS checks, the
                // windowCheck script injected into indexmb.htm or indexmb.html, then the analytics
                // browser opened with the Played verb.
                case ProductType.MSCORM:
                    {
                        if (Network.IsAvailable == false)
                        {
                            CommonUtil.ShowMessage(Resources.INTERNET_UNAVAILABLE);
                            return;
                        }
                        if (string.IsNullOrEmpty(ReaderConfig.Instance.LRSCOnfig))
                        {
                            CommonUtil.ShowMessage("This course requires an update. Please click on Sync button to update it. Please ensure that you are connected to the internet");
                            return;
                        }
                        HtmlDocument objHtmlDoc = new HtmlDocument();
                        StringBuilder SB = new StringBuilder();
                        SB.Append(evranex.com.magic.config.Config.ProductLocalFilePath);
                        SB.Append(objProductViewModel.ID);
                        SB.Append("/indexmb.htm");
                        if (!File.Exists(SB.ToString()))
                        {
                            SB.Append("l");
                        }
                        objHtmlDoc.Load(SB.ToString());

                        var elem = objHtmlDoc.GetElementbyId("windowCheck");
                        if (elem != null)
                            elem.Remove();
                        HtmlNode html = objHtmlDoc.DocumentNode.SelectSingleNode("//body");

                        var newNode = objHtmlDoc.CreateElement("script");
                        newNode.Id = "windowCheck";
                        newNode.Attributes.Add("type", "text/javascript");

                        newNode.InnerHtml = "window.productId=" + objProductViewModel.ID.ToString() + "; window.scormData=" + ReaderConfig.Instance.LRSCOnfig;

                        html.PrependChild(newNode);

                        objHtmlDoc.Save(SB.ToString());
                        StringBuilder sbSCORMLocation = new StringBuilder();
                        sbSCORMLocation.Append(@"file:///");
                        sbSCORMLocation.Append(SB);

                        StatementVerb objPlayed = Verbs.Played;
                        ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                        ComponentVisibilityManager.Instance.AdminButtonVisible = false;
                        ComponentVisibilityManager.Instance.SyncVisibility = false;
                        ComponentVisibilityManager.Instance.AssignmentButtonVisibility = false;
                        ComponentVisibilityManager.Instance.NotificationVisibility = false;
                        ComponentVisibilityManager.Instance.TeacherNotificationVisibility = false;
                        AnalyticsEnabledInternalBrowserManager.Instance.Open(sbSCORMLocation.ToString(), objProductViewModel.ID, objProductViewModel.Name, objProductViewModel.Type, objPlayed);
                        break;
                    }
                case ProductType.MSIMULATION:
                case ProductType.FLSIMULATION:
                    {
                        // Simulations use index.htm, or index.html when that file is missing, and
                        // get no script injection.
                        StringBuilder objSimulationLocation = new StringBuilder();
                        objSimulationLocation.Append(evranex.com.magic.config.Config.ProductLocalFilePath);
                        objSimulationLocation.Append(objProductViewModel.ID);
                        objSimulationLocation.Append("/index.htm");
                        if (!File.Exists(objSimulationLocation.ToString()))
                        {
                            objSimulationLocation.Append("l");
                        }

                        StringBuilder sbSimulationLocation = new StringBuilder();
                        sbSimulationLocation.Append(@"file:///");
                        sbSimulationLocation.Append(objSimulationLocation);

                        StatementVerb objPlayed = Verbs.Played;
                        ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                        ComponentVisibilityManager.Instance.AdminButtonVisible = false;
                        ComponentVisibilityManager.Instance.SyncVisibility = false;
                        ComponentVisibilityManager.Instance.AssignmentButtonVisibility = false;
                        ComponentVisibilityManager.Instance.NotificationVisibility = false;
                        ComponentVisibilityManager.Instance.TeacherNotificationVisibility = false;

                        AnalyticsEnabledInternalBrowserManager.Instance.Open(sbSimulationLocation.ToString(), objProductViewModel.ID, objProductViewModel.Name, objProductViewModel.Type, objPlayed);
                        break;
                    }
                // External resources, links and LTI tools all need network access; a link opens
                // only when it has a server path, and an LTI tool only when its ID is non-empty.
                case ProductType.EXTERNAL_RESOURCE:
                    {
                        if (!Network.IsAvailable)
                        {
                            CommonUtil.ShowMessage(Resources.EXT_RESOURCE_INTERNET_UNAVAILABLE);
                            return;
                        }
                        PssViewModel.Instance.Open(objProductViewModel.ID, objProductViewModel.LaunchToolId);
                        break;
                    }
                case ProductType.LINK_TYPE:
                    {
                        if (!Network.IsAvailable)
                        {
                            CommonUtil.ShowMessage(Resources.EXT_RESOURCE_INTERNET_UNAVAILABLE);
                            return;
                        }
                        if (!string.IsNullOrEmpty(objProductViewModel.ProductServerPath))
                        {
                            LinkTypeProductManager.Instance.Open(objProductViewModel.ProductServerPath);
                        }
                        break;
                    }
                case ProductType.LTI_TOOL:
                    {
                        if (!Network.IsAvailable)
                        {
                            CommonUtil.ShowMessage(Resources.EXT_RESOURCE_INTERNET_UNAVAILABLE);
                            return;
                        }
                        if (!string.IsNullOrEmpty(objProductViewModel.ID))
                        {
                            LTIToolProductManager.Instance.Open(objProductViewModel.ID);
                        }
                        break;
                    }
                case ProductType.WORD:
                case ProductType.EXCEL:
                case ProductType.PPT:
                    {
                        DocumentManager.Instance.Open(objProductViewModel.ID, objProductViewModel.Name, objProductViewModel.Key);
                        break;
                    }
                // Folders are not launched: the folder becomes CurrentFolderProductId and its
                // child tiles replace the shelf.
                case ProductType.FOLDER:
                    {
                        this.CurrentFolderProductId = objProductViewModel.ID;
                        ShowChildProduct(objProductViewModel.ID);
                        break;
                    }
                // External apps open Config.HelpPath in the internal browser.
                case ProductType.EXTERNAL_APP:
                    {
                        InternalBrowserManager.Instance.NavigateToURL(Config.HelpPath);
                        break;
                    }
                default:
                    break;
            }
            // Under RECENT sorting the opened tile moves to the front, except for the "help"
            // product and a PDF or video whose Open returned false. Example: shelf [A, B, C] and C
            // opened gives IndexOf 2, then Move(2, 0), and the shelf becomes [C, A, B].
            if (SortingVM.Instance.SelectedSortType == SortType.RECENT && objProductViewModel.ID != "help")
            {
                if (bOpenWithExternalProgram)
                {
                    int index = _objAllProducts.IndexOf(objProductViewModel);
                    _objAllProducts.Move(index, 0);
                }
            }
        }

        /// <summary>
        /// Shows only CMS tiles whose Parent equals parentID, collapses all others, and switches
        /// the shell to folder layout. If there are no children the shelf stays as it was and a
        /// message is shown; an empty shelf does nothing.
        /// </summary>
        public void ShowChildProduct(string parentID)
        {
            if (this._objAllProducts != null && this._objAllProducts.Count > 0)
            {
                List<ProductViewModel> lstProducts = this._objAllProducts.ToList();
                List<ProductViewModel> objList = lstProducts.FindAll(objProduct => objProduct.ResourceType == ResourceType.CMS && objProduct.Parent == parentID);
                if (objList != null && objList.Count > 0)
                {
                    foreach (ProductViewModel item in this._objAllProducts)
                    {
                        // AllowVisibilityChange is set before every Visible change, including on
                        // tiles that FilterProductOnSync had locked.
                        item.AllowVisibilityChange = true;
                        if (CheckChildProduct(objList, item))
                        {
                            item.Visible = Visibility.Visible;
                        }
                        else
                        {
                            item.Visible = Visibility.Collapsed;
                        }
                    }
                    FolderViewVisibility();
                }
                else
                {
                    MessageBox.Show("Content not available.");
                }
            }
        }

        /// <summary>
        /// True when a tile with the same ID is in the child list; the match is by ID, not by
        /// reference.
        /// </summary>
        private bool CheckChildProduct(List<ProductViewModel> objListTemp, ProductViewModel objProduct)
        {
            bool ifFound = false;
            ProductViewModel objProd = objListTemp.Where(x => x.ID == objProduct.ID).FirstOrDefault();
            if (objProd != null)
            {
                ifFound = true;
            }
            return ifFound;
        }

        /// <summary>
        /// Back navigation from a folder. A folder with a Parent shows that parent's children while
        /// CurrentFolderProductId keeps its value; a top-level folder clears it, restores the
        /// library shell and reruns UpdateView from COLLECTION. Nothing happens when no folder is
        /// open or its ID is not on the shelf.
        /// </summary>
        public void GetProductsOnBackToLibrary()
        {
            if (!string.IsNullOrEmpty(this.CurrentFolderProductId) && this._objAllProducts != null && this._objAllProducts.Count > 0)
            {
                List<ProductViewModel> lstProducts = this._objAllProducts.ToList();
                ProductViewModel objProduct = lstProducts.Find(objTemp => objTemp.ID == this.CurrentFolderProductId);
                if (objProduct != null)
                {
                    if (!string.IsNullOrEmpty(objProduct.Parent))
                    {
                        ShowChildProduct(objProduct.Parent);
                    }
                    else
                    {
                        this.CurrentFolderProductId = string.Empty;
                        LibraryViewVisibility();
                        this.UpdateView(ViewUpdateBeginPoint.COLLECTION);
                    }
                }
            }
        }

        /// <summary>
        /// Used when leaving book info. When a folder is open and the back button is showing, a
        /// child folder shows its parent's children, a top-level folder shows its own children
        /// again, and any other product returns to the library. In every other case the library
        /// shell and a COLLECTION update run.
        /// </summary>
        public void GetProductsOnBackToLibraryByBookInfo()
        {
            if (!string.IsNullOrEmpty(this.CurrentFolderProductId) && ComponentVisibilityManager.Instance.MyResourcesBackButtonVisibility)
            {
                if (this._objAllProducts != null && this._objAllProducts.Count > 0)
                {
                    List<ProductViewModel> lstProducts = this._objAllProducts.ToList();
                    ProductViewModel objProduct = lstProducts.Find(objTemp => objTemp.ID == this.CurrentFolderProductId);
                    if (objProduct != null)
                    {
                        if (!string.IsNullOrEmpty(objProduct.Parent))
                        {
                            ShowChildProduct(objProduct.Parent);
                        }
                        else if (objProduct.Type == ProductType.FOLDER)
                        {
                            ShowChildProduct(objProduct.ID);
                        }
                        else
                        {
                            this.CurrentFolderProductId = string.Empty;
                            LibraryViewVisibility();
                            this.UpdateView(ViewUpdateBeginPoint.COLLECTION);
                        }
                    }
                }
            }
            else
            {
                LibraryViewVisibility();
                this.UpdateView(ViewUpdateBeginPoint.COLLECTION);
            }
        }

        /// <summary>
        /// Same folder handling as GetProductsOnBackToLibraryByBookInfo, but the library fallback
        /// does not rerun UpdateView, and nothing happens when no folder is open.
        /// </summary>
        public void GetProductsOnArchieve()
        {
            if (!string.IsNullOrEmpty(this.CurrentFolderProductId) && ComponentVisibilityManager.Instance.MyResourcesBackButtonVisibility)
            {
                if (this._objAllProducts != null && this._objAllProducts.Count > 0)
                {
                    List<ProductViewModel> lstProducts = this._objAllProducts.ToList();
                    ProductViewModel objProduct = lstProducts.Find(objTemp => objTemp.ID == this.CurrentFolderProductId);
                    if (objProduct != null)
                    {
                        if (!string.IsNullOrEmpty(objProduct.Parent))
                        {
                            ShowChildProduct(objProduct.Parent);
                        }
                        else if (objProduct.Type == ProductType.FOLDER)
                        {
                            ShowChildProduct(objProduct.ID);
                        }
                        else
                        {
                            this.CurrentFolderProductId = string.Empty;
                            LibraryViewVisibility();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as GetProductsOnArchieve, except that when no folder is open or the back button is
        /// hidden, the library shell is restored.
        /// </summary>
        public void GetProductsOnDownloadCompleted()
        {
            if (!string.IsNullOrEmpty(this.CurrentFolderProductId) && ComponentVisibilityManager.Instance.MyResourcesBackButtonVisibility)
            {
                if (this._objAllProducts != null && this._objAllProducts.Count > 0)
                {
                    List<ProductViewModel> lstProducts = this._objAllProducts.ToList();
                    ProductViewModel objProduct = lstProducts.Find(objTemp => objTemp.ID == this.CurrentFolderProductId);
                    if (objProduct != null)
                    {
                        if (!string.IsNullOrEmpty(objProduct.Parent))
                        {
                            ShowChildProduct(objProduct.Parent);
                        }
                        else if (objProduct.Type == ProductType.FOLDER)
                        {
                            ShowChildProduct(objProduct.ID);
                        }
                        else
                        {
                            this.CurrentFolderProductId = string.Empty;
                            LibraryViewVisibility();
                        }
                    }
                }
            }
            else
            {
                LibraryViewVisibility();
            }
        }

        /// <summary>
        /// Starts every file in the product's local folder with the program associated with it.
        /// </summary>
        private void OpenDocument(string strProductID, string strProductTitle, string strKey)
        {
            string[] files = Directory.GetFiles(evranex.com.magic.config.Config.ProductLocalFilePath + strProductID);
            foreach (string file in files)
            {
                Process.Start(file);
            }
        }

        /// <summary>
        /// Factory for tile view models: audio, external resource, link and LTI products get their
        /// own subclasses, and every other type gets the base ProductViewModel.
        /// </summary>
        private ProductViewModel GetActualProductViewModel(Product objProductInfo)
        {
            switch (objProductInfo.Type)
            {
                case ProductType.MAUDIO:
                    return new AudioProductViewModel(objProductInfo);
                case ProductType.EXTERNAL_RESOURCE:
                    return new ExternalResourceProductViewModel(objProductInfo);
                case ProductType.LINK_TYPE:
                    return new LinkTypeProductViewModel(objProductInfo);
                case ProductType.LTI_TOOL:
                    return new LTIToolProductViewModel(objProductInfo);
                default:
                    return new ProductViewModel(objProductInfo);
            }
        }

        private void SendProductLaunchingEvent() {
            if (ProductLaunching != null)
            {
                ProductLaunching(this, new EventArgs());
            }
        }

        /// <summary>
        /// Only EPUB has a reader manager; other types give null, and LaunchProduct calls this only
        /// in its EPUB case.
        /// </summary>
        private BaseReaderManager GetLauncher(ProductViewModel objProduct) 
        {
            switch (objProduct.Type)
            {
                case ProductType.EPUB:
                    return MReadManager.Instance;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sets a product's visibility after a sync. With no search text it reruns the view from
        /// COLLECTION when the all-products collection is selected; otherwise it hides the tile and
        /// locks it by clearing AllowVisibilityChange. With search text the tile shows only if it
        /// matches.
        /// </summary>
        private void FilterProductOnSync(ProductViewModel objProduct)
        {
            if (string.IsNullOrEmpty(SearchText))
            {
                if (CollectionsViewModel.Instance.AllProductsCollectionSelected)
                {
                    Instance.UpdateView(ViewUpdateBeginPoint.COLLECTION);
                }
                else
                {
                    objProduct.Visible = Visibility.Collapsed;
                    objProduct.AllowVisibilityChange = false;
                }
            }
            else if (DoesProductQualifySearchCriteria(objProduct))
            {
                objProduct.Visible = Visibility.Visible;
            }
            else
            {
                objProduct.Visible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns to the first collection, marks the search as applied and clears selection only
        /// for non-empty text, then rebuilds the view from COLLECTION and records the text.
        /// </summary>
        private void OnSearchClick()
        {
            CollectionsViewModel.Instance.CollectionSelected(CollectionsViewModel.Instance.CollectionItems.First(), false);
            if (!string.IsNullOrEmpty(SearchText))
            {
                this.SearchFilterApplied = true;
                DeselectAll();
            }
            else
            {
                this.SearchFilterApplied = false;
            }
            this.UpdateView(ViewUpdateBeginPoint.COLLECTION);
            _strPrevSearchText = SearchText;
        }

        private void OnSearchCancel()
        {
            // Clearing SearchText through the property also hides the cancel button.
            _strPrevSearchText = SearchText = "";
            CollectionsViewModel.Instance.CollectionSelected(CollectionsViewModel.Instance.CollectionItems.First(), false);
            this.SearchFilterApplied = false;
            this.UpdateView(ViewUpdateBeginPoint.COLLECTION);
        }

        /// <summary>
        /// Narrows the current view: only tiles that are already visible are tested, so hidden
        /// tiles stay hidden even when they match.
        /// </summary>
        public void SearchProduct()
        {
            foreach (ProductViewModel item in _objAllProducts)
            {
                item.AllowVisibilityChange = true;
                if (item.Visible == Visibility.Visible)
                {
                    if (DoesProductQualifySearchCriteria(item))
                    {
                        item.Visible = Visibility.Visible;
                    }
                    else
                    {
                        item.Visible = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring match on author, name, description, both ISBNs and keywords;
        /// SearchText and each of those fields must be non-null, because ToLower is called on each.
        /// Example: text "Bio" becomes "bio" and matches the name "Biology 101".
        /// </summary>
        private bool DoesProductQualifySearchCriteria(ProductViewModel objProduct)
        {
            string strSearchText = SearchText.ToLower();
            if (objProduct.Author.ToLower().Contains(strSearchText) || objProduct.Name.ToLower().Contains(strSearchText) || objProduct.Description.ToLower().Contains(strSearchText) || objProduct.ISBN13.ToLower().Contains(strSearchText) || objProduct.ISBN10.ToLower().Contains(strSearchText) || objProduct.KeyWords.ToLower().Contains(strSearchText))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts selections only while collections are being edited; outside that mode, changes
        /// leave the counter untouched. Example: with 6 entries in ProductsInCurrentCollection,
        /// selecting the fifth tile makes 5 + 1 == 6, so Select None is offered instead of Select
        /// All.
        /// </summary>
        private void OnProductSelectionForCollectionMovementChanged(object sender, EventArgs e)
        {
            if (CollectionsViewModel.Instance.InEditCollectionsMode)
            {
                ProductViewModel product = (ProductViewModel)sender;
                if (product.Selected)
                {
                    _iNumProductsForCollectionMovementSelected++;
                }
                else
                {
                    _iNumProductsForCollectionMovementSelected--;
                }

                if (_iNumProductsForCollectionMovementSelected + 1 == CollectionsViewModel.Instance.ProductsInCurrentCollection.Count) //+1 to consider CollectionTileVm
                {
                    CollectionsViewModel.Instance.ShowSelectAll = false;
                    CollectionsViewModel.Instance.ShowSelectNone = true;
                }
                else
                {
                    CollectionsViewModel.Instance.ShowSelectAll = true;
                    CollectionsViewModel.Instance.ShowSelectNone = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Runs when the user manager reports new products: recounts visible tiles, loads the
        /// current window, then updates the student resources tab.
        /// </summary>
        private void OnProductsAdded(object sender, EventArgs e)
        {
            TotalVisibleProductsOnShelf();
            LoadUnloadProductViews();
            ShowHideStudentResourcesTab();
        }

        /// <summary>
        /// A helper method for ProductsAdded. Enables/Disables Student Resources
        /// tab depending on a number of conditions.
        /// </summary>
        private static void ShowHideStudentResourcesTab()
        {
            var userType = LoginVM.Instance.UserTypeInJSON;
            // The tab shows only when the config enables it, the user type is LEARNER or
            // IND_LEARNER, my-resources is visible and no sync is running; in that case class
            // resources are preselected. Every other case hides the tab.
            if (Config.StudentResourceTabVisibility)
            {
                if (userType == "LEARNER" || userType == "IND_LEARNER")
                {
                    if (ComponentVisibilityManager.Instance.MyResourceVisibility &&
                        !SyncVM.Instance.SyncFlag)
                    {
                        ComponentVisibilityManager.Instance.StudentResourceTabVisibility = true;
                        StudentResourceTabVM.Instance.SharedReourceSelected = false;
                        StudentResourceTabVM.Instance.ClassReourceSelected = true;
                        return;
                    }
                }
            }
            ComponentVisibilityManager.Instance.StudentResourceTabVisibility = false;
        }
        /// <summary>
        /// HEADER tiles are always collapsed and never count as visible; NoContent is true exactly
        /// when no other tile is visible. The message popup is hidden on every call.
        /// </summary>
        private void TotalVisibleProductsOnShelf()
        {
            bool bAnyProductVisible = false;

            foreach (ProductViewModel product in _objAllProducts)
            {
                if (product.Type.Equals(ProductType.HEADER))
                {
                    product.Visible = Visibility.Collapsed;
                }
                else
                {
                    if (product.Visible == Visibility.Visible)
                    {
                        bAnyProductVisible = true;
                    }
                }
            }

            PopupViewModel.Instance.DisplayMessagePopup = false;
            if (!bAnyProductVisible)
            {
                NoContent = true;
            }
            else
            {
                NoContent = false;
            }
        }

        /// <summary>
        /// Loads the visible tiles inside the window, where the window is measured in visible
        /// tiles: each hidden tile pushes both bounds up by one. Example: window 0..50 with tiles 0
        /// and 1 hidden becomes 2..52, loading the 51 visible tiles at those positions. Tiles are
        /// only ever set to load here, never unloaded.
        /// </summary>
        private void LoadUnloadProductViews()
        {
            int iStartIndex = StartIndex;
            int iEndIndex = EndIndex;

            for (int iIndex = 0; iIndex < Products.Count; iIndex++)
            {
                ProductViewModel objProduct = Products[iIndex];
                if (objProduct.Visible == Visibility.Visible)
                {
                    if (iIndex >= iStartIndex && iIndex <= iEndIndex)
                    {
                        objProduct.Load = true;
                    }
                }
                else
                {
                    iStartIndex++;
                    iEndIndex++;
                }
            }
        }
        /// <summary>
        /// Runs on the service's theme-check event, and only when online and not syncing; each
        /// downloaded EPUB whose ProductPath is not "themed" is validated and has its theme
        /// fetched.
        /// </summary>
        private void CheckForProductThemeDownload(object sender, EventArgs e)
        {
            if (Network.IsAvailable && !SyncVM.Instance.SyncFlag)
            {
                foreach (ProductViewModel objProduct in Products)
                {
                    if (objProduct.Type.Equals(ProductType.EPUB) && objProduct.IsDownloaded && !objProduct.ProductPath.ToLower().Equals("themed".ToLower()))
                    {
                        objProduct.PreProcessingMsg = Resources.FINALIZING_MSG;
                        objProduct.ValidateAndDownloadReaderTheme();
                    }
                }
            }
        }

        /// <summary>
        /// Collapses every tile, setting AllowVisibilityChange on each first, as ShowChildProduct
        /// does.
        /// </summary>
        public void HideProduct()
        {
            foreach (ProductViewModel item in this._objAllProducts)
            {
                item.AllowVisibilityChange = true;
                item.Visible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Restores the library shell unless book info is showing. Flag-guarded buttons are turned
        /// on only while their flag is clear, and user-type checks limit who gets them: teacher
        /// notifications skip LEARNER and both admin types, assessments skip teachers and admins,
        /// and the admin button skips learners. The filter panel returns to the state
        /// FolderViewVisibility saved.
        /// </summary>
        private void LibraryViewVisibility()
        {
            if (!ComponentVisibilityManager.Instance.BookInfoVisibility)
            {
                if (!Teach_Noti_Check && (LoginVM.Instance.UserTypeInJSON.Equals("LEARNER") != true) && (LoginVM.Instance.UserTypeInJSON.Equals("SCHOOL_ADMIN") != true) && (LoginVM.Instance.UserTypeInJSON.Equals("DISTRICT_ADMIN") != true))
                {
                    ComponentVisibilityManager.Instance.TeacherNotificationVisibility = true;
                }
                if (!Sync_Check)
                {
                    Sync_Check = true;
                    ComponentVisibilityManager.Instance.SyncVisibility = true;
                }
                if (!Assessment_Check && (LoginVM.Instance.UserTypeInJSON.Equals("IND_TEACHER") != true) && (LoginVM.Instance.UserTypeInJSON.Equals("SCHOOL_ADMIN") != true) && (LoginVM.Instance.UserTypeInJSON.Equals("DISTRICT_ADMIN") != true) && (LoginVM.Instance.UserTypeInJSON.Equals("TEACHER") != true))
                {
                    Assessment_Check = true;
                    ComponentVisibilityManager.Instance.AssessmentButtonVisibility = true;
                }
                if (!admin_check && (LoginVM.Instance.UserTypeInJSON.Equals("LEARNER") != true))
                {
                    admin_check = true;
                    ComponentVisibilityManager.Instance.AdminButtonVisible = true;
                }

                ComponentVisibilityManager.Instance.UserInfoVisibility = true;
                ComponentVisibilityManager.Instance.LibraryVisibility = true;
                ComponentVisibilityManager.Instance.LogoVisibility = true;
                FiltersViewModel.Instance.FilterViewVisibility = IsFilterViewVisible;
                FiltersViewModel.Instance.FilterCloseBtnVisibility = IsFilterViewVisible;
                ComponentVisibilityManager.Instance.FilterVisibility = true;
                if (!Search_check)
                {
                    Search_check = true;
                    ComponentVisibilityManager.Instance.SearchVisible = true;
                }
                if (!Sort_check)
                {
                    Sort_check = true;
                    ComponentVisibilityManager.Instance.SortingVisibility = true;
                }
                ComponentVisibilityManager.Instance.FilterButtonsScrollBarVisibility = true;
                ComponentVisibilityManager.Instance.MyResourcesBackButtonVisibility = false;
            }
        }
        /// <summary>
        /// Switches the shell to folder layout. Each guarded button is hidden and its flag cleared
        /// only if that button was showing; the filter panel state is saved for
        /// LibraryViewVisibility; filters, logo and user info are hidden; and the back button that
        /// the back-navigation methods check is shown.
        /// </summary>
        private void FolderViewVisibility()
        {
            if (ComponentVisibilityManager.Instance.AdminButtonVisible)
            {
                ComponentVisibilityManager.Instance.AdminButtonVisible = false;
                admin_check = false;
            }
            if (ComponentVisibilityManager.Instance.TeacherNotificationVisibility)
            {
                ComponentVisibilityManager.Instance.TeacherNotificationVisibility = false;
                Teach_Noti_Check = false;
            }
            if (ComponentVisibilityManager.Instance.SyncVisibility)
            {
                ComponentVisibilityManager.Instance.SyncVisibility = false;
                Sync_Check = false;
            }
            if (ComponentVisibilityManager.Instance.AssessmentButtonVisibility)
            {
                ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                Assessment_Check = false;
            }
           
            ComponentVisibilityManager.Instance.UserInfoVisibility = false;
            ComponentVisibilityManager.Instance.LogoVisibility = false;
            IsFilterViewVisible = FiltersViewModel.Instance.FilterViewVisibility;
            FiltersViewModel.Instance.FilterViewVisibility = false;
            FiltersViewModel.Instance.FilterCloseBtnVisibility = false;
            ComponentVisibilityManager.Instance.FilterVisibility = false;
            if (ComponentVisibilityManager.Instance.SearchVisible)
            {
                ComponentVisibilityManager.Instance.SearchVisible = false;
                Search_check = false;
            }
            if (ComponentVisibilityManager.Instance.SortingVisibility)
            {
                ComponentVisibilityManager.Instance.SortingVisibility = false;
                Sort_check = false;
            }
            ComponentVisibilityManager.Instance.FilterButtonsScrollBarVisibility = false;
            ComponentVisibilityManager.Instance.MyResourcesBackButtonVisibility = true;
        }
    }
}
