/*
 * Keeps the single list of collection entries shown beside the product list and drives its editing
 * modes. Entry 0 is a built-in all-books item with ID -2. Stored collections loaded from the
 * database follow it, and while a collection is being added there is one unsaved item with ID -1.
 * Selecting an entry either moves products marked in the product view into it, or makes it
 * current, clears all filters and asks the product view to refresh, which calls back into
 * FilterList to hide products outside the current ID list. Saving writes new or renamed
 * collections after rejecting empty, reserved or duplicate names.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using evranex.com.magic.model;
using MvvmFoundation.Wpf;
using evranex.com.magic.vo;
using evranex.com.magic.commands;
using System.Windows.Input;
using System.Collections.ObjectModel;
using evranex.com.utils;
using evranex.com.magic.config;
using System.Windows.Threading;

#endregion // Using directives

namespace evranex.com.magic.vm
{
    /// <summary>
    /// ViewModel for the Collection Component 
    /// </summary>
    public class CollectionsViewModel : ObservableObject
    {
        #region Variables

        /// <summary>
        /// Reserved display name of the built-in entry; a new or renamed collection matching it in
        /// any letter case is rejected on save.
        /// </summary>
        private const String ALL_BOOKS = "All Books";
        private static CollectionsViewModel _objInstance = null;

        private DatabaseManager _objDatabaseManager;
        private ObservableCollection<CollectionViewModel> _objAllCollectionItems = new ObservableCollection<CollectionViewModel>();
        private CollectionViewModel _objSelectedCollectionItem;
        private bool _isNewButtonEnable = true;
        private bool _bEditButtonVisible = true;
        /// <summary>
        /// Set when a selection updates the display; FilterList consumes it so the new selection's
        /// product IDs are reloaded once.
        /// </summary>
        private bool _bCollectionChanged = false;
        private bool _bAllProductsCollectionSelected = false;
        /// <summary>
        /// True between the Edit click and the next Save; Save uses it to choose between the rename
        /// path and the new-item path.
        /// </summary>
        private bool _bInEditItemsMode = false;
        private bool _bInEditCollectionsMode = false;
        private bool _bShowSelectAll = false;
        private bool _bShowSelectNone = false;
        /// <summary>
        /// Product IDs, as strings, that belong to the current selection; FilterList hides every
        /// product whose ID is missing from it.
        /// </summary>
        private List<string> _objProductsInCurrentCollection = new List<string>();
        private bool _bShowEditProductsInCollectionsButton = true;
        private ICommand _cmdNewClick;
        private ICommand _cmdEditItemsClick;
        private ICommand _cmdSaveClick;
        private ICommand _cmdEditCollectionClick;
        private ICommand _cmdDoneEditCollectionClick;
        private ICommand _cmdSelectAllProducts;
        private ICommand _cmdSelectNoneProducts;
        private bool _bEditCollectionItemEnabled = true;

        #endregion // Variables

        #region Constructor

        /// <summary>
        /// Order matters: the built-in entry is added first so it sits at index 0, which the loops
        /// starting at 1 and the First() calls rely on. Edit controls start enabled only if at
        /// least one stored collection was loaded.
        /// </summary>
        private CollectionsViewModel()
        {
            CreateAllBooksCollection();
            LoadCollectionList();
            EditCollectionItemEnabled = _objAllCollectionItems.Count != 1;
        }

        /// <summary>
        /// Creates the 'All Books' collection
        /// </summary>
        private void CreateAllBooksCollection()
        {
            CollectionItem obj = new CollectionItem();
            obj.ID = -2;
            obj.Name = ALL_BOOKS;
            obj.IsEditable = false;
            obj.InEditMode = false;
            CollectionViewModel objCollectionVM = new CollectionViewModel(obj);
            _objAllCollectionItems.Add(objCollectionVM);
            // Selecting without a display update makes the built-in entry current before any
            // stored rows are added.
            CollectionSelected(objCollectionVM, false);
            // The flag stays clear, so FilterList keeps the empty ID list until a later selection
            // with a display update asks for a reload.
            _bCollectionChanged = false;
        }

        #endregion // Constructor

        #region Properties

        public static CollectionsViewModel Instance
        {
            get
            {
                // Created on first access; the constructor reads the database, so the first caller
                // pays the cost of loading the list.
                if (_objInstance == null)
                {
                    _objInstance = new CollectionsViewModel();
                }
                return _objInstance;
            }
        }

        /// <summary>
        /// Returns observable collection
        /// </summary>
        public ObservableCollection<CollectionViewModel> CollectionItems
        {
            get { return _objAllCollectionItems; }
        }

        /// <summary>
        /// Gets or sets IsNewButtonEnable
        /// </summary>
        public bool IsNewButtonEnable
        {
            get { return _isNewButtonEnable; }
            set
            {
                _isNewButtonEnable = value;
                RaisePropertyChanged("IsNewButtonEnable");
            }
        }

        /// <summary>
        /// Gets or sets EditCollectionItemEnabled
        /// </summary>
        public bool EditCollectionItemEnabled
        {
            get { return _bEditCollectionItemEnabled; }
            set
            {
                _bEditCollectionItemEnabled = value;
                RaisePropertyChanged("EditCollectionItemEnabled");
            }
        }


        /// <summary>
        /// Gets or sets IsEditButtonVisible
        /// </summary>
        public bool IsEditButtonVisible
        {
            get { return _bEditButtonVisible; }
            set
            {
                _bEditButtonVisible = value;
                RaisePropertyChanged("IsEditButtonVisible");
            }
        }
        
        /// <summary>
        /// Gets or sets InEditCollectionsMode
        /// </summary>
        public bool InEditCollectionsMode
        {
            get { return _bInEditCollectionsMode; }
            set
            {
                _bInEditCollectionsMode = value;
                RaisePropertyChanged("InEditCollectionsMode");
            }
        }

        /// <summary>
        /// Gets or sets ShowSelectAll
        /// </summary>
        public bool ShowSelectAll
        {
            get { return _bShowSelectAll; }
            set
            {
                _bShowSelectAll = value;
                RaisePropertyChanged("ShowSelectAll");
            }
        }

        /// <summary>
        /// Gets or sets ShowSelectNone
        /// </summary>
        public bool ShowSelectNone
        {
            get { return _bShowSelectNone; }
            set
            {
                _bShowSelectNone = value;
                RaisePropertyChanged("ShowSelectNone");
            }
        }

        /// <summary>
        /// Gets if vurrently selected collection is 'All Books' collection
        /// </summary>
        public bool AllProductsCollectionSelected
        {
            get { return _bAllProductsCollectionSelected; }
        }

        /// <summary>
        /// Gets or sets ShowEditProductsInCollectionsButton
        /// </summary>
        public bool ShowEditProductsInCollectionsButton
        {
            get { return _bShowEditProductsInCollectionsButton; }
            set
            {
                _bShowEditProductsInCollectionsButton = value;
                RaisePropertyChanged("ShowEditProductsInCollectionsButton");
            }
        }

        #endregion // Properties

        #region Commands

        /// <summary>
        /// Returns New click command
        /// </summary>
        public ICommand NewClick
        {
            get
            {
                if (_cmdNewClick == null)
                {
                    _cmdNewClick = new DelegateCommand(() => this.OnNewClick(), () => { return true; });
                }
                return _cmdNewClick;
            }
        }

        /// <summary>
        /// Returns Edit click command
        /// </summary>
        public ICommand EditClick
        {
            get
            {
                if (_cmdEditItemsClick == null)
                {
                    _cmdEditItemsClick = new DelegateCommand(() => this.OnEditClick(), () => { return true; });
                }
                return _cmdEditItemsClick;
            }
        }

        /// <summary>
        /// Returns Edit Collection click command
        /// </summary>
        public ICommand EditCollectionClick
        {
            get
            {
                if (_cmdEditCollectionClick == null)
                {
                    _cmdEditCollectionClick = new DelegateCommand(() => this.OnEditCollectionClick(), () => { return true; });
                }
                return _cmdEditCollectionClick;
            }
        }

        /// <summary>
        /// Returns Done Editing Collection click command
        /// </summary>
        public ICommand DoneEditCollectionClick
        {
            get
            {
                if (_cmdDoneEditCollectionClick == null)
                {
                    _cmdDoneEditCollectionClick = new DelegateCommand(() => this.OnDoneEditCollectionClick(), () => { return true; });
                }
                return _cmdDoneEditCollectionClick;
            }
        }

        /// <summary>
        /// Returns SelectAll (Products) click command
        /// </summary>
        public ICommand SelectAll
        {
            get
            {
                if (_cmdSelectAllProducts == null)
                {
                    _cmdSelectAllProducts = new DelegateCommand(() => this.OnSelectAll(), () => { return true; });
                }
                return _cmdSelectAllProducts;
            }
        }

        /// <summary>
        /// Returns SelectNone (Products) click command
        /// </summary>
        public ICommand SelectNone
        {
            get
            {
                if (_cmdSelectNoneProducts == null)
                {
                    _cmdSelectNoneProducts = new DelegateCommand(() => this.OnSelectNone(), () => { return true; });
                }
                return _cmdSelectNoneProducts;
            }
        }

        /// <summary>
        /// Returns Save click command
        /// </summary>
        public ICommand SaveClick
        {
            get
            {
                if (_cmdSaveClick == null)
                {
                    _cmdSaveClick = new DelegateCommand(() => this.OnSaveClick(), () => { return true; });
                }
                return _cmdSaveClick;
            }
        }

        #endregion // Commands

        #region Products

        /// <summary>
        /// Returns products in currently selected collection
        /// </summary>
        public List<string> ProductsInCurrentCollection
        {
            get { return _objProductsInCurrentCollection; }
        }

        #endregion // Products

        #region Event Handlers
        
        private void OnNewClick()
        {
            IsNewButtonEnable = false;
            IsEditButtonVisible = false;
            AddCollectionItem();
        }

        private void OnEditClick()
        {
            _bInEditItemsMode = true;
            // Starts at 1 because index 0 is the built-in entry, which is not editable; its
            // InEditMode setter would ignore the assignment anyway.
            for (Int32 iCount = 1; iCount < this.CollectionItems.Count; iCount++)
            {
                _objAllCollectionItems[iCount].InEditMode = true;
            }

            // New and Edit stay off until Save turns them back on.
            IsNewButtonEnable = false;
            IsEditButtonVisible = false;
        }
        
        private void OnEditCollectionClick()
        {
            this.InEditCollectionsMode = true;
            // Entering move mode shows Select All first; the two select buttons then alternate,
            // with one visible at a time.
            this.ShowSelectAll = true;
        }

        private void OnSelectNone()
        {
            ProductsViewModel.Instance.DeselectAllForCollectionMovement();
            this.ShowSelectAll = true;
            this.ShowSelectNone = false;
        }

        private void OnSelectAll()
        {
            ProductsViewModel.Instance.SelectAllForCollectionMove();
            this.ShowSelectAll = false;
            this.ShowSelectNone = true;
        }

        private void OnDoneEditCollectionClick()
        {
            this.InEditCollectionsMode = false;
            this.ShowSelectAll = false;
            this.ShowSelectNone = false;
            // Leaving move mode clears the product marks, so a later selection does not move them.
            ProductsViewModel.Instance.DeselectAllForCollectionMovement();
        }

        private void OnSaveClick()
        {
            if (_bInEditItemsMode)
            {
                _bInEditItemsMode = false;
                
                // A count of 1 means only the built-in entry exists, so there is nothing to
                // rename.
                if (this.CollectionItems.Count > 1)
                {
                    List<KeyValuePair<Int32, String>> objListToUpdate = new List<KeyValuePair<Int32, String>>();
                    List<CollectionViewModel> objListToDelete = new List<CollectionViewModel>();
                    for (Int32 iCount = 1; iCount < this.CollectionItems.Count; iCount++)
                    {
                        CollectionViewModel objItem = _objAllCollectionItems[iCount];
                        objItem.InEditMode = false;
                        // Looks for an earlier item in this pass with the same name, ignoring
                        // case. When nothing matches, Find returns the default pair whose Key is
                        // 0, so the check below counts a match as a duplicate only when its ID is
                        // positive.
                        KeyValuePair<Int32, String> objDuplicateKvp = objListToUpdate.Find(
                             delegate(KeyValuePair<Int32, String> obj)
                             {
                                 return (obj.Value.ToLower() == objItem.Name.ToLower());
                             }
                        );

                        // A name is rejected if it is empty, repeated earlier in this pass,
                        // already stored, or the reserved name. The stored check also finds each
                        // item's own row, so an unchanged name lands here too: 'Poetry' with ID 5
                        // is found in the database and later reset to the stored 'Poetry', which
                        // leaves it as it was.
                        if (string.IsNullOrEmpty(objItem.Name) ||
                            objDuplicateKvp.Key > 0 ||
                            IsDupplicateName(objItem.Name) ||
                            objItem.Name.ToLower() == ALL_BOOKS.ToLower())
                        {
                            objListToDelete.Add(objItem);
                        }
                        else
                        {
                            objListToUpdate.Add(new KeyValuePair<int, string>(objItem.ID, objItem.Name));
                        }
                    }

                    // Only accepted renames are written, as pairs of ID and new name.
                    if (objListToUpdate.Count > 0)
                    {
                        DatabaseManager.Instance.UpdateEditableCollectionItems(objListToUpdate);
                    }
                    // Rejected items stay in the list but are not written; each one takes back the
                    // name currently stored for its ID, which undoes the edit on screen.
                    DataSet objDSAllCollections = DatabaseManager.Instance.FetchAllProductCollections();
                    DataRowCollection objRows = objDSAllCollections.Tables["product_collection"].Rows;
                    for (Int32 iRow = 0; iRow < objRows.Count; iRow++)
                    {
                        DataRow objRow = objRows[iRow];
                        // IDs are narrowed with Convert.ToInt16, which throws OverflowException
                        // for values above 32767.
                        Int32 iID = Convert.ToInt16(objRow["collection_id"]);
                        String sName = objRow["collection_name"].ToString();
                        CollectionViewModel objCVM = objListToDelete.Find(delegate(CollectionViewModel obj)
                        {
                            return (obj.ID == iID);
                        });
                        if (objCVM != null)
                        {
                            objCVM.Name = sName;
                        }
                    }
                }
            }
            else
            {
                // Outside rename mode, Save commits the pending new item, if there is one.
                SaveCollectionItem();
            }

            this.IsNewButtonEnable = true;
            this.IsEditButtonVisible = true;
            // Edit controls are enabled only while at least one stored collection remains besides
            // the built-in entry.
            this.EditCollectionItemEnabled = _objAllCollectionItems.Count != 1;
        }

        #endregion // Event Handlers

        #region Methods

        /// <summary>
        /// Loads collection list on startup
        /// </summary>
        public void LoadCollectionList()
        {
            _objDatabaseManager = DatabaseManager.Instance;
            CollectionItem itmNew = new CollectionItem();
            DataSet dsData = _objDatabaseManager.FetchAllProductCollections();

            DataRowCollection Rows = dsData.Tables["product_collection"].Rows;

            // Rows are appended after the existing entries, so every call adds each stored
            // collection again; the constructor runs this once, right after adding the built-in
            // entry.
            for (int i = 0; i < Rows.Count; i++)
            {
                DataRow Row = Rows[i];
                itmNew = new CollectionItem();
                itmNew.ID = Convert.ToInt16(Row["collection_id"]);
                itmNew.Name = Row["collection_name"].ToString();
                // Is_Editable comes from the row, so a stored collection can be read-only and then
                // refuse edit mode.
                itmNew.IsEditable = Convert.ToBoolean(Row["Is_Editable"]);
                itmNew.InEditMode = false;
                CollectionViewModel objCollection = new CollectionViewModel(itmNew);
                // Subscribing here lets the list remove the entry when its delete command runs.
                objCollection.OnDelete += new EventHandler(objCollection_OnDelete);
                _objAllCollectionItems.Add(objCollection);
            }
        }

        /// <summary>
        /// Adds new collection item and displays in the list
        /// </summary>
        public void AddCollectionItem()
        {
            CollectionItem itmCollection = new CollectionItem();
            // ID -1 marks the unsaved item: delete skips the database for it, and the OnDelete
            // handler turns the New and Edit buttons back on.
            itmCollection.ID = -1;
            itmCollection.Name = string.Empty;
            itmCollection.InNewMode = true;
            itmCollection.IsEditable = true;

            CollectionViewModel objCollection = new CollectionViewModel(itmCollection);
            objCollection.OnDelete += new EventHandler(objCollection_OnDelete);
            _objAllCollectionItems.Add(objCollection);
            //set focus on the newly created collection item
            DispatcherTimer objTimer = new System.Windows.Threading.DispatcherTimer();
            // Focus is requested from a DispatcherTimer tick 50 ms later instead of immediately,
            // so the request runs in a later pass of the UI thread's dispatcher.
            objTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            objTimer.Tick +=new EventHandler(SetFocusOnNewCollectionItem);
            objTimer.Start();

        }

        private void SetFocusOnNewCollectionItem(object sender, EventArgs e)
        {
            DispatcherTimer objTimer = (DispatcherTimer)sender;
            // Unsubscribing and stopping make the timer fire only once; the tick then targets
            // whatever entry is last, which is the new item unless the list changed in the
            // meantime.
            objTimer.Tick -= new EventHandler(SetFocusOnNewCollectionItem);
            objTimer.Stop();
            
            CollectionViewModel objVM = _objAllCollectionItems.Last();
            objVM.RaiseMoveFocus("Name");
        }

        /// <summary>
        /// Handles 'OnDelete' event of collection item
        /// </summary>
        /// <param name="sender">CollectionVM</param>
        /// <param name="e">EventArgs</param>
        private void objCollection_OnDelete(object sender, EventArgs e)
        {
            CollectionViewModel objCVM = sender as CollectionViewModel;
            // -1 identifies the unsaved new item; removing it ends add mode, so New and Edit come
            // back.
            if (objCVM.ID == -1)
            {
                IsNewButtonEnable = true;
                IsEditButtonVisible = true;
            }

            objCVM.OnDelete -= new EventHandler(objCollection_OnDelete);
            _objAllCollectionItems.Remove(objCVM);
            // Selection falls back to the built-in entry with a display refresh; if that entry is
            // already selected, CollectionSelected returns early and nothing is refreshed.
            this.CollectionSelected(_objAllCollectionItems.First(), true);
        }

        /// <summary>
        /// Saves new collection item to database
        /// </summary>
        public void SaveCollectionItem()
        {
            // A disabled New button signals that OnNewClick added an unsaved item, and that item
            // is taken to be the last entry.
            if (!IsNewButtonEnable)
            {
                CollectionViewModel objCVM = _objAllCollectionItems[CollectionItems.Count - 1];
                objCVM.InNewMode = false;

                // An empty, already stored or reserved name drops the item without touching the
                // database.
                if (string.IsNullOrEmpty(objCVM.Name) || IsDupplicateName(objCVM.Name) || objCVM.Name.ToLower() == ALL_BOOKS.ToLower())
                {
                    _objAllCollectionItems.Remove(objCVM);
                }
                else
                {
                    Int32 iCollectionID = _objDatabaseManager.AddProductCollection(objCVM.Name); 
                    // -1 from AddProductCollection means the insert failed, so the item is
                    // dropped; otherwise it takes the new ID, and later deletes then reach the
                    // database.
                    if (iCollectionID == -1)
                    {
                        _objAllCollectionItems.Remove(objCVM);
                    }
                    else
                    {
                        objCVM.ID = iCollectionID;
                    }
                }
            }
        }

        /// <summary>
        /// Called on selection of collection item
        /// </summary>
        /// <param name="objCollectionItem">CollectionsViewModel</param>
        /// <param name="bUpdateDisplay">To update display</param>
        public void CollectionSelected(CollectionViewModel objCollectionItem, bool bUpdateDisplay)
        {
            // In move mode a click picks the target for the marked products instead of only
            // changing the selection.
            if (InEditCollectionsMode)
            {
                // The built-in entry cannot be a target, so clicking it only leaves move mode.
                if (objCollectionItem != _objAllCollectionItems.First())
                {
                    List<String> objList = ProductsViewModel.Instance.GetSelectedProductsForCollectionChange();
                    if (objList.Count > 0)
                    {
                        // When the current selection is the built-in entry, the marked IDs go to
                        // AddProductsToCollection with the target ID; otherwise
                        // MoveProductsToNewCollection receives both the current collection's ID
                        // and the target's ID.
                        if (_objSelectedCollectionItem == _objAllCollectionItems.First())
                        {
                            DatabaseManager.Instance.AddProductsToCollection(objList, objCollectionItem.ID);
                        }
                        else
                        {
                            DatabaseManager.Instance.MoveProductsToNewCollection(objList,
                                _objSelectedCollectionItem.ID,
                                objCollectionItem.ID);
                        }
                    }
                }
                // Every click in move mode ends move mode and closes the popup, even when no
                // products were marked.
                this.OnDoneEditCollectionClick();
                PopupViewModel.Instance.ShowHideCollectionPopup = false;
            }

            // An item being edited and the entry already selected are ignored, so repeated clicks
            // do not clear filters or refresh products.
            if (objCollectionItem.InEditMode || objCollectionItem == _objSelectedCollectionItem)
            {
                return;
            }

            // Selection is exclusive: every flag is cleared before the clicked entry's flag is
            // set.
            for (Int32 iCount = 0; iCount < this.CollectionItems.Count; iCount++)
            {
                _objAllCollectionItems[iCount].Selected = false;
            }
            objCollectionItem.Selected = true;
            _objSelectedCollectionItem = objCollectionItem;
            // -2 is the built-in entry's ID; AddProductToAllProductsCollection checks the same
            // value.
            _bAllProductsCollectionSelected = objCollectionItem.ID == -2;

            if (bUpdateDisplay)
            {
                _bCollectionChanged = true;
                // Each filter is cleared with its own view update turned off, then the product
                // view refreshes once from the collections stage.
                foreach (FilterViewModel objFVM in FiltersViewModel.Instance.Filters)
                {
                    objFVM.UpdateView = false;
                    objFVM.DeselectAll.Execute(null);
                }
                ProductsViewModel.Instance.UpdateView(enums.ViewUpdateBeginPoint.Collections);
            }

        }

        /// <summary>
        /// Adds to products in Currently Selected Collection - for 'All Books' Collection
        /// </summary>
        /// <param name="strID">String</param>
        public void AddProductToAllProductsCollection(String strID)
        {
            // Accepted only while the built-in entry is selected; IDs are appended without a
            // duplicate check.
            if (_objSelectedCollectionItem.ID == -2)
            {
                _objProductsInCurrentCollection.Add(strID);
            }
        }

        /// <summary>
        /// Filters list of product using criterion
        /// </summary>
        /// <param name="objListToFilter">IEnumerable<ProductViewModel></param>
        public void FilterList(IEnumerable<ProductViewModel> objListToFilter)
        {
            // The ID list is reloaded only on the first filter pass after a selection that updated
            // the display.
            if (_bCollectionChanged)
            {
                _bCollectionChanged = false;
                SetCollectionItems();
            }
            foreach (ProductViewModel objPVM in objListToFilter)
            {
                // Products in the collection remain open for later filters to change their
                // visibility; the rest are collapsed and locked so later stages cannot show them.
                if (_objProductsInCurrentCollection.Contains(objPVM.ID))
                {
                    objPVM.AllowVisibilityChange = true;
                }
                else
                {
                    objPVM.Visible = System.Windows.Visibility.Collapsed;
                    objPVM.AllowVisibilityChange = false;
                }
            }
            // The first product is forced visible and unlocked whether or not it belongs to the
            // collection; an empty sequence makes First throw InvalidOperationException.
            objListToFilter.First().AllowVisibilityChange = true;
            objListToFilter.First().Visible = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Set collection items for currently selected collection
        /// </summary>
        void SetCollectionItems()
        {
            try
            {
                // A fresh list replaces the old one, so after an exception it holds only the IDs
                // read before the failure.
                _objProductsInCurrentCollection = new List<string>();
                // A stored collection (ID 0 or more) reads its member rows; the built-in entry
                // (-2) and the unsaved item (-1) fall back to every product.
                if (_objSelectedCollectionItem.ID > -1)
                {
                    DataSet objProductsInColllection =
                        DatabaseManager.Instance.GetProductsForCollection(_objSelectedCollectionItem.ID);
                    DataRowCollection objRows = objProductsInColllection.Tables["Product_Collection_Details"].Rows;
                    for (Int32 count = 0; count < objRows.Count; count++)
                    {
                        DataRow objRow = objRows[count];
                        if (objRow["PRODUCT_ID"] != null)
                        {
                            _objProductsInCurrentCollection.Add(objRow["Product_ID"].ToString());
                        }
                    }
                }
                else
                {
                    DataSet dsProducts = DatabaseManager.Instance.FetchAllProducts();
                    DataRowCollection Rows = dsProducts.Tables["Products"].Rows;

                    for (int i = 0; i < Rows.Count; i++)
                    {
                        DataRow row = Rows[i];
                        if (row["PRODUCTID"] != null)
                        {
                            _objProductsInCurrentCollection.Add(row["PRODUCTID"].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the partly filled list stays in use.
                HandleException.ExceptionLogging(Config.LogFile, "FetchCollectionItems() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Checks if Collection Name already exist
        /// </summary>
        /// <param name="collectionName"></param>
        private bool IsDupplicateName(String collectionName)
        {
            bool isDupplicateName = false;
            try
            {
                // Any exception from the lookup counts as not a duplicate, so a failed check lets
                // the name through.
                isDupplicateName = DatabaseManager.Instance.IsCollectionNameExist(collectionName);
            }
            catch (Exception)
            {

            }
            return isDupplicateName;
        }
        
        #endregion // Methods
    }
}
