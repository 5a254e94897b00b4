using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.utils;

namespace evranex.com.magic.model
{
    /// <summary>Requests of the shelf, the readers and the user's data: resources, annotations, notifications, configs, updates, PSS.</summary>
    public partial class ServiceManager
    {
        #region -- EVENTS --
        /// <summary>Reply of GetProductResourcesInfo.</summary>
        public event EventHandler<RestServiceResponseEventArgs> OnProductResourcesInfoReceived;
        /// <summary>Reply of GetProductResourcesSubmitToTeacherInfo.</summary>
        public event EventHandler<RestServiceResponseEventArgs> OnProductResourcesSubmitToTeacherInfoReceived;
        /// <summary>Reply of GetAssessmentAssignmentCount.</summary>
        public event EventHandler<RestServiceResponseEventArgs> GetAssessmentAssignmentCountResponseReceived;
        /// <summary>Reply of GetFilterInfoFromServer.</summary>
        public event EventHandler<RestServiceResponseEventArgs> OnFilterInfoFetched;
        /// <summary>Reply of UpdateProductDataOnServer (Response null when none came).</summary>
        public event EventHandler<RestServiceResponseEventArgs> UpdateProductDataResponseRecieved;
        /// <summary>Reply of SyncProductDataWithServer (Response null when none came).</summary>
        public event EventHandler<RestServiceResponseEventArgs> SyncProductDataWithServerResponseRecieved;
        /// <summary>Reply of FetchProfileImage: empty when the image was saved to Config.ProfileImagePath, else the server's JSON.</summary>
        public event EventHandler<RestServiceResponseEventArgs> FetchProfileImageResponseReceived;
        /// <summary>Reply of GetNotifications.</summary>
        public event EventHandler<RestServiceResponseEventArgs> NotificationsResponseReceived;
        /// <summary>Reply of UpdateNotificationMarkasAllReadStatus.</summary>
        public event EventHandler<RestServiceResponseEventArgs> NotificationMarkAllReadResponseReceived;
        /// <summary>The profile image was saved to Config.ProfileImagePath.</summary>
        public event EventHandler ProfileImageDownloadComplete;
        #endregion

        #region -- PUBLIC METHODS --
        /// <summary>Lists the user's page-level recordings of a product.</summary>
        public void GetProductResourcesInfo(string productId, string token)
        {
            Request("GetProductResourcesInfo", objReply => Raise(OnProductResourcesInfoReceived, objReply, null), "productId", productId, "token", token);
        }

        /// <summary>Lists the recordings submitted to the teacher for a product.</summary>
        public void GetProductResourcesSubmitToTeacherInfo(string productId, string token, string userName)
        {
            Request("GetProductResourcesSubmitToTeacherInfo", objReply => Raise(OnProductResourcesSubmitToTeacherInfoReceived, objReply, null), "productId", productId, "token", token, "userName", userName);
        }

        /// <summary>Asks for the pending assessment and assignment counts.</summary>
        public void GetAssessmentAssignmentCount(string token)
        {
            Request("GetAssessmentAssignmentCount", objReply => Raise(GetAssessmentAssignmentCountResponseReceived, objReply, null), "token", token);
        }

        /// <summary>Asks for the user's content filters.</summary>
        public void GetFilterInfoFromServer(string token)
        {
            Request("GetFilterInfoFromServer", objReply => Raise(OnFilterInfoFetched, objReply, null), "token", token);
        }

        /// <summary>Asks for the user's notifications.</summary>
        public void GetNotifications(string userName, string token)
        {
            Request("GetNotifications", objReply => Raise(NotificationsResponseReceived, objReply, null), "userName", userName, "token", token);
        }

        /// <summary>Marks one notification read or unread.</summary>
        public void UpdateNotificationItemReadStatus(string userName, string token, string notificationId, bool read)
        {
            Request("UpdateNotificationItemReadStatus", null, "userName", userName, "token", token, "notificationId", notificationId, "read", read ? "true" : "false");
        }

        /// <summary>Marks all notifications read.</summary>
        public void UpdateNotificationMarkasAllReadStatus(string userName, string token)
        {
            Request("UpdateNotificationMarkasAllReadStatus", objReply => Raise(NotificationMarkAllReadResponseReceived, objReply, null), "userName", userName, "token", token);
        }

        /// <summary>Uploads annotations (a JSON array); the reply event carries objOnComplete.</summary>
        public void UpdateProductDataOnServer(string data, Delegate objOnComplete)
        {
            RequestURL(Config.ServerURL + "api/UpdateProductDataOnServer", Form("data", data), FORM, objReply => Raise(UpdateProductDataResponseRecieved, objReply, objOnComplete), true);
        }

        /// <summary>Fetches the server's annotations of a product; the reply event carries objOnComplete.</summary>
        public void SyncProductDataWithServer(string userName, string productId, Delegate objOnComplete)
        {
            RequestURL(Config.ServerURL + "api/SyncProductDataWithServer", Form("userName", userName, "productId", productId), FORM, objReply => Raise(SyncProductDataWithServerResponseRecieved, objReply, objOnComplete), true);
        }

        /// <summary>Posts the caller's download-complete JSON to strURL.</summary>
        public void UpdateServerOnDownloadComplete(string strURL, string strData)
        {
            RequestURL(strURL, strData, JSON, null, false);
        }

        /// <summary>Asks for the Nuclei module manifest.</summary>
        public void GetNucleiInfoFromServer(Action<dynamic> objOnReply)
        {
            Request("GetNucleiInfoFromServer", objReply => objOnReply(objReply));
        }

        /// <summary>Asks whether a newer reader than this version exists.</summary>
        public void DownloadLatestReader(string name, string version, Action<dynamic> objOnReply)
        {
            Request("DownloadLatestReader", objReply => objOnReply(objReply), "name", name, "version", version);
        }

        /// <summary>Asks for the readers' tenant configuration.</summary>
        public void FetchReaderConfigJSON(string token, Action<dynamic> objOnReply)
        {
            Request("FetchReaderConfigJSON", objReply => objOnReply(objReply), "token", token);
        }

        /// <summary>Asks whether Nuclei is visible for the user.</summary>
        public void FetchNucleiConfigJSON(string userName, Action<dynamic> objOnReply)
        {
            Request("FetchNucleiConfigJSON", objReply => objOnReply(objReply), "userName", userName);
        }

        /// <summary>Asks for the LRS details.</summary>
        public void FetchLRSDetailsJSON(string token, Action<dynamic> objOnReply)
        {
            Request("FetchLRSDetailsJSON", objReply => objOnReply(objReply), "token", token);
        }

        /// <summary>Asks whether an app newer than this version exists.</summary>
        public void ValidateLatestAppVersionFromServer(string version, Action<dynamic> objOnReply)
        {
            Request("ValidateLatestAppVersionFromServer", objReply => objOnReply(objReply), "version", version);
        }

        /// <summary>Checks an external tool id (GET of the given URL).</summary>
        public void ValidatePssToolID(string strURL, Action<dynamic> objOnReply)
        {
            RequestURL(strURL, null, FORM, objReply => objOnReply(objReply), false);
        }

        /// <summary>Fetches the user's external-tool credentials (GET of the given URL).</summary>
        public void GetuserProviderInfo(string strURL, Action<dynamic> objOnReply)
        {
            RequestURL(strURL, null, FORM, objReply => objOnReply(objReply), false);
        }

        /// <summary>Posts the user's external-tool credentials (body as built by the caller) to the given URL.</summary>
        public void SavePssUserNamePassword(string strURL, string strData, Action<dynamic> objOnReply)
        {
            RequestURL(strURL, strData, JSON, objReply => objOnReply(objReply), false);
        }

        /// <summary>Downloads the user's profile image into Config.ProfileImagePath.</summary>
        public void FetchProfileImage(string tenant, string width, string height, string userName)
        {
            string strBody = Form("tenant", tenant, "width", width, "height", height, "userName", userName);
            ThreadPool.QueueUserWorkItem(objState =>
            {
                int iStatus;
                string strType;
                byte[] arrImage = Send(Config.ServerURL + "api/FetchProfileImage", strBody, FORM, out iStatus, out strType);
                if (iStatus == 200 && strType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Config.ProfileImagePath));
                        File.WriteAllBytes(Config.ProfileImagePath, arrImage);
                        Dispatch(() =>
                        {
                            Raise(FetchProfileImageResponseReceived, new JValue(string.Empty), null);
                            Raise(ProfileImageDownloadComplete);
                        });
                        return;
                    }
                    catch (Exception ex)
                    {
                        HandleException.ExceptionLogging(Config.LogFile, "ServiceManager :: FetchProfileImage() " + ex.Message, ex.StackTrace, Config.WriteLog);
                    }
                }
                object objReply = Parse(arrImage, iStatus, true);
                if (objReply != null)
                    Dispatch(() => Raise(FetchProfileImageResponseReceived, objReply, null));
            });
        }
        #endregion
    }
}
