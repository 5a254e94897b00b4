/*
 * Archives products through the Archive background task and resets their UI state when it
 * finishes. A single product goes through ArchiveProduct, which marks the product busy, records
 * instrumentation and starts the task with a one-item list. A bulk run comes from ArchiveProducts,
 * which takes the products from ProductsViewModel and shows a progress popup. Both paths store the
 * list and its count in fields that OnArchiveProductsComplete reads to match returned IDs and pick
 * the error message. Those fields hold only the latest run, so starting another run before the
 * callback overwrites them.
 */
using evranex.com.magic.backgroundTasks;
using evranex.com.magic.commands;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.model;
using evranex.com.utils;
using evranex.Properties;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Forms;

namespace evranex.com.magic.vm
{
   public class ArchiveVM : ObservableObject
   {
      private ICommand _cmdArchiveClick;
      private bool _bArchiveModeSelected;
      private static ArchiveVM _objInstance;
      /// <summary>
      /// Picks the singular or the plural error message in the completion callback.
      /// </summary>
      private int _iProductCount;
      /// <summary>
      /// Searched by ID in the completion callback and cleared at its end; the task receives this
      /// same list object, so that list is emptied as well.
      /// </summary>
      private List<ProductViewModel> _objProductList;


      /// <summary>
      /// Throws if an instance already exists; callers reach the single shared instance through
      /// Instance.
      /// </summary>
      private ArchiveVM()
      {
         if (_objInstance != null)
            throw new InvalidOperationException("ArchiveVM can only be instantiated once");
      }

      public static ArchiveVM Instance
      {
         get
         {
            if (_objInstance == null)
               _objInstance = new ArchiveVM();

            return _objInstance;
         }
      }

      public bool ArchiveModeSelected
      {
         get { return _bArchiveModeSelected; }
         set { _bArchiveModeSelected = value; RaisePropertyChanged("ArchiveModeSelected"); }
      }


      /// <summary>
      /// Sets the busy flags and message before the task starts, then passes true so the completion
      /// callback is attached and later resets them.
      /// </summary>
      public void ArchiveProduct(ProductViewModel objProduct)
      {
         objProduct.Archiving = true;
         objProduct.ShowAnimation = true;
         objProduct.PreProcessingMsg = Properties.Resources.ARCHIVING_TEXT;
         
         //Instrumentation - Add record to InstrumentaionManifestDatabase
         DatabaseManager.Instance.UpdateIsProductUpzipped(objProduct.ID, "", "archiving");
         
         ArchiveProduct(objProduct, true);
      }

      public void ArchiveProduct(ProductViewModel objProduct, Boolean isProductValid)
      {
         try
         {
            // A count of 1 makes a failed run show the single-product error text.
            _iProductCount = 1;
            List<ProductViewModel> objTempProductList = new List<ProductViewModel>();
            objTempProductList.Add(objProduct);

            _objProductList = objTempProductList;

            // With false, no callback is passed, so this class neither resets the product's flags
            // nor clears the stored list for this run.
            Action<bool, string> objCallback = isProductValid ? new Action<bool, string>(OnArchiveProductsComplete) : null;
            Archive.Instance.StartTask(objTempProductList, objCallback);
         }
         catch (Exception exp)
         {
            // Exceptions from starting the task are logged and swallowed, and the product keeps
            // any flags already set.
            HandleException.ExceptionLogging(Config.LogFile, "ArchiveProduct() " + exp.Message, exp.StackTrace, Config.WriteLog);
         }
      }
      /// <summary>
      /// The first call enters selection mode and hides the edit button; the next call leaves the
      /// mode, restores the button and archives the selection.
      /// </summary>
      private void OnArchiveClick()
      {
         if (_bArchiveModeSelected)
         {
            ArchiveModeSelected = false;
            CollectionsViewModel.Instance.ShowEditProductsInCollectionsButton = true;
            ArchiveProducts();
         }
         else
         {
            ArchiveModeSelected = true;
            CollectionsViewModel.Instance.ShowEditProductsInCollectionsButton = false;
         }
      }

      private void ArchiveProducts()
      {
         List<ProductViewModel> objProductList = ProductsViewModel.Instance.GetProductsToArchive();
         // The field is assigned before the null check, so a null result is stored as well.
         _objProductList = objProductList;
         if (objProductList == null)
            return;
         // The popup is shown before the count is checked and is hidden again when the list is
         // empty.
         PopupViewModel.Instance.DisplayMessagePopup = true;
         if (objProductList.Count > 0)
         {
            _iProductCount = objProductList.Count;
             //To Display Archive in Progress Message
             PopupViewModel.Instance.PopupMessage = Resources.ARCHIVING_IN_PROGRESS;
             try
             {
                 Archive.Instance.StartTask(objProductList, OnArchiveProductsComplete);
             }
             catch (Exception exp)
             {
                 HandleException.ExceptionLogging(Config.LogFile, "ArchiveProducts() " + exp.Message, exp.StackTrace, Config.WriteLog);
             }

            
              
         }
         else
         {
            PopupViewModel.Instance.DisplayMessagePopup = false;
         }
      }

      private void HideNoProductToArchiveMessage(object sender, EventArgs e)
      {
         DispatcherTimer objTimer = (DispatcherTimer)sender;
         objTimer.Stop();
         // Detaching the handler means a shared timer fires this only once.
         objTimer.Tick -= new EventHandler(HideNoProductToArchiveMessage);
         PopupViewModel.Instance.DisplayMessagePopup = false;
         PopupViewModel.Instance.PopupMessage = string.Empty;
      }

      /// <summary>
      /// Receives the error flag and the affected IDs; "12,15" becomes two IDs and "12" stays one.
      /// </summary>
      private void OnArchiveProductsComplete(bool bErrorInArchiving, string strIDs)
      {
         //Added Try catch to set archving to false incase of exception.
         ProductViewModel objProduct = null;
         try
         {
            ArchiveModeSelected = false;
            PopupViewModel.Instance.DisplayMessagePopup = false;

            if (bErrorInArchiving)
            {

                if (_iProductCount == 1)
                {
                    SendKeys.SendWait("{Enter}");
                    CommonUtil.ShowMessage(Resources.ARCHIVE_ERROR_1_PRODUCT.Replace("{@app_name}", Config.ApplicationName));
                }
                else
                {
                    SendKeys.SendWait("{Enter}");
                    CommonUtil.ShowMessage(Resources.ARCHIVE_ERROR_MULTIPLE_PRODUCTS.Replace("{@app_name}", Config.ApplicationName));

                }
            }

            string[] strArIDs;
            if (strIDs.Contains(","))
                strArIDs = strIDs.Split(',');
            else
                strArIDs = new string[] { strIDs };
            foreach (String strID in strArIDs)
            {
                // IDs with no matching product in the stored list are skipped.
                objProduct = _objProductList.Find(obj => obj.ID == strID);
                if(objProduct!=null)
                {
                    // The instrumentation record is cleared only when archiving succeeded.
                    if (!bErrorInArchiving)
                    {

                        //Instrumentation - Add record to InstrumentaionManifestDatabase after successfull  archiving single product 

                        DatabaseManager.Instance.UpdateIsProductUpzipped(objProduct.ID, "", "");
                    }
                   objProduct.Archiving = false;
                  objProduct.ShowAnimation = false;
                  objProduct.PreProcessingMsg = "";
                BookInfoViewModel.Instance.ApplyStyles();

                    // Build-version updates are left out of the forced refresh.
                    if (objProduct.UpdateType != ContentUpdateType.BUILD_VERSION_UPDATE)
                        objProduct.ForceUpdateOnArchiveComplete(bErrorInArchiving);
                }
            }

            // Only the two teacher user types reload the product list after archiving.
            if(LoginVM.Instance.UserTypeInJSON == "TEACHER" || LoginVM.Instance.UserTypeInJSON == "IND_TEACHER")
            {
                ProductsViewModel.Instance.GetProductsOnArchieve();
            }

         }
         catch (Exception exp)
         {
            // Only the product handled last is reset here, and it is reset as failed.
            if (objProduct != null)
            {
               objProduct.Archiving = false;
               objProduct.ForceUpdateOnArchiveComplete(true);
            }
            HandleException.ExceptionLogging(Config.LogFile, "OnArchiveProductsComplete() "+ exp.Message, exp.StackTrace, Config.WriteLog);
         }
         objProduct = null;
         _objProductList.Clear();
      }

      /// <summary>
      /// The command runs ArchiveProducts directly and can always execute.
      /// </summary>
      public ICommand ArchiveClick
      {
         get
         {
            if (_cmdArchiveClick == null)
               _cmdArchiveClick = new DelegateCommand(ArchiveProducts, () => { return true; });
            return _cmdArchiveClick;
         }
      }
   }
}
