/*
 * Builds one filter option from a dynamic object's id, name and comma-separated range, and gives
 * the view a Selected flag and two commands. Both commands end by raising the
 * FilterSelectionChanged instance event. Selecting does not change Selected, but deselecting
 * clears it before the event fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using evranex.com.magic.commands;
using evranex.com.magic.vo;
using MvvmFoundation.Wpf;

namespace evranex.com.magic.vm
{
    public class FilterButtonViewModel : ObservableObject, IDisposable
    {
        #region Member Declerations

        protected ICommand _objFilterSelect;
        protected ICommand _objFilterDeselect;
        private List<string> _lstRangeValues;
        private bool _bSelected;

        #endregion

        #region Events

        public event EventHandler FilterSelectionChanged;
        public static event EventHandler FilterSelectionChanged2;

        #endregion

        #region Constructors

        public FilterButtonViewModel()
        {
            ID = string.Empty;
            Name = string.Empty;
            Range = string.Empty;
            _lstRangeValues = new List<string>();
        }

        /// <summary>
        /// ToString is called on each of id, name and range, so a null value for any of them
        /// throws.
        /// </summary>
        public FilterButtonViewModel(dynamic objDynamic)
        {
            ID = objDynamic.id.ToString();
            Name = objDynamic.name.ToString();
            // Four trailing spaces are added to the name. The parameterless constructor never sets
            // NamePart, so it stays null there.
            NamePart = Name + "    ";
            Range = objDynamic.range.ToString();
            _lstRangeValues = new List<string>();
            // Split keeps empty entries, so "a,,b" gives three items and an empty range gives one
            // empty string.
            _lstRangeValues = Range.Split(',').ToList();
        }

        #endregion

        #region Properties

        public string ID { get; private set; }
        
        public string Name { get; private set; }

        public string NamePart { get; private set; }

        public string Range { get; private set; }

        public List<string> ListFilterRange
        {
            get
            {
                return _lstRangeValues;
            }
            private set
            {
                _lstRangeValues = value;
            }
        }

        public bool Selected
        {
            get
            {
                return _bSelected;
            }
            set
            {
                // Change notification is raised on every set, even when the value is unchanged.
                _bSelected = value;
                base.RaisePropertyChanged("Selected");
            }
        }

        #endregion

        #region Commands

        public ICommand FilterSelect
        {
            get
            {
                if (_objFilterSelect == null)
                {
                    // The command is created on first access and reused after that, and it can
                    // always execute.
                    _objFilterSelect = new DelegateCommand(OnFilterSelected, () => true);
                }
                return _objFilterSelect;
            }
        }

        public ICommand DeselectFilter
        {
            get
            {
                if (_objFilterDeselect == null)
                {
                    _objFilterDeselect = new DelegateCommand(OnFilterDeselected, () => true);
                }
                return _objFilterDeselect;
            }
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Selected is left as it is here, unlike in OnFilterDeselected.
        /// </summary>
        protected void OnFilterSelected()
        {
            DispatchFilterChangedEvent();
        }

        protected void OnFilterDeselected()
        {
            // Selected is cleared before dispatching, so handlers already read it as false.
            Selected = false;
            DispatchFilterChangedEvent();
        }

        protected void DispatchFilterChangedEvent()
        {
            // With no subscribers, nothing is raised.
            if (this.FilterSelectionChanged != null)
            {
                this.FilterSelectionChanged(this, new EventArgs());
            }
        }

        #endregion

        #region IDispose Implementation

        public void Dispose()
        {
        }
        #endregion
    }
}
