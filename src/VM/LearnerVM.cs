/*
 * Sets up the learner's session after sign-in. On a fresh login it fetches reader config,
 * notifications and assessment counts from the server, then asks the service for the learner's
 * products. On a persistent login it rebuilds the same state from locally saved data and cached
 * responses. The key-sync completion decides which of these paths runs, and the end of
 * synchronization finishes setup and saves the login data. Boolean flags stop event subscriptions
 * and view preparation from running twice.
 */
using System;
using System.Text;
using System.Data;

using System.Windows.Controls;
using Newtonsoft.Json;

using evranex.com.utils;
using evranex.com.magic.model;
using evranex.com.magic.enums;
using evranex.com.magic.config;
using evranex.com.magic.vm.Analytics;
using evranex.com.magic.events;


namespace evranex.com.magic.vm
{
    public class LearnerVM:BaseUserVM
    {

        #region -- MEMBER VARIABLES ---
        bool _bAnalyticsDataSynched;
        bool _bProductsInfoReceived;
		private bool _bViewPrepared;
        /// <summary>
        /// Tracks whether OnLearnerProductsResponseReceived is attached to the service manager, so
        /// SetEvents and Sync never subscribe it twice. The handler clears it when it detaches
        /// itself.
        /// </summary>
        private bool _bLearnerProductsEventAdded = false;

        #endregion

        #region --- CONSTRUCTOR ---

        public LearnerVM():
            base()
        {
            Init();
            // The handler detaches itself on the first notification, so only one analytics sync is
            // recorded per instance.
            AnalyticsManager.Instance.AnalyticsDataSynched += new EventHandler(Instance_AnalyticsDataSynched);
        }

        /// <summary>
        /// Runs from the constructor and again on every Sync, so on a fresh login the server
        /// fetches below repeat with each sync.
        /// </summary>
        private void Init()
        {

            SetEvents();
            //Initialize Notifications Manager
            NotificationsManager = NotificationItemsVM.Instance;
            
            //Fetch Reader Config only for user Login
            if (!CommonUtil._bPersistentLogIn)
            {
                ReaderConfig.Instance.FetchReaderConfigJSON();
                NotificationsManager.GetNotifications();
                AssessmentManager.Instance.GetCount();
                ReaderConfig.Instance.DecideNucleiVisibility();
                ReaderConfig.Instance.FetchLRSDetails();
            }
        }

        #endregion

        #region -- NOTIFICATION DELEGATES

        private void OnLearnerProductsResponseReceived(Object sender, RestServiceResponseEventArgs e)
        {
            // Detaches before processing so the handler runs once per request, and clears the flag
            // so a later Sync or SetEvents can attach it again.
            _objServiceManager.LearnerProductsResponseReceived -= OnLearnerProductsResponseReceived;
            _bLearnerProductsEventAdded = false;
            try
            {
                OnLearnerProductsResponseSuccess(e.Response);

            }
            catch (Exception ex)
            {
                // On failure the products are still marked as received and the products-added
                // event is still dispatched, so listeners are not left waiting.
                OnLearnerProductsResponseError();
                CommonUtil.ShowMessage(Properties.Resources.UNEXPECTED_ERROR_LEARNER);
                HandleException.ExceptionLogging(Config.LogFile,"LearnerVM ==> OnLearnerProductsResponseReceived() " + ex.Message, ex.StackTrace, Config.WriteLog);

            }

           
        }

        private void OnLearnerProductsResponseSuccess(dynamic dynObj)
        {
            _objServiceManager.ActivateLearnerProducts(dynObj,LoginVM.Instance.UserName);
        }

        private void OnLearnerProductsResponseError()
        {

            PopupViewModel.Instance.HidePopUpMessage();
            _bProductsInfoReceived = true;
            DispatchProductsAddedEvent();
        }

        #endregion

        #region -- ANALYTICS EVENT HANDLER --
        void Instance_AnalyticsDataSynched(object sender, EventArgs e)
        {
            AnalyticsManager.Instance.AnalyticsDataSynched -= Instance_AnalyticsDataSynched;

            _bAnalyticsDataSynched = true;
        }

        #endregion

        #region -- PRIVATE METHODS --

        private string GetProductsList(dynamic dynObj)
        {
            // A single product arrives as a JSON integer and is returned as its text. An array is
            // joined with commas, so [12, 34] becomes "12,34".
            if (dynObj.Type.ToString() == "Integer")
            {
                return dynObj.ToString();

            }

            StringBuilder strBuilder = new StringBuilder();
            foreach (var item in dynObj)
            {
                // An empty builder marks the first item, which is added without a leading comma.
                if (strBuilder.ToString() == string.Empty)
                    strBuilder.Append(item);
                else
                {
                    strBuilder.Append(",");
                    strBuilder.Append(item);
                }
            }

            return strBuilder.ToString();
        }

        private void LoadLearnerProducts(string strProductsList)
        {

            try
            {
                ProcessProductsInfoFromDatabase(DatabaseManager.Instance.GetProductInfo(strProductsList));
    
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile,"LoadLearnerProducts() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
                
             
            // Sits outside the try, so the event fires and the popup hides even when reading or
            // processing the database rows threw.
            DispatchProductsAddedEvent();
            PopupViewModel.Instance.HidePopUpMessage();

        }

        #endregion

        #region --- OVERRIDDEN EVENTS ---
        public override void Sync()
        {
            base.Sync();

            Init();
            
            try
            {
                // SetEvents skips this subscription on a persistent login, but Sync attaches the
                // handler in either case. The flag guards against a double subscription, and any
                // exception here is swallowed.
                if (!_bLearnerProductsEventAdded)
                {
                    _objServiceManager.LearnerProductsResponseReceived += OnLearnerProductsResponseReceived;
                    _bLearnerProductsEventAdded = true;
                }
            }
            catch { }

            SecurityVM.Instance.GetMasterKey();
           
        }

        public override void PrepareView()
        {
            // Base preparation and the master key request happen only once, until Dispose clears
            // the flag.
            if (!_bViewPrepared)
            {
                _bViewPrepared = true;
                base.PrepareView();

                SecurityVM.Instance.GetMasterKey();
            }

        }

        public override void Dispose()
        {
            // Clearing these flags lets the same instance prepare its view and track its sync
            // state again after disposal.
            _bAnalyticsDataSynched = false;
            _bProductsInfoReceived = false;
            _bViewPrepared = false;

            NotificationItemsVM.Instance.Dispose();

            base.Dispose();
            
        }

        public override void LibraryLoaded()
        {
            base.LibraryLoaded();
            if (CommonUtil._bPersistentLogIn)
            {
                // A persistent login does no server sync, so completion is triggered directly,
                // with null sender and arguments.
                OnSynchronizeComplete(null, null);
            }
        }

        
        protected override void SetEvents()
        {
            
            
            // On a fresh login the products response handler is attached here, before any request
            // can be sent.
            if (!CommonUtil._bPersistentLogIn && !_bLearnerProductsEventAdded)
            {
                _objServiceManager.LearnerProductsResponseReceived += OnLearnerProductsResponseReceived;
                _bLearnerProductsEventAdded = true;
            }
            base.SetEvents();
        }

        protected override void OnSynchronizeComplete(object sender, EventArgs e)
        {
            base.OnSynchronizeComplete(sender, e);
            // Marks products as available before the filters, resources and themes that rely on
            // them are loaded.
            _bProductsInfoReceived = true;
            FiltersViewModel.Instance.LoadFilterView();
            SetResourceOnSyncComplete();

            //Invoke only if Nuclei is activated for license
            if (Config.NucleiBundleAccess)
            {
                NucleiBundleVM.Instance.GetNucleiInfoFromServer();
            }

            SyncVM.Instance.OnSyncComlete(true);
			
            //Downloading reader themes.
            ProductsViewModel.Instance.DownloadReaderThemes();

            //Save LogIn data only after Successfully Fetching All Products. 
            LoginVM.Instance.SavePersistenLogInData();
        }

        private static void SetResourceOnSyncComplete()
        {
            ResourceVM.Instance.SetResource(ResourceType.PRODUCTS, true);
        }


        protected override void OnKeySyncProcessComplete(object sender, EventArgs e)
        {
            

            try
            {
                base.OnKeySyncProcessComplete(sender, e);

                
                // Cached path, taken only on a persistent login with no sync flagged. Thumbnails,
                // products, the profile image, notifications and assessment counts all come from
                // local data and saved responses, and an empty notifications response falls back
                // to a code of 0.
                if (CommonUtil._bPersistentLogIn && !SyncVM.Instance.SyncFlag)
                {
                    LoadDownloadedThumbnails();

                    //Dispatch products added event.
                    DispatchProductsAddedEvent();

                    WebCamManager.Instance.ProfileImageFlag = true;
                    WebCamManager.Instance.LoadDownloadedProfileImage();

                    //Load Notifications.
                    NotificationsManager.ProcessNotificationsResponse(JsonConvert.DeserializeObject(string.IsNullOrEmpty(CommonUtil._strNotificationsResponse) ? "{\"code\": 0}" : CommonUtil._strNotificationsResponse));

                    AssessmentManager.Instance.ProcessGetAssessmentAssignmentCountResponse(JsonConvert.DeserializeObject(CommonUtil._strAssessmentAssignmentCountResponse));
                }
                else
                {
                    // The reader list loads on demand, and the version of the reader named by the
                    // SAPPHIRE resource is sent with the products request. An exception from
                    // either branch is only logged.
                    if (ReaderUpdater.Instance.LstAllReaders.Count == 0)
                        ReaderUpdater.Instance.Readers();

                    Reader objSapphireReader = ReaderUpdater.Instance.LstAllReaders.Find(objTemp => objTemp.Name == Properties.Resources.SAPPHIRE);


                    // The reply arrives through OnLearnerProductsResponseReceived, which SetEvents
                    // or Sync attached earlier.
                    _objServiceManager.GetLearnerProducts(LoginVM.Instance.UserName, LoginVM.Instance.Token,objSapphireReader.Version.ToString());

                    
                }
            }
            catch(Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile,"LearnerVM :: OnKeySyncProcessComplete() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

     

        #endregion
    }

   
}
