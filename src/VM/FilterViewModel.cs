/*
 * Holds one filter group built from dynamic data, with its filter buttons, its select-all and
 * deselect-all commands, and the logic that decides which products are visible. Any button
 * selection change, select-all or deselect-all runs FilterList. FilterList walks every group in
 * FiltersViewModel.Instance, not just this one, gathers each group's selected values and passes
 * them to FilterContents for every product in ProductsViewModel.Instance. The first group with a
 * selection sets visibility afresh, and each later such group can only collapse products that are
 * still visible. So values combine with OR inside a group and AND across groups. After filtering,
 * the product view is updated, any active search is re-run and CheckClearAllVisibility is raised.
 */
using evranex.com.magic.commands;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.vo;
using evranex.com.utils;
using evranex.Properties;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace evranex.com.magic.vm
{
    /// <summary>
    /// Implements IDisposable so the button event subscriptions and both button collections can be
    /// released; see Dispose.
    /// </summary>
    public class FilterViewModel : ObservableObject, IDisposable
    {
        private ICommand _cmdSelectAll;
        private ICommand _cmdDeselectAll;
        /// <summary>
        /// Holds the button created last by the constructor loop, which is the one Dispose detaches
        /// ApplyFilter from.
        /// </summary>
        private FilterButtonViewModel objFilterButton;
        /// <summary>
        /// Plain list of this group's buttons, holding the same instances as FilterButtons.
        /// FilterList reads it, also on other groups, and SelectDeselectAllFilterVisibility reads
        /// it too.
        /// </summary>
        List<FilterButtonViewModel> _lstAllFilterButton = new List<FilterButtonViewModel>();

        #region Public Events

        private bool _bExtendedViewVisibility;
        /// <summary>
        /// True when every button in the group is selected. FilterList recomputes it on each run,
        /// and the select and deselect commands set it before copying it onto all buttons.
        /// </summary>
        private bool _bDeselectAllFilterVisibility;

        /// <summary>
        /// Raised by FindClearAllVisibility at the end of every FilterList run, with a null sender
        /// and null arguments.
        /// </summary>
        public event EventHandler CheckClearAllVisibility;

        #endregion


        /// <summary>
        /// Expects objDynamic to expose id, title and an enumerable filterList; each filterList
        /// item becomes a FilterButtonViewModel whose selection changes trigger ApplyFilter. Any
        /// exception, such as a missing member on the dynamic object, is logged and swallowed. The
        /// group then keeps whatever buttons were built before the failure.
        /// </summary>
        public FilterViewModel(dynamic objDynamic, bool bFilterGroupSeparatorVisibility)
        {
            try
            {
                ID = objDynamic.id.ToString();
                Title = objDynamic.title.ToString();
                FilterBy = Title;
                // Each label is the resource text, a space, then the title, so a title of Grade
                // ends both labels with " Grade".
                SelectAllFilterType = Resources.SELECT_ALL_TEXT + " " + Title;
                DeselectAllFilterType = Resources.DESELECT_ALL_TEXT + " " + Title;
                // Starts false; FilterList later sets it from the actual button selections.
                DeselectAllFilterVisibility = false;

                FilterGroupSeparatorVisibility = bFilterGroupSeparatorVisibility;

                foreach (var item in objDynamic.filterList)
                {
                    objFilterButton = new FilterButtonViewModel(item);
                    // Because iIndex starts at 0, inserting at iIndex++ keeps the buttons in
                    // filterList order.
                    _objAllFilterButton.Insert(iIndex++, objFilterButton);
                    objFilterButton.FilterSelectionChanged +=  ApplyFilter;
                    _lstAllFilterButton.Add(objFilterButton);
                }

                // Back to 0 after the loop, so the public field does not keep the button count.
                iIndex = 0;
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "FilterViewModel :: FilterViewModel() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        #region Public Properties

        public string ID { get; private set; }

        public string Title { get; set; }

        public string FilterBy { get; set; }

        public bool DeselectAllFilterVisibility
        {
            get { return _bDeselectAllFilterVisibility; }
            set
            {
                _bDeselectAllFilterVisibility = value;
                RaisePropertyChanged("DeselectAllFilterVisibility");
            }
        }

        public bool ExtendedViewVisibility
        {
            get { return _bExtendedViewVisibility; }
            set
            {
                _bExtendedViewVisibility = value;
                RaisePropertyChanged("ExtendedViewVisibility");
            }
        }

        public bool FilterGroupSeparatorVisibility { get; set; }

        public string SelectAllFilterType { get; set; }

        public System.Windows.Input.ICommand SelectAll
        {
            get
            {
                if (_cmdSelectAll == null)
                {
                    // Created once on first access; the can-execute check always returns true, so
                    // the command is never disabled.
                    _cmdSelectAll = new DelegateCommand(OnSelectAllClick, () => (true));
                }
                return _cmdSelectAll;
            }
        }

        public bool UpdateView { get; set; }

        public string DeselectAllFilterType { get; set; }

        public System.Windows.Input.ICommand DeselectAll
        {
            get
            {
                if (_cmdDeselectAll == null)
                {
                    // Created once on first access with an always-true can-execute check, like
                    // SelectAll.
                    _cmdDeselectAll = new DelegateCommand(OnDeselectAllClick, () => (true));
                }
                return _cmdDeselectAll;
            }
        }

        #region FilterButtons

        public int iIndex;

        /// <summary>
        /// Bindable collection behind FilterButtons; it holds the same buttons as
        /// _lstAllFilterButton unless the setter replaces it.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<FilterButtonViewModel> _objAllFilterButton =
        new System.Collections.ObjectModel.ObservableCollection<FilterButtonViewModel>();

        public System.Collections.ObjectModel.ObservableCollection<FilterButtonViewModel> FilterButtons
        {
            get
            {
                return _objAllFilterButton;
            }
            set
            {
                _objAllFilterButton = value;
            }
        }

        #endregion

        #endregion

        #region Filter Methods

        /// <summary>
        /// Filters all stories based on selected filters
        /// </summary>
        private void FilterContents(ProductViewModel objProduct, FilterViewModel objFilterViewModel, List<string> lstFilterType, int iSelectedFilterGroups)
        {
            // iSelectedFilterGroups is the number of earlier groups that had a selection. With 0,
            // this group decides the product's visibility from scratch; with any other value, only
            // products still Visible are rechecked and may be collapsed. bStatus records whether
            // this group applied to the product at all.
            var bStatus = false;
            // FilterContents is only called for groups with selected values, so whenever any group
            // has a selection, a product with no filter entries is collapsed.
            if (objProduct.ListProductFilters.Count == 0)
            {
                objProduct.Visible = Visibility.Collapsed;
                return;
            }

            if (iSelectedFilterGroups == 0)
            {
                // The DownloadStatus and teacherResources branches do not depend on the story, so
                // they give the same result on every pass; only the name-matching branch looks at
                // the story.
                foreach (var story in objProduct.ListProductFilters)
                {
                    // When both buttons are selected, the first check makes downloaded products
                    // visible. The second check then makes every product visible: undownloaded
                    // ones directly, and downloaded ones through the flag passed to
                    // FilterUndownload.
                    if (objFilterViewModel.ID.Equals("DownloadStatus"))
                    {
                        bStatus = true;

                        //Case 1: "Downloaded" is selected. Output: Downloaded Items.
                        if (objFilterViewModel.FilterButtons.First().Selected)
                        {
                            objProduct.Visible = FilterDownload(objProduct);
                        }

                        //Case 2: "Not Downloaded" is selected. Output: Undownloaded Items.
                        if (objFilterViewModel.FilterButtons.Last().Selected)
                        {
                            //Requred to send the status of the "Downloaded" Filterbutton that second filter are those which are selected.
                            objProduct.Visible = FilterUndownload(objProduct, FiltersViewModel.Instance.Filters.Last().FilterButtons.First().Selected);
                        }
                    }
                    else if (objFilterViewModel.ID.Equals("teacherResources"))
                    {
                        bStatus = true;

                        // The first button selects ONLY_TEACHER and the last selects ONLY_SHARED;
                        // with both selected, either type passes. If neither end button is
                        // selected, the product's visibility is left as it was.
                        if (objFilterViewModel.FilterButtons.First().Selected && objFilterViewModel.FilterButtons.Last().Selected)
                        {
                            objProduct.Visible = FilterBothResource(objProduct);
                        }
                        else if (objFilterViewModel.FilterButtons.First().Selected)
                        {
                            objProduct.Visible = FilterClassResource(objProduct);
                        }
                        else if (objFilterViewModel.FilterButtons.Last().Selected)
                        {
                            objProduct.Visible = FilterSharedResource(objProduct);
                        }
                    }
                    else if (story.Name.Equals(objFilterViewModel.ID))
                    {
                        bStatus = true;

                        // Example: a story with ListRange {a, b} and selected values {b, c} share
                        // b, so the product shows and the loop stops. With no overlap the product
                        // is collapsed, but a later story with the same name can still make it
                        // visible.
                        var iCommon = story.ListRange.Intersect(lstFilterType.AsEnumerable());
                        if (iCommon.Count() > 0)
                        {
                            objProduct.Visible = Visibility.Visible;
                            break;
                        }
                        else //Without break.
                        {
                            objProduct.Visible = Visibility.Collapsed;
                        }
                    }
                }

                // No branch matched, meaning the product has no story named after this group, so
                // it is hidden.
                if (!bStatus)
                {
                    objProduct.Visible = Visibility.Collapsed;
                    return;
                }
            }
            else if (objProduct.Visible == Visibility.Visible)
            {
                // Later groups repeat the same checks only for products still Visible. Products
                // collapsed by an earlier group are skipped, so a product must pass every group
                // that has a selection.
                foreach (var story in objProduct.ListProductFilters)
                {
                    if (objFilterViewModel.ID.Equals("DownloadStatus"))
                    {
                        bStatus = true;

                        //Case 1: "Downloaded" is selected. Output: Downloaded Items.
                        if (objFilterViewModel.FilterButtons.First().Selected)
                        {
                            objProduct.Visible = FilterDownload(objProduct);
                        }

                        //Case 2: "Not Downloaded" is selected. Output: Undownloaded Items.
                        if (objFilterViewModel.FilterButtons.Last().Selected)
                        {
                            //Requred to send the status of the "Downloaded" Filterbutton that second filter are those which are selected.
                            objProduct.Visible = FilterUndownload(objProduct, FiltersViewModel.Instance.Filters.Last().FilterButtons.First().Selected);
                        }
                    }
                    else if (objFilterViewModel.ID.Equals("teacherResources"))
                    {
                        bStatus = true;

                        if (objFilterViewModel.FilterButtons.First().Selected && objFilterViewModel.FilterButtons.Last().Selected)
                        {
                            objProduct.Visible = FilterBothResource(objProduct);
                        }
                        else if (objFilterViewModel.FilterButtons.First().Selected)
                        {
                            objProduct.Visible = FilterClassResource(objProduct);
                        }
                        else if (objFilterViewModel.FilterButtons.Last().Selected)
                        {
                            objProduct.Visible = FilterSharedResource(objProduct);
                        }
                    }
                    else if (story.Name.Equals(objFilterViewModel.ID))
                    {
                        bStatus = true;

                        var iCommon = story.ListRange.Intersect(lstFilterType.AsEnumerable());
                        if (iCommon.Count() > 0)
                        {
                            objProduct.Visible = Visibility.Visible;
                            break;
                        }
                        else //Without break.
                        {
                            objProduct.Visible = Visibility.Collapsed;
                        }
                    }
                }

                // A visible product with no story for this group is collapsed here as well.
                if (!bStatus)
                {
                    objProduct.Visible = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Visible only for downloaded products; the initial Collapsed value is always overwritten
        /// by one of the branches.
        /// </summary>
        private Visibility FilterDownload(ProductViewModel objProduct)
        {
            var objVisibility = Visibility.Collapsed;
            if (objProduct.IsDownloaded)
            {
                objVisibility = Visibility.Visible;
            }
            else
            {
                objVisibility = Visibility.Collapsed;
            }

            return objVisibility;
        }

        /// <summary>
        /// bDownloadFilterApplied is read from the first button of the last group in
        /// FiltersViewModel.Instance, so it is the Downloaded button only when DownloadStatus is
        /// the last group. Undownloaded products are always visible; downloaded ones stay visible
        /// only when that flag is true. This lets Downloaded plus Not Downloaded show everything.
        /// </summary>
        private Visibility FilterUndownload(ProductViewModel objProduct, bool bDownloadFilterApplied)
        {
            var objVisibility = Visibility.Collapsed;
            if (!objProduct.IsDownloaded)
            {
                objVisibility = Visibility.Visible;
            }
            else if (!bDownloadFilterApplied)
            {
                //By default collapse the visibility.
                objVisibility = Visibility.Collapsed;
            }
            else
            {
                objVisibility = Visibility.Visible;
            }

            return objVisibility;
        }

        /// <summary>
        /// Visible only for ResourceType.ONLY_TEACHER; any other type, including ONLY_SHARED, is
        /// collapsed.
        /// </summary>
        private Visibility FilterClassResource(ProductViewModel objProduct)
        {
            var objVisibility = Visibility.Collapsed;
            if (objProduct.ResourceType == ResourceType.ONLY_TEACHER)
            {
                objVisibility = Visibility.Visible;
            }
            else
            {
                objVisibility = Visibility.Collapsed;
            }

            return objVisibility;
        }

        /// <summary>
        /// Visible only for ResourceType.ONLY_SHARED; any other type, including ONLY_TEACHER, is
        /// collapsed.
        /// </summary>
        private Visibility FilterSharedResource(ProductViewModel objProduct)
        {
            var objVisibility = Visibility.Collapsed;
            if (objProduct.ResourceType == ResourceType.ONLY_SHARED)
            {
                objVisibility = Visibility.Visible;
            }
            else
            {
                objVisibility = Visibility.Collapsed;
            }

            return objVisibility;
        }

        /// <summary>
        /// Visible for either ONLY_TEACHER or ONLY_SHARED; any other ResourceType value is
        /// collapsed.
        /// </summary>
        private Visibility FilterBothResource(ProductViewModel objProduct)
        {
            var objVisibility = Visibility.Collapsed;
            if (objProduct.ResourceType == ResourceType.ONLY_TEACHER || objProduct.ResourceType == ResourceType.ONLY_SHARED)
            {
                objVisibility = Visibility.Visible;
            }
            else
            {
                objVisibility = Visibility.Collapsed;
            }

            return objVisibility;
        }

        /// <summary>
        /// Sets the all-selected flag first, because SelectDeselectAllFilterVisibility copies it
        /// onto every button.
        /// </summary>
        public void OnSelectAllClick()
        {
            DeselectAllFilterVisibility = true;
            SelectDeselectAllFilterVisibility();
        }

        /// <summary>
        /// Clears the flag first, so SelectDeselectAllFilterVisibility copies false onto every
        /// button.
        /// </summary>
        public void OnDeselectAllClick()
        {
            DeselectAllFilterVisibility = false;
            SelectDeselectAllFilterVisibility();
        }
        #endregion

        #region Filter Events

        /// <summary>
        /// Handler for each button's FilterSelectionChanged. It refilters all groups and asks
        /// ProductsViewModel to update the view from the smart-filter point. It then re-runs the
        /// search, if one is active, after the filter pass.
        /// </summary>
        private void ApplyFilter(object sender, EventArgs e)
        {
            FilterList();

            ProductsViewModel.Instance.UpdateView(ViewUpdateBeginPoint.SMART_FILTER);
            //Search operation.
            if(ProductsViewModel.Instance.SearchFilterApplied)
            {
                ProductsViewModel.Instance.SearchProduct();

            }
        }

        /// <summary>
        /// Same as ApplyFilter but without the UpdateView call; it has an event-handler signature
        /// but is not subscribed anywhere in this class.
        /// </summary>
        public void ApplyFilterOnUpdateView(object sender, EventArgs e)
        {
            FilterList();

            //Search operation.
            if(ProductsViewModel.Instance.SearchFilterApplied)
            {
                ProductsViewModel.Instance.SearchProduct();
            }
        }
        #endregion

        /// <summary>
        /// Copies DeselectAllFilterVisibility onto every button of this group only, then runs the
        /// same refilter, view update and search sequence as ApplyFilter. FilterList then
        /// recomputes the flag from the new selections.
        /// </summary>
        public void SelectDeselectAllFilterVisibility()
        {
            foreach (FilterButtonViewModel item in _lstAllFilterButton)
            {
                item.Selected = DeselectAllFilterVisibility;
            }

            FilterList();

            ProductsViewModel.Instance.UpdateView(ViewUpdateBeginPoint.SMART_FILTER);
            //Search operation.
            if(ProductsViewModel.Instance.SearchFilterApplied)
            {
                ProductsViewModel.Instance.SearchProduct();
            }
            
        }

        /// <summary>
        /// Runs over every group, not only this instance, so calling it on any group refilters all
        /// products.
        /// </summary>
        public void FilterList()
        {
            List<string> lstFilterType = null;
            var iSelectedFilterGroup = 0;
            var iDontJoin = 0;

            List<FilterButtonViewModel> lstSelectedFilterButtons;
            foreach (var item in FiltersViewModel.Instance.Filters)
            {
                // FindAll returns a new list. A group with no buttons has Count 0 on both sides,
                // so it is marked all-selected.
                lstSelectedFilterButtons = item._lstAllFilterButton.FindAll(objItem => (objItem.Selected == true));

                if (lstSelectedFilterButtons.Count == item._lstAllFilterButton.Count)
                {
                    item.DeselectAllFilterVisibility = true;
                }
                else
                {
                    item.DeselectAllFilterVisibility = false;
                }

                lstFilterType = null;
                lstFilterType = new List<string>();

                foreach (FilterButtonViewModel objFilterButtonViewModel in lstSelectedFilterButtons)
                {
                    // Concat keeps duplicates, so buttons with ranges {a, b} and {b} give {a, b,
                    // b}; the Intersect in FilterContents yields each common value once.
                    lstFilterType = lstFilterType.Concat(objFilterButtonViewModel.ListFilterRange).ToList();
                }


                // A group with nothing selected, or whose selected buttons have empty ranges, is
                // skipped and counted in iDontJoin instead of filtering.
                if (lstFilterType.Count == 0)
                {
                    iDontJoin++;
                }
                else
                {
                    foreach (var product in ProductsViewModel.Instance.Products)
                    {
                        FilterContents(product, item, lstFilterType, iSelectedFilterGroup);
                    }

                    // Only groups that filtered are counted, so the first such group passes 0 and
                    // resets visibility. For example, groups A (selected), B (none) and C
                    // (selected) get 0, skipped and 1.
                    iSelectedFilterGroup++;
                }
            }

            // SelectedFilters ends as the number of groups that had selected values.
            FiltersViewModel.Instance.SelectedFilters = iSelectedFilterGroup;

            // When no group has any selected value, every product is shown. This also holds when
            // there are no groups, since both counts are then 0.
            if (FiltersViewModel.Instance.Filters.Count == iDontJoin)
            {
                foreach (ProductViewModel product in ProductsViewModel.Instance.Products)
                {
                    product.Visible = Visibility.Visible;
                }
            }

            FindClearAllVisibility();
        }

        private void FindClearAllVisibility()
        {
            // The null check avoids calling the event when no handler is attached. Handlers
            // receive a null sender and null arguments, so they cannot tell which group raised it.
            if (CheckClearAllVisibility != null)
            {
                CheckClearAllVisibility(null, null);
            }
        }

        /// <summary>
        /// Detaches ApplyFilter from objFilterButton, disposes each button and empties the
        /// collections. The Clear calls on FilterButtons and _objAllFilterButton act on the same
        /// collection unless the FilterButtons setter has replaced it.
        /// </summary>
        public void Dispose()
        {
            if (objFilterButton != null)
            {
                objFilterButton.FilterSelectionChanged -= ApplyFilter;
            }

            foreach (FilterButtonViewModel item in FilterButtons)
            {
                item.Dispose();
            }
            FilterButtons.Clear();

            _lstAllFilterButton.Clear();
            _objAllFilterButton.Clear();
        }
    }
}
