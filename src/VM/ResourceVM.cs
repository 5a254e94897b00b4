namespace evranex.com.magic.vm
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using evranex.com.magic.enums;
    using evranex.com.magic.vo;
    using MvvmFoundation.Wpf;
    using evranex.com.magic.commands;
    using System.Windows;
    using evranex.com.magic.config;
    using evranex.Properties;

    /// <summary>
    /// ViewModel class for Resource View
    /// </summary>
    public class ResourceVM : ObservableObject
    {
        private string userType = string.Empty;
        /// <summary>
        /// Singleton instance to ViewModel class.
        /// </summary>
        private static ResourceVM _objInstance;

        /// <summary>
        /// Collection of ResourceItem to bind with Resource View Data.
        /// </summary>
        private List<ResourceItemVM> _objItems;

        /// <summary>
        /// Member to store the Selected Resource in Resource View.
        /// </summary>
        private ResourceType _objSelectedResource;

        /// <summary>
        /// Event to repopulate Resource View
        /// </summary>
        public static event EventHandler RepopulateResourceView;

        /// <summary>
        /// Private constructor for singleton implementation.
        /// Initialize the ResourceItems collection and other members.
        /// </summary>
        private ResourceVM()
        {
            // Guards direct construction; Instance is the only entry point, and a second
            // construction would replace the singleton that other code already holds.
            if (_objInstance != null)
            {
                throw new System.InvalidOperationException("ResourceVM can be only accessed using Instance static member");
            }

            // The instance is stored before CreateResourceList runs, so any access to Instance
            // during construction returns this object instead of building another one, which would
            // throw above.
            _objInstance = this;
            userType = LoginVM.Instance.UserTypeInJSON.ToUpper();
            this.CreateResourceList();
        }

        /// <summary>
        /// Gets Singleton instance of ResourceVM.
        /// </summary>
        public static ResourceVM Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new ResourceVM();
                }

                return _objInstance;
            }
        }

        /// <summary>
        /// Gets collection of ResourceItem to bind with Resource View Data.
        /// </summary>
        public List<ResourceItemVM> Items
        {
            get
            {
                return this._objItems;
            }
        }

        /// <summary>
        /// Gets selected ResourceType in Resource View.
        /// </summary>
        public ResourceType SelectedResource
        {
            get
            {
                return this._objSelectedResource;
            }
        }

        /// <summary>
        /// Member to check whether Resource has Changed in Resource View.
        /// </summary>
        private bool _bResourceChanged;

        /// <summary>
        /// Gets value whether Resource has Changed in Resource View.
        /// </summary>
        public bool ResourceChanged
        {
            get
            {
                return this._bResourceChanged;
            }
        }

        /// <summary>
        /// Member to store the visibility of Resource Extended View.
        /// </summary>
        private bool _bExtendedViewVisibility;

        /// <summary>
        /// Gets or sets the visibility of Extended View.
        /// </summary>
        public bool ExtendedViewVisibility
        {
            get
            {
                return this._bExtendedViewVisibility;
            }

            set
            {
                // The change notification is raised on every set, even when the value is
                // unchanged.
                this._bExtendedViewVisibility = value;

                this.RaisePropertyChanged("ExtendedViewVisibility");
            }
        }

        /// <summary>
        /// Method to initialize the Resource Items.
        /// </summary>
        private void CreateResourceList()
        {
            this._objItems = new List<ResourceItemVM>();

            userType = LoginVM.Instance.UserTypeInJSON.ToUpper();
            // Enum.GetValues returns one entry per name, so names that share a value would appear
            // twice; Distinct keeps one item per value. The items follow the order GetValues
            // returns, and the first visible one becomes the initial selection.
            foreach (ResourceType objType in Enum.GetValues(typeof(ResourceType)).Cast<ResourceType>().Distinct())
            {
                bool isVisible = false;
                string resourceTitle = string.Empty;
                switch (objType)
                {
                    case ResourceType.CLASS:
                        // Learners always get the class resource regardless of the visibility
                        // flag. Any user type other than these four leaves it hidden.
                        if (userType == "TEACHER" || userType == "IND_TEACHER")
                        {
                            isVisible = ComponentVisibilityManager.Instance.ClassResourceVisibility;
                        }
                        else if (userType == "LEARNER" || userType == "IND_LEARNER")
                        {
                            isVisible = true;
                        }
                        resourceTitle = Resources.CLASS_RESOURCE_TEXT;
                        break;
                    case ResourceType.TEACHER:
                        if (userType == "TEACHER" || userType == "IND_TEACHER")
                        {
                            isVisible = ComponentVisibilityManager.Instance.TeacherResourceVisibility;
                        }
                        resourceTitle = Resources.TEACHER_RESOURCE_TEXT;
                        break;
                    case ResourceType.MY:
                        if (userType == "TEACHER" || userType == "IND_TEACHER")
                        {
                            isVisible = ComponentVisibilityManager.Instance.MyResourceVisibility;
                            // The title is set only for teachers, because no other user type can
                            // make this item visible.
                            resourceTitle = Resources.MY_RESOURCE_TEXT;
                        }
                        break;
                }

                if(isVisible)
                {
                    ResourceItemVO objItem = new ResourceItemVO();
                    objItem.Name = resourceTitle;
                    objItem.Selected = false;

                    objItem.Type = objType;

                    ResourceItemVM objResourceItem = new ResourceItemVM(objItem);
                    this._objItems.Add(objResourceItem);
                }
            }

            if(this._objItems.Count > 0)
            {
                // Selecting with bUpdateView true sets ResourceChanged and asks ProductsViewModel
                // to refresh, even during construction.
                this.SetResource(this._objItems[0].Type, true);
            }
            else
            {
                // With no visible resource the selector button is hidden, and SelectedResource
                // keeps its default enum value.
                ComponentVisibilityManager.Instance.ResourceButtonVisbility = false;
            }
        }

        /// <summary>
        /// Method to unload Products used in Classwork.
        /// </summary>
        /// <param name="objList">Complete list of Products</param>
        private void UnloadAllProducts(List<ProductViewModel> objList)
        {
            foreach (ProductViewModel objProduct in objList)
            {
                objProduct.Visible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Method to find the Products in selected Resource which is not in current Resource.
        /// </summary>
        /// <param name="objList">Complete List of Product.</param>
        /// <param name="objTemp">Products in selected Resource.</param>
        private void LoadUnloadProducts(List<ProductViewModel> objList, List<ProductViewModel> objTemp)
        {
            // Only collapses visible products that are missing from objTemp. It never makes a
            // product visible, so products in the resource keep whatever visibility they already
            // had.
            for (int index = 0; index < objList.Count; index++)
            {
                ProductViewModel objProduct = objList[index];
                // Products are matched by ID, not by reference.
                ProductViewModel tempProduct = objTemp.Find(
                    delegate(ProductViewModel productObj) { return productObj.ID.Equals(objProduct.ID); });

                if (tempProduct == null
                    && objProduct.Visible.Equals(Visibility.Visible))
                {
                    objProduct.Visible = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Method to set the selected resource.
        /// </summary>
        /// <param name="objSelectedResource">Resource to be selected.</param>
        /// <param name="bUpdateView">Whether to update the Product View or not.</param>
        public void SetResource(ResourceType objSelectedResource, bool bUpdateView)
        {
            foreach (ResourceItemVM objIndividualItem in this._objItems)
            {
                objIndividualItem.Selected = false;
            }

            ResourceItemVM objSelectedItem = null;
            
            // Teachers can only select a type that is in Items. If it is absent, nothing is marked
            // selected and the view is not updated, but the type is still stored below.
            if (userType == "TEACHER" || userType == "IND_TEACHER")
            {
                objSelectedItem = this._objItems.Find(objItem => objItem.Type == objSelectedResource);
            }
            else if (userType == "LEARNER" || userType == "IND_LEARNER")
            {
                // Learners get a detached item that is not in Items, so no listed item is marked
                // selected, yet the selection always counts as found and the view updates.
                ResourceItemVO objResourceVO = new ResourceItemVO();
                objResourceVO.Selected = false;
                objResourceVO.Type = objSelectedResource;
                objSelectedItem = new ResourceItemVM(objResourceVO);
            }
            
           
          
            // Stored for every user type, including types that match neither branch and so never
            // reach the view update.
            this._objSelectedResource = objSelectedResource;

            if (objSelectedItem != null)
            {
                objSelectedItem.Selected = true;

                this._objSelectedResource = objSelectedResource;
                
                if (bUpdateView)
                {
                    _bResourceChanged = true;
                    ProductsViewModel.Instance.UpdateView(ViewUpdateBeginPoint.RESOURCE);
                }
            }
        }

        /// <summary>
        /// Method to filter the products based on resources.
        /// </summary>
        /// <param name="objList">Complete Product List</param>
        public List<ProductViewModel> FindContent(ref ObservableCollection<ProductViewModel> objList)
        {          
            // When the selected resource is not visible, the empty list makes ApplyResourceFilter
            // collapse every product.
            List<ProductViewModel> objTemp = new List<ProductViewModel>();
            if (CheckVisibilityForResourceType(this._objSelectedResource))
            {
                if (this._objSelectedResource == ResourceType.MY)
                {
                    // With no search text and no active filters only top-level items are shown,
                    // meaning those whose Parent equals string.Empty; a null Parent does not
                    // match. Searching or filtering also includes nested items.
                    if (string.IsNullOrEmpty(ProductsViewModel.Instance.SearchText))
                    {
                        if (FiltersViewModel.Instance.SelectedFilters > 0)
                        {
                            objTemp = objList.ToList().FindAll(objProduct => objProduct.ResourceType == ResourceType.MY);
                        }
                        else
                        {
                            objTemp = objList.ToList().FindAll(objProduct => objProduct.ResourceType == ResourceType.MY && objProduct.Parent == string.Empty);
                        }
                    }
                    else
                    {
                        objTemp = objList.ToList().FindAll(objProduct => objProduct.ResourceType == ResourceType.MY);
                    }
                }
                else
                {
                    objTemp = objList.ToList().FindAll(objProduct => objProduct.ResourceType == this._objSelectedResource);
                }
            }

            return objTemp;
        }

        /// <summary>
        /// CheckVisibilityForResourceType to check whether visibility for a resource in btn and product is available or not
        /// </summary>
        /// <param name="resourceType">ResourceType</param>
        /// <returns>Returns whether resource is visible or not.</returns>
        private bool CheckVisibilityForResourceType(ResourceType resourceType)
        {
            bool isVisible = false;
            if (resourceType == ResourceType.CLASS)
            {
                // Mirrors CreateResourceList: learners see class content whatever the flag says.
                isVisible = ComponentVisibilityManager.Instance.ClassResourceVisibility || userType == "LEARNER" || userType == "IND_LEARNER";
            }
            else if (resourceType == ResourceType.TEACHER)
            {
                isVisible = ComponentVisibilityManager.Instance.TeacherResourceVisibility;
            }
            else if (resourceType == ResourceType.MY)
            {
                isVisible = ComponentVisibilityManager.Instance.MyResourceVisibility;
            }

            return isVisible;
        }

        public void ApplyResourceFilter(ref ObservableCollection<ProductViewModel> objList, bool bResetResourceChanged)
        {
            // ECOM_USER skips filtering completely, leaving product visibility and ResourceChanged
            // untouched. Unlike userType, this value is compared without upper-casing.
            if(!(LoginVM.Instance.UserTypeInJSON == "ECOM_USER"))
            {
                if(bResetResourceChanged)
                {
                    this._bResourceChanged = false;
                }

                List<ProductViewModel> objTemp = this.FindContent(ref objList);
                if (objTemp.Count > 0)
                {
                    // A copy of the collection is passed, so the loops run over a snapshot of the
                    // products.
                    this.LoadUnloadProducts(new List<ProductViewModel>(objList), objTemp);
                }
                else
                {
                    this.UnloadAllProducts(new List<ProductViewModel>(objList));
                }
            }
        }

        /// <summary>
        /// Method to Repopulate Resource List while changing Language.
        /// </summary>
        public void RepopulateResourceList()
        {
            // Items is replaced with a new list instance, so views bound to the old list must
            // rebind. The event raised afterwards signals them to do so, and the selection is
            // reset to the first visible resource.
            this._objItems.Clear();
            this._objItems = null;
            this.CreateResourceList();

            InvokeRepopulateViewEvent();
        }

        /// <summary>
        /// Method to repopulite Resource View 
        /// </summary>
        private void InvokeRepopulateViewEvent()
        {
            if (RepopulateResourceView != null)
            {
                RepopulateResourceView(this, new EventArgs());
            }
        }
    }
}
