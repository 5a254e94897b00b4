/*
 * Wraps one collection record so a list can bind to it. The properties read and write the
 * underlying CollectionItem, and the ones the view edits raise change notifications. Two lazily
 * built commands send clicks back to the shared collections view model or to the database.
 * Deleting first removes the stored record when the item has a real ID, then raises OnDelete so
 * the owning list can drop this entry. MoveFocus lets the view put keyboard focus on a named
 * property.
 */
#region Using directives

using System;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Data.OleDb;
using MvvmFoundation.Wpf;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.magic.events;
using evranex.com.magic.commands;
using System.Windows.Input;
using FocusVMLib;

#endregion // Using directives

namespace evranex.com.magic.vm
{
    /// <summary>
    /// ViewModel for the Individual Collection Item
    /// </summary>
    public class CollectionViewModel : ObservableObject, IFocusMover
    {
        #region Variables

        /// <summary>
        /// The wrapped record; every property below reads and writes it directly, so this view
        /// model keeps no separate copy of the state.
        /// </summary>
        private CollectionItem _objCollectionItem;
        private DatabaseManager _objDatabaseManager;
        private ICommand _cmdSelect;
        private ICommand _cmdDelete;

        #endregion // Variables

        #region Events

        /// <summary>
        /// Event raised when collection item is deleted
        /// </summary>
        public event EventHandler OnDelete;

        #endregion // Events

        #region Constructor

        public CollectionViewModel(CollectionItem objCollectionItem)
        {
            _objCollectionItem = objCollectionItem;
            // Taken once from the shared singleton; here it is used only by the delete path.
            _objDatabaseManager = DatabaseManager.Instance;
        }

        #endregion // Constructor

        #region Properties

        /// <summary>
        /// Gets or sets ID
        /// </summary>
        public Int32 ID
        {
            // ID raises no change notification, so a view bound to it does not see an ID assigned
            // after a later save.
            get { return _objCollectionItem.ID; }
            set { _objCollectionItem.ID = value; }
        }

        /// <summary>
        /// Gets or sets Name
        /// </summary>
        public String Name
        {
            get { return _objCollectionItem.Name; }
            set
            {
                _objCollectionItem.Name = value;
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// Gets or sets IsEditable
        /// </summary>
        public bool IsEditable
        {
            get { return _objCollectionItem.IsEditable; }
            set { _objCollectionItem.IsEditable = value; }
        }

        /// <summary>
        /// Gets or sets InEditMode
        /// </summary>
        public bool InEditMode
        {
            get { return _objCollectionItem.InEditMode; }
            set
            {
                // Edit mode can change only while the item is editable; on a read-only item, such
                // as the built-in all-books entry, the assignment is dropped without notification.
                if (IsEditable)
                {
                    _objCollectionItem.InEditMode = value;
                    RaisePropertyChanged("InEditMode");
                }
            }
        }

        /// <summary>
        /// Gets or sets InNewMode
        /// </summary>
        public bool InNewMode
        {
            get { return _objCollectionItem.InNewMode; }
            set
            {
                _objCollectionItem.InNewMode = value;
                RaisePropertyChanged("InNewMode");
            }
        }

        /// <summary>
        /// Gets or sets Selected
        /// </summary>
        public bool Selected
        {
            get { return _objCollectionItem.Selected; }
            set
            {
                _objCollectionItem.Selected = value;
                RaisePropertyChanged("Selected");
            }
        }

        #endregion // Properties

        #region Commands

        /// <summary>
        /// Select collection item command
        /// </summary>
        public ICommand Select
        {
            get
            {
                if (_cmdSelect == null)
                {
                    // Built on first read and then reused; the can-execute delegate always returns
                    // true, so the command never disables its button.
                    _cmdSelect = new DelegateCommand(() => this.OnClickSelect(), () => { return true; });
                }
                return _cmdSelect;
            }
        }

        /// <summary>
        /// Delete collection item command
        /// </summary>
        public ICommand Delete
        {
            get
            {
                if (_cmdDelete == null)
                {
                    _cmdDelete = new DelegateCommand(() => this.OnRemove(), () => { return true; });
                }
                return _cmdDelete;
            }
        }

        #endregion // Commands

        #region Event Handlers

        private void OnClickSelect()
        {
            // Selection goes through the shared list view model with a display update, which makes
            // the selection exclusive and handles any pending product move.
            CollectionsViewModel.Instance.CollectionSelected(this, true);
        }

        /// <summary>
        /// Called when user clicks on delete icon
        /// </summary>
        private void OnRemove()
        {
            // Only IDs of zero or more are stored rows; the unsaved new entry uses -1 and the
            // built-in entry uses -2, so neither reaches the database.
            if (ID > -1)
            {
                // Convert.ToInt16 throws OverflowException for IDs above 32767, and then neither
                // the delete nor the event happens.
                _objDatabaseManager.DeleteProductCollection(Convert.ToInt16(ID));
            }
            // The event fires whether or not a row was deleted, so the owner removes unsaved
            // entries from the list the same way as stored ones.
            if (OnDelete != null)
            {
                EventArgs e = new EventArgs();
                OnDelete(this, e);
            }
        }

        #endregion // Event Handlers
        

        public event EventHandler<MoveFocusEventArgs> MoveFocus;

        /// <summary>
        /// Custom method to raise MoveFocus event.
        /// </summary>
        public void RaiseMoveFocus(string focusedProperty)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            EventHandler<MoveFocusEventArgs> handler = MoveFocus;

            if (handler != null)
            {
                MoveFocusEventArgs e = new MoveFocusEventArgs(focusedProperty);
                handler(this, e);
            }
        }
    }
}
