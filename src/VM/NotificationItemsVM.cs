namespace evranex.com.magic.vm
{
    using System;
    using System.Collections.ObjectModel;
    using System.Text;
    using MvvmFoundation.Wpf;
    using System.Globalization;
    using Newtonsoft.Json;
    using evranex.com.utils;
    using evranex.com.magic.events;
    using evranex.com.magic.model;
    using evranex.com.magic.config;
    using evranex.Properties;

    /// <summary>
    /// Contains all notifications sent to user
    /// </summary>
    public partial class NotificationItemsVM : ObservableObject
    {
        #region Core
        private static NotificationItemsVM _objInstance;
        private int _iUnreadNotifications;
        private readonly ObservableCollection<NotificationItemVM> _objNotifications = new ObservableCollection<NotificationItemVM>();

        private NotificationItemsVM()
        {
            // These subscriptions are made once, when the single instance is created. Dispose
            // empties the list but leaves them attached, so replies after logout still reach this
            // instance.
            ServiceManager.Instance.NotificationsResponseReceived += OnNotificationsResponseReceived;
            ServiceManager.Instance.NotificationMarkAllReadResponseReceived += OnMarkAllReadResponseReceived;
        }

        /// <summary>The single instance.</summary>
        public static NotificationItemsVM Instance
        {
            get { return _objInstance ?? (_objInstance = new NotificationItemsVM()); }
        }

        /// <summary>Number of unread notifications (badge).</summary>
        public int UnreadNotifications
        {
            get { return _iUnreadNotifications; }
            set { _iUnreadNotifications = value; RaisePropertyChanged("UnreadNotifications"); }
        }

        /// <summary>The notifications shown.</summary>
        public ObservableCollection<NotificationItemVM> Notifications
        {
            get { return _objNotifications; }
        }

        /// <summary>Adds a row to the list.</summary>
        public void AddNotification(NotificationItemVM objNotification)
        {
            _objNotifications.Add(objNotification);
        }

        /// <summary>Asks the server for the user's notifications; the reply comes to OnNotificationsResponseReceived.</summary>
        public void GetNotifications()
        {
            try
            {
                ServiceManager.Instance.GetNotifications(LoginVM.Instance.UserName, LoginVM.Instance.Token);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "NotificationItemsVM :: GetNotifications() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>Fills the list from a notifications reply (online or stored) whose code is 200 or 2019; other replies change nothing.</summary>
        public void ProcessNotificationsResponse(dynamic dynObj)
        {
            try
            {
                int iCode;
                // The code may arrive as a number or a string; both 200 and "200" parse. A null
                // reply, or a code that is not an integer, is ignored.
                string strCode = dynObj == null ? null : Convert.ToString(dynObj.code);
                if (int.TryParse(strCode, out iCode) && (iCode == 200 || iCode == 2019))
                    OnNotificationsResponseSuccess(dynObj);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "NotificationItemsVM :: ProcessNotificationsResponse() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>Empties the list and the badge (logout).</summary>
        public void Dispose()
        {
            // Rows are disposed first and cleared afterwards, because changing the collection
            // inside foreach would throw.
            foreach (NotificationItemVM objNotification in _objNotifications)
                objNotification.Dispose();
            _objNotifications.Clear();
            UnreadNotifications = 0;
        }
        #endregion
        #region Private Method
        /// <summary>
        /// Raise notification response event
        /// </summary>
        /// <param name="sender">Object raising the event</param>
        /// <param name="e">Event data of type RestServiceResponseEventArgs</param>
        private void OnNotificationsResponseReceived(object sender, RestServiceResponseEventArgs e)
        {
            string strResponse = e.Response.ToString();

            //Dates are converted to UTC while converting Json string to Object
            JsonSerializerSettings serializeSetting = new JsonSerializerSettings();
            serializeSetting.DateTimeZoneHandling = DateTimeZoneHandling.Utc;

            // Parsing with UTC handling and writing back out makes the stored string carry the
            // same UTC dates as the object processed below.
            dynamic notificationsResponse = JsonConvert.DeserializeObject(strResponse, serializeSetting);

            //Serializing Json object to string before processing
            strResponse = JsonConvert.SerializeObject(notificationsResponse, serializeSetting);

            // ProcessNotificationsResponse logs its own errors, so storing below still happens
            // when processing fails.
            ProcessNotificationsResponse(notificationsResponse);

            try
            {
                //In case of exceptions NotficationsResponse will not be upadated
                //And Commonutils will no have loggedinUser and pasword
                if (!SyncVM.Instance.SyncFlag || (SyncVM.Instance.SyncFlag && (e.Response.code.Value == 200 || e.Response.code.Value == 2019)))
                {
                    CommonUtil._strNotificationsResponse = strResponse;
                    LoginVM.Instance.SavePersistenLogInData();
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "OnNotificationsResponseReceived() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Once the server has marked every notification read: every row shows read, the badge 0, and the stored copy matches
        /// </summary>
        /// <param name="sender">Object raising the event</param>
        /// <param name="e">Event data of type RestServiceResponseEventArgs</param>
        private void OnMarkAllReadResponseReceived(object sender, RestServiceResponseEventArgs e)
        {
            try
            {
                int iCode;
                string strCode = e.Response == null ? null : Convert.ToString(e.Response.code);
                // Only 200 counts here. Unlike loading the list, 2019 is not accepted.
                if (!int.TryParse(strCode, out iCode) || iCode != 200)
                    return;
                foreach (NotificationItemVM objNotification in _objNotifications)
                    objNotification.Read = true;
                UnreadNotifications = 0;
                // The stored copy is updated once, through the first row. An empty list skips it,
                // which also avoids an index error.
                if (_objNotifications.Count > 0)
                    _objNotifications[0].UpdatePersistentDataInOfflineMode();
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "NotificationItemsVM :: OnMarkAllReadResponseReceived() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Format date for display to users
        /// </summary>
        /// <param name="Created">Input date</param>
        /// <returns>Formatted date</returns>
        private string DisplayDate(DateTime Created)
        {
            StringBuilder returnVarDate = new StringBuilder();

            try
            {
                string strTodaysDate = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                string strYesterdaysDate = DateTime.Now.Subtract(new TimeSpan(1, 0, 0, 0)).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                string strTime = Created.ToString("hh:mm tt", CultureInfo.InvariantCulture);

                // Dates are compared as invariant "MM/dd/yyyy" text against local DateTime.Now.
                // Today and yesterday return only a label, without the time.
                if (Created.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) == strTodaysDate)
                {
                    return Resources.TODAY_TEXT;
                }
                else if (Created.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) == strYesterdaysDate)
                {
                    return Resources.YESTERDAY_TEXT;
                }
                else
                {
                    returnVarDate = new StringBuilder();
                    // Older dates show as a two-digit day, three-letter English month and
                    // four-digit year, separated by hyphens.
                    returnVarDate.Append(Created.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }

            // Any error returns the empty builder, i.e. an empty string.
            return returnVarDate.ToString();
        }
        #endregion
    }
}
