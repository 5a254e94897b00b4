using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using csecure.com.security;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.utils;

namespace evranex.com.magic.model
{
    /// <summary>Talks to the tenant's content server: each call runs on a worker, its JSON reply comes back on the creator's context.</summary>
    public partial class ServiceManager
    {
        #region -- MEMBER VARIABLES --
        private const string FORM = "application/x-www-form-urlencoded";
        private const string JSON = "application/json";
        private const string DATE_FORMAT = "MM-dd-yyyy HH:mm:ss";
        private static ServiceManager _objInstance;
        private readonly SynchronizationContext _objContext;
        private SecurityManager _objContentSecurer;
        #endregion

        #region -- EVENTS --
        /// <summary>A request got no usable reply.</summary>
        public event EventHandler<SynchronizeErrorEventArgs> OnSynchronizeError;
        #endregion

        #region -- CONSTRUCTOR --
        private ServiceManager()
        {
            _objContext = SynchronizationContext.Current;
        }

        /// <summary>The single instance; replies are posted to the context of the thread that first asks for it.</summary>
        public static ServiceManager Instance
        {
            get
            {
                if (_objInstance == null)
                    _objInstance = new ServiceManager();
                return _objInstance;
            }
        }
        #endregion

        #region -- PROPERTIES --
        /// <summary>True while SyncVM runs a full sync.</summary>
        public bool Syncing { get; set; }
        #endregion

        #region -- PUBLIC METHODS --
        /// <summary>Keeps the securer that encrypts stored product metadata.</summary>
        public void SetContentSecurer(SecurityManager objContentSecurer)
        {
            _objContentSecurer = objContentSecurer;
        }

        /// <summary>The server's GMT date "MM-dd-yyyy HH:mm:ss" (the PC's GMT time when the server cannot be reached).</summary>
        public string GetServerDate()
        {
            JToken objReply = Call(Config.ServerURL + "api/GetServerDate", Form(), FORM, false);
            if (objReply is JObject && objReply["serverDate"] != null)
                return objReply["serverDate"].ToString();
            return DateTime.UtcNow.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>Posts one xAPI statement (JSON) to the LRS; true when it was accepted.</summary>
        public bool SendTinCanStatement(string strStatement)
        {
            int iStatus;
            string strType;
            return Send(Config.ServerURL + "api/statements", strStatement, JSON, out iStatus, out strType) != null && iStatus == 200;
        }
        #endregion

        #region -- PRIVATE METHODS --
        /// <summary>Calls api/strMethod with the form fields (name, value, …) and hands the reply to objOnReply.</summary>
        private void Request(string strMethod, Action<object> objOnReply, params string[] arrFields)
        {
            RequestURL(Config.ServerURL + "api/" + strMethod, Form(arrFields), FORM, objOnReply, false);
        }

        /// <summary>GETs (strBody null) or POSTs strURL on a worker; the reply (null on failure when bAlways) goes to objOnReply.</summary>
        private void RequestURL(string strURL, string strBody, string strContentType, Action<object> objOnReply, bool bAlways)
        {
            ThreadPool.QueueUserWorkItem(objState =>
            {
                object objReply = Call(strURL, strBody, strContentType, true);
                if (objOnReply != null && (objReply != null || bAlways))
                    Dispatch(() => objOnReply(objReply));
            });
        }

        /// <summary>Sends a request and parses its JSON reply (also the body of an error status); null when there is none.</summary>
        private JToken Call(string strURL, string strBody, string strContentType, bool bReportError)
        {
            int iStatus;
            string strType;
            return Parse(Send(strURL, strBody, strContentType, out iStatus, out strType), iStatus, bReportError);
        }

        /// <summary>Parses a JSON reply; null (and OnSynchronizeError when bReportError) when it is missing or not JSON.</summary>
        private JToken Parse(byte[] arrReply, int iStatus, bool bReportError)
        {
            try
            {
                if (arrReply != null)
                {
                    JToken objReply = JsonConvert.DeserializeObject<JToken>(Encoding.UTF8.GetString(arrReply));
                    if (objReply != null)
                        return objReply;
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ServiceManager :: Parse() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
            if (bReportError)
                RaiseSynchronizeError("The server did not answer (" + (iStatus == 0 ? "no connection" : "HTTP " + iStatus) + "). Please try again later.");
            return null;
        }

        /// <summary>Sends a GET (strBody null) or a POST; returns the reply bytes of any status, null when no reply came.</summary>
        private byte[] Send(string strURL, string strBody, string strContentType, out int iStatus, out string strType)
        {
            iStatus = 0;
            strType = string.Empty;
            try
            {
                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(strURL);
                if (strBody != null)
                {
                    byte[] arrBody = Encoding.UTF8.GetBytes(strBody);
                    objRequest.Method = "POST";
                    objRequest.ContentType = strContentType;
                    using (Stream objStream = objRequest.GetRequestStream())
                        objStream.Write(arrBody, 0, arrBody.Length);
                }

                HttpWebResponse objResponse;
                try
                {
                    objResponse = (HttpWebResponse)objRequest.GetResponse();
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    objResponse = (HttpWebResponse)ex.Response;
                }

                using (objResponse)
                using (MemoryStream objBytes = new MemoryStream())
                {
                    objResponse.GetResponseStream().CopyTo(objBytes);
                    iStatus = (int)objResponse.StatusCode;
                    strType = objResponse.ContentType ?? string.Empty;
                    return objBytes.ToArray();
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ServiceManager :: Send() " + strURL + " " + ex.Message, ex.StackTrace, Config.WriteLog);
                return null;
            }
        }

        /// <summary>Encodes name/value pairs as a form body.</summary>
        private static string Form(params string[] arrFields)
        {
            StringBuilder sbForm = new StringBuilder();
            for (int iIndex = 0; iIndex + 1 < arrFields.Length; iIndex += 2)
            {
                if (sbForm.Length > 0)
                    sbForm.Append('&');
                sbForm.Append(WebUtility.UrlEncode(arrFields[iIndex])).Append('=').Append(WebUtility.UrlEncode(arrFields[iIndex + 1] ?? string.Empty));
            }
            return sbForm.ToString();
        }

        /// <summary>Runs objAction on the captured context (directly when there is none); errors are logged.</summary>
        private void Dispatch(Action objAction)
        {
            SendOrPostCallback objCallback = objState =>
            {
                try
                {
                    objAction();
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "ServiceManager :: Dispatch() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
            };
            CommonUtil.RunOn(_objContext, () => objCallback(null));
        }

        /// <summary>Raises a reply event with the response and the caller's completion handler.</summary>
        private void Raise(EventHandler<RestServiceResponseEventArgs> objHandler, object objReply, Delegate objOnComplete)
        {
            if (objHandler != null)
                objHandler(this, new RestServiceResponseEventArgs { Response = objReply, OnCompleteHandler = objOnComplete });
        }

        /// <summary>Raises a plain event.</summary>
        private void Raise(EventHandler objHandler)
        {
            if (objHandler != null)
                objHandler(this, EventArgs.Empty);
        }

        /// <summary>Raises OnSynchronizeError on the captured context.</summary>
        private void RaiseSynchronizeError(string strMessage)
        {
            Dispatch(() =>
            {
                EventHandler<SynchronizeErrorEventArgs> objHandler = OnSynchronizeError;
                if (objHandler != null)
                    objHandler(this, new SynchronizeErrorEventArgs { Message = strMessage });
            });
        }
        #endregion
    }
}
