using evranex.com.magic.commands;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.interfaces;
using evranex.com.magic.model;
using evranex.com.magic.vm.externalComponents;
using evranex.com.utils;
using MvvmFoundation.Wpf;
using evranex.Properties;
using System;

namespace evranex.com.magic.vm
{
    public class AssessmentManager : ObservableObject, IActionableObject
    {
        public static AssessmentManager _objInstance;
        private string _strUnreadAssessmentCount;
        private int _iUnreadAssessments;
        private bool _bAssessmentViewerVisible;
        

        public event EventHandler SelectAssessmentIcon;
        public event EventHandler CloseOpenedPopUps;

        private AssessmentManager()
        {
            if (_objInstance != null)
                throw new InvalidOperationException("AssessmentManager can only be instatiated once.");

            UnreadAssessments = 0;
            AssessmentViewerVisible = false;
            ServiceManager.Instance.GetAssessmentAssignmentCountResponseReceived += new EventHandler<RestServiceResponseEventArgs>(Instance_GetAssessmentAssignmentCountResponseReceived);
        }

        public static AssessmentManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new AssessmentManager();
                    //Register the object if required.
                    ActionableObjectManager.Instance.Register("Assessment", _objInstance);
                }
                return _objInstance;
            }
        }

        public int UnreadAssessments
        {
            get { return _iUnreadAssessments; }
            set
            {
                _iUnreadAssessments = value;
                UnreadAssessmentCount = _iUnreadAssessments > 99 ? "99+": _iUnreadAssessments.ToString();
                RaisePropertyChanged("UnreadAssessments");
            }
        }

        public bool AssessmentViewerVisible
        {
            get { return _bAssessmentViewerVisible; }
            set { _bAssessmentViewerVisible = value; RaisePropertyChanged("AssessmentViewerVisible"); }
        }

        public string UnreadAssessmentCount
        {
            get { return _strUnreadAssessmentCount; }
            set { _strUnreadAssessmentCount = value; RaisePropertyChanged("UnreadAssessmentCount"); }
        }

        public void GetCount()
        {
            ServiceManager.Instance.GetAssessmentAssignmentCount(LoginVM.Instance.Token);
            
        }

        public void OpenAssessment()
        {
            AssessmentViewerVisible = true;
            OpenAssessment(null);
        }

        public void OpenAssessment(string strAssessmentID)
        {
            try
            {
                CloseOpenedPopups();
                bool isNetworkAvailable = MainViewModel.Instance.PingNetwork();
                if (!isNetworkAvailable)
                {
                    CommonUtil.ShowMessage(Resources.INTERNET_UNAVAILABLE);
                    return;
                }

                Instance.AssessmentViewerVisible = true;
                if (SelectAssessmentIcon != null)
                {
                    SelectAssessmentIcon(this, new EventArgs());
                }

                string currentLanguage = MultiLanguageViewModel.Instance.GetLanguage();
                string strLanguageCode = "";
                if (!string.IsNullOrEmpty(currentLanguage))
                {
                    strLanguageCode = MultiLanguageViewModel.Instance.GetLanguageCode(currentLanguage);
                }

                if (ComponentVisibilityManager.Instance.GarletixLogInVisibility || ComponentVisibilityManager.Instance.GoogleLogInVisibility)
                {
                    LoginVM.Instance.processingGarletixSSO = false;
                    LoginVM.Instance.ProcessingGoogleLogIn = false;
                    string strURL = Config.DomainURL + "security/user/userlogin.htm?username=" + CommonUtil.UrlEncode(LoginVM.Instance.UserName);
                    
                    System.Text.StringBuilder strBuilderURL = new System.Text.StringBuilder();
                    if (LoginVM.Instance.UserTypeInJSON.Equals("IND_USER"))
                    {
                        strBuilderURL.Append("&hideHeaderFooter=true&landingPage=assessment/authoring/assessment-bank.htm&landingPageParam=");
                    }
                    else {
                        strBuilderURL.Append("&hideHeaderFooter=true&landingPage=" + Config.StudentPortalURLBase + "/index.html&landingPageParam=");
                    }
                    strBuilderURL.Append("|isNative=true");
                    strBuilderURL.Append("|tenant=");
                    strBuilderURL.Append(Config.Tenant);
                    strBuilderURL.Append(Config.AssessmentSuffix);
                    if (!string.IsNullOrEmpty(strAssessmentID))
                    {
                        strBuilderURL.Append("?");
                        strBuilderURL.Append(strAssessmentID);
                    }

                    if (!string.IsNullOrEmpty(strLanguageCode))
                    {
                        strBuilderURL.Append("&lang=");
                        strBuilderURL.Append(strLanguageCode.Split('-')[0]);
                    }

                    //Open native assessment viewer and anylytic view
                    InternalBrowserManager.Instance.NavigateToURL(strURL, strBuilderURL.ToString());
                }
                else
                {
                    System.Text.StringBuilder strBuilderData = new System.Text.StringBuilder();
                    strBuilderData.Append("j_username=");
                    strBuilderData.Append(CommonUtil.UrlEncode(LoginVM.Instance.UserName));
                    strBuilderData.Append("&j_password=");
                    strBuilderData.Append(CommonUtil.UrlEncode(LoginVM.Instance.Password));
                    if (LoginVM.Instance.UserTypeInJSON.Equals("IND_USER"))
                    {
                        strBuilderData.Append("&hideHeaderFooter=true&landingPage=assessment/authoring/assessment-bank.htm&landingPageParam=");
                    }
                    else
                    {
                        strBuilderData.Append("&hideHeaderFooter=true&landingPage=" + Config.StudentPortalURLBase + "/index.html&landingPageParam=");
                    }
                    strBuilderData.Append("|isNative=true");
                    strBuilderData.Append("|tenant=");
                    strBuilderData.Append(Config.Tenant);
                    strBuilderData.Append(Config.AssessmentSuffix);
                    if (!string.IsNullOrEmpty(strAssessmentID))
                    {
                        strBuilderData.Append("?");
                        strBuilderData.Append(strAssessmentID);
                    }
                    if (!string.IsNullOrEmpty(strLanguageCode))
                    {
                        strBuilderData.Append("&lang=");
                        strBuilderData.Append(strLanguageCode.Split('-')[0]);
                    }

                    System.Text.StringBuilder adminUrl = new System.Text.StringBuilder();
                    adminUrl.Append(Config.AdminURL.Replace("[TENANT]", Config.Tenant));
                    adminUrl.Append("&j_username=");
                    adminUrl.Append(CommonUtil.UrlEncode(LoginVM.Instance.UserName));
                    InternalBrowserManager.Instance.NavigateToURL(adminUrl.ToString(), strBuilderData.ToString());
                }
            }
            catch (Exception exp)
            {
                HandleException.ExceptionLogging(Config.LogFile, "AssessmentManager :: OpenAssessment() " + exp.Message, exp.StackTrace, Config.WriteLog);
            }
            
        }

        #region IActionableObject implementation

        public void Open(string strID, string strTitle, string strObjectID)
        {
            OpenAssessment(strID);
        }

        public void Delete(string strID)
        {
            
        }

        public void HandleUniqueCase(string strID, string strAction, string strEntityID, string strTitle)
        {
           
        }
        #endregion

        public void ProcessGetAssessmentAssignmentCountResponse(dynamic dynObj)
        {
            try
            {
                if (dynObj != null)
                {
                    string strCount = dynObj.pendingAssessmentCount.ToString();
                    UnreadAssessments = Convert.ToInt32(strCount);

                    strCount = dynObj.pendingAssignmentCount.ToString();
                    MainViewModel.Instance.AssignmentsManager.UnreadAssignments = Convert.ToInt32(strCount);
                }
            }
            catch (Exception exp)
            {
                HandleException.ExceptionLogging(Config.LogFile, "AssessmentManager :: ProcessGetAssessmentAssignmentCountResponse() "+ exp.Message, exp.StackTrace, Config.WriteLog);
            }
        }

        public void dispose()
        {
            UnreadAssessments = 0;
            AssessmentViewerVisible = false;
            ServiceManager.Instance.GetAssessmentAssignmentCountResponseReceived -= new EventHandler<RestServiceResponseEventArgs>(Instance_GetAssessmentAssignmentCountResponseReceived);
        }

        private void CloseOpenedPopups()
        {
            if (CloseOpenedPopUps != null)
            {
                CloseOpenedPopUps(null, null);
            }
        }

        private void Instance_GetAssessmentAssignmentCountResponseReceived(object sender, RestServiceResponseEventArgs e)
        {
            ProcessGetAssessmentAssignmentCountResponse(e.Response);
            try
            {
                CommonUtil._strAssessmentAssignmentCountResponse = Convert.ToString(e.Response);
                LoginVM.Instance.SavePersistenLogInData();
            }
            catch (Exception exp)
            {
                HandleException.ExceptionLogging(Config.LogFile, "AssessmentManager :: Instance_GetAssessmentAssignmentCountResponseReceived() "+ exp.Message, exp.StackTrace, Config.WriteLog);
            }
        }
    }
}
