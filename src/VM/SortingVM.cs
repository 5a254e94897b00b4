/*
 * Keeps the single list of sort options and the chosen sort type, and orders product view models
 * by it. Options are built from the SortType values whose visibility flags are on; SetSorting
 * marks one option and asks ProductsViewModel to update its current view. SortList returns a
 * sorted copy or reorders an ObservableCollection in place, and RepopulateSortList rebuilds the
 * options and raises a static event so views rebind.
 */
using evranex.com.magic.enums;
using evranex.com.magic.vo;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using evranex.com.magic.config;
using evranex.com.magic.commands;
using evranex.com.utils;
using evranex.Properties;

namespace evranex.com.magic.vm
{
    public class SortingVM : ObservableObject
    {
        private static SortingVM _objInstance = null;
        private List<SortItemVM> _objItems;
        private SortType selectedSortType;
        /// <summary>
        /// Set to true by SetSorting when bUpdateView is true and reset only by the ref SortList
        /// overload when bResetSortingOrderChanged is true; exposed as OrderChanged.
        /// </summary>
        private bool _bSortOrderChanged = false;

        /// <summary>
        /// Static, so handlers receive it without holding the instance.
        /// </summary>
        public static event EventHandler RepopulateSortView;

        private SortingVM()
        {
            if (_objInstance != null)
                throw new InvalidOperationException("SortingVM can be only accessed using Instance static member");

            // Stored here as well as in the getter, so the guard above rejects any second
            // construction.
            _objInstance = this;

            CreateSortingList();
        }

        #region "Getter/ Setter"

        public static SortingVM Instance
        {
            get
            {
                if (_objInstance == null)
                    _objInstance = new SortingVM();

                return _objInstance;
            }
        }

        public List<SortItemVM> Items
        {
            get { return _objItems; }
        }

        public SortType SelectedSortType
        {
            get { return selectedSortType; }
        }

        public bool OrderChanged
        {
            get { return _bSortOrderChanged; }
        }

        #endregion

        #region "Private helper methods"

        // Creates a sorting list
        private void CreateSortingList()
        {
            _objItems = new List<SortItemVM>();

            SortItemVO objSortItemVO;
            SortItemVM objSortItemVM;
            bool bEnable;
            string strName;

            // Items follow enum declaration order; a SortType without a case stays disabled and
            // gets no item.
            foreach (SortType sortType in Enum.GetValues(typeof(SortType)))
            {
                bEnable = false;
                strName = string.Empty;

                switch (sortType)
                {
                    case SortType.PRODUCT_ORDER:
                        bEnable = ComponentVisibilityManager.Instance.ProductOrderSortVisibility;
                        strName = Resources.SORT_BY_PRODUCT_ORDER_TEXT;
                        break;

                    case SortType.TITLE:
                        bEnable = ComponentVisibilityManager.Instance.TitleSortVisible;
                        strName = Resources.SORT_BY_TITLE_TEXT;
                        break;

                    case SortType.RECENT:
                        bEnable = ComponentVisibilityManager.Instance.RecentSortVisible;
                        strName = Resources.SORT_BY_RECENT_TEXT;
                        break;

                    case SortType.LEXILE_LEVEL:
                        bEnable = ComponentVisibilityManager.Instance.LexileSortVisible;
                        strName = Resources.SORT_BY_LEXILE_LEVEL_TEXT;
                        break;
                }

                if (bEnable)
                {
                    objSortItemVO = new SortItemVO();
                    objSortItemVO.Name = strName;
                    objSortItemVO.Selected = false;
                    objSortItemVO.Type = sortType;

                    objSortItemVM = new SortItemVM(objSortItemVO);

                    _objItems.Add(objSortItemVM);
                }
            }

            // With no visible option the whole sorting control is hidden.
            if (_objItems.Count <= 0)
                ComponentVisibilityManager.Instance.SortingVisibility = false;
        }

        // Invoke repopulate view event
        private void InvokeRepopulateViewEvent()
        {
            EventHandler objEventHandler = RepopulateSortView;

            if (objEventHandler != null)
                objEventHandler(this, new EventArgs());
        }

        /// <summary>
        /// Each SetSorting call starts its own timer; on its first tick the timer stops and
        /// unsubscribes, so the popup is hidden once, about 10 ms later, on the thread that called
        /// SetSorting.
        /// </summary>
        private void SortingCompleted(object sender, EventArgs e)
        {
            DispatcherTimer objDispatchTimer = (DispatcherTimer)sender;

            objDispatchTimer.Stop();
            objDispatchTimer.Tick -= SortingCompleted;

            PopupViewModel.Instance.HidePopUpMessage();
        }

        #endregion

        #region "Public methods"

        // Sets sort order
        public void SetSorting(SortType sortType, bool bUpdateView)
        {
            foreach (SortItemVM objItem in _objItems)
            {
                objItem.Selected = false;
            }

            // A type with no visible item leaves nothing selected, selectedSortType unchanged and
            // the view not updated.
            SortItemVM objSelectedItem = _objItems.Find(delegate(SortItemVM objItem)
            {
                return objItem.Type == sortType;
            });

            if (objSelectedItem != null)
            {
                objSelectedItem.Selected = true;
                selectedSortType = sortType;

                if (bUpdateView)
                {
                    _bSortOrderChanged = true;
                    ProductsViewModel.Instance.UpdateView(ViewUpdateBeginPoint.CURRENT_VIEW);
                }
            }

            // Dispatcher timer: start
            DispatcherTimer objWaitTimer = new DispatcherTimer();
            // The popup is hidden through this timer even when no item matched.
            objWaitTimer.Interval = new TimeSpan(0, 0, 0, 0, 10);
            objWaitTimer.Tick += SortingCompleted;
            objWaitTimer.Start();
        }

        // Sorts given list
        public List<ProductViewModel> SortList(List<ProductViewModel> objList)
        {
            // An unlisted type returns the list unchanged. OrderBy is stable, so items with equal
            // keys keep their incoming order; RECENT orders by ModifiedDate descending.
            switch (selectedSortType)
            {
                case SortType.PRODUCT_ORDER:
                    objList = objList.OrderBy(obj => obj.ProductOrderAsInteger).ToList<ProductViewModel>();
                    break;

                case SortType.TITLE:
                    objList = objList.OrderBy(obj => obj.Name).ToList<ProductViewModel>();
                    break;

                case SortType.RECENT:
                    objList = objList.OrderByDescending(obj => obj.ModifiedDate).ToList<ProductViewModel>();
                    break;

                case SortType.LEXILE_LEVEL:
                    objList = objList.OrderBy(obj => obj.ReadingLevelAsInteger).ToList<ProductViewModel>();
                    break;
            }

            return objList;
        }

        // Overloaded method that sorts given list and updates the object model list
        public void SortList(ref ObservableCollection<ProductViewModel> objList, bool bResetSortingOrderChanged)
        {
            // The pending-order flag is cleared only when the caller asks.
            if (bResetSortingOrderChanged)
                _bSortOrderChanged = false;

            List<ProductViewModel> objSortedList = SortList(objList.ToList<ProductViewModel>());
            int nStartIndex = ProductsViewModel.Instance.StartIndex;
            int nEndIndex = ProductsViewModel.Instance.EndIndex;
            ProductViewModel objProductPage;
            int nIndex;

            // Reorders the bound collection with Move instead of replacing it, so the passed
            // collection stays the same object. Example: [B, A, C] sorted to [A, B, C]; at 0, A is
            // found at 1 and moved to 0, giving [A, B, C], and B and C are then already in place.
            for (int nCount = 0; nCount < objSortedList.Count ; nCount++)
            {
                objProductPage = objSortedList[nCount];
                nIndex = objList.IndexOf(objProductPage);

                if (nIndex != nCount)
                {
                    objList.Move(nIndex, nCount);
                }
            }
        }

        // Re-populates sort list
        public void RepopulateSortList()
        {
            // The old list is emptied before being dropped, so anything still holding the previous
            // Items sees it empty; new items start unselected while selectedSortType keeps its
            // value.
            _objItems.Clear();
            _objItems = null;

            CreateSortingList();
            // Raised after the new list exists, so handlers read the rebuilt Items.
            InvokeRepopulateViewEvent();
        }

        #endregion
    }
}
