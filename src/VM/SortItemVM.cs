/*
 * Wraps one SortItemVO for binding in the sort menu: Name and Selected write through to the VO and
 * raise PropertyChanged, while Type does not notify. ItemSelect hands Type to
 * SortingVM.SetSorting, which clears every selection and marks this item.
 */
using evranex.com.magic.commands;
using evranex.com.magic.enums;
using evranex.com.magic.vo;
using MvvmFoundation.Wpf;
using System;
using System.Windows.Input;

namespace evranex.com.magic.vm
{
    public class SortItemVM : ObservableObject
    {
        private SortItemVO _objSortItem;
        private ICommand _objItemSelect;

        public SortItemVM(SortItemVO objSortItem)
        {
            _objSortItem = objSortItem;
        }

        #region "Getter/ Setter"

        public string Name
        {
            set
            {
                _objSortItem.Name = value;
                RaisePropertyChanged(@"Name");
            }
            
            get
            {
                return _objSortItem.Name;
            }
        }

        public bool Selected
        {
            set
            {
                _objSortItem.Selected = value;
                RaisePropertyChanged(@"Selected");
            }
            
            get
            {
                return _objSortItem.Selected;
            }
        }

        public SortType Type
        {
            get
            {
                return _objSortItem.Type;
            }

            set
            {
                _objSortItem.Type = value;
            }
        }

        public ICommand ItemSelect
        {
            get
            {
                if (_objItemSelect == null)
                {
                    // Created once on first read and always executable.
                    _objItemSelect = new DelegateCommand(OnItemSelected, () => true);
                }

                return _objItemSelect;
            }
        }

        #endregion

        #region "Event handlers"

        private void OnItemSelected()
        {
            // Passing true makes SetSorting also refresh the product view, not just the selection.
            SortingVM.Instance.SetSorting(Type, true);
        }

        #endregion

    }
}
