namespace evranex.com.magic.vm
{
    using System;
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

            dynamic notificationsResponse = JsonConvert.DeserializeObject(strResponse, serializeSetting);

            //Serializing Json object to string before processing
            strResponse = JsonConvert.SerializeObject(notificationsResponse, serializeSetting);

            ProcessNotificationsResponse(notificationsResponse);

            try
            {
                //In case of exceptions NotficationsResponse will not be upadated
                //And Commonutils will no have loggedinUser and pasword
                if (!SyncVM.Instance.SyncFlag || (SyncVM.Instance.SyncFlag && (e.Response.code.Value == 200 || e.Response.code.Value == 2019)))
                {
                    CommonUtil._strNotificationsResponse = Convert.ToString(strResponse);
                    LoginVM.Instance.SavePersistenLogInData();
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "OnNotificationsResponseReceived() " + ex.Message, ex.StackTrace, Config.WriteLog);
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
                    returnVarDate.Append(Created.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }

            return returnVarDate.ToString();
        }
        #endregion
    }
}
