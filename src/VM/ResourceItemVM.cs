namespace evranex.com.magic.vm
{
    using System;
    using evranex.com.magic.commands;
    using evranex.com.magic.enums;
    using MvvmFoundation.Wpf;
    using System.Windows.Input;
    using evranex.com.magic.vo;

    /// <summary>
    /// ViewModel Class for ResourceItem to be used in ResourceView
    /// </summary>
    public class ResourceItemVM : ObservableObject
    {
        /// <summary>
        /// ResourceItem member to use as DataSource.
        /// </summary>
        private ResourceItemVO _objResourceItem;

        /// <summary>
        /// Command to be executed on Selecting a Resource Item.
        /// </summary>
        private ICommand _objItemSelect;

        /// <summary>
        /// Constructur to initialize the ResourceItem and Type.
        /// </summary>
        /// <param name="objResourceItem">ResourceItem is initialized.</param>
        public ResourceItemVM(ResourceItemVO objResourceItem)
        {
            // Every property reads and writes this object directly, so the view model keeps no
            // state of its own.
            this._objResourceItem = objResourceItem;
        }

        /// <summary>
        /// Gets or sets the name of the Resource Item.
        /// </summary>
        public string Name
        {
            get
            {
                return this._objResourceItem.Name;
            }

            set
            {
                this._objResourceItem.Name = value;

                // The string must match the property name exactly, or bindings to Name will not
                // refresh.
                this.RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the ResourceItem is selected or not.
        /// </summary>
        public bool Selected
        {
            get
            {
                return this._objResourceItem.Selected;
            }

            set
            {
                this._objResourceItem.Selected = value;

                this.RaisePropertyChanged("Selected");
            }
        }

        /// <summary>
        /// Gets or sets the type of the ResourceItem.
        /// </summary>
        public ResourceType Type
        {
            get
            {
                return this._objResourceItem.Type;
            }

            set
            {
                this._objResourceItem.Type = value;
            }
        }

        /// <summary>
        /// Command to be executed on selecting a Resource Item.
        /// </summary>
        public ICommand ItemSelect
        {
            get
            {
                if (this._objItemSelect == null)
                {
                    // The command is built on first read and cached, so every binding gets the
                    // same instance. Its can-execute check always returns true, so the command is
                    // never disabled.
                    this._objItemSelect = new DelegateCommand(
                        this.OnItemSelected,
                        () => true);
                }

                return this._objItemSelect;
            }
        }

        /// <summary>
        /// Method call to select the Resource Item when item is selected.
        /// </summary>
        private void OnItemSelected()
        {
            // Only this item's Type is passed to the shared ResourceVM instance, not the item
            // itself, so items that share a Type select the same resource.
            ResourceVM.Instance.SetResource(this.Type, true);
        }
    }
}
