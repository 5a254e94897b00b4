/*
 * Opens an external tool from a course screen and, when the tool needs provider credentials,
 * collects and saves them. Open either launches the tool URL at once or asks the service to
 * validate the tool id. The validation callback either launches or fetches the tool details
 * through GetPssDetails. ProcessUserProviderInfo then passes the details to SetParameter, which
 * picks the PSS popup, the PSSX popup or a direct launch by tool type. The user name and password
 * come in through UpdateUserName and UpdatePassword, and the Save command sends them through
 * OnSave. All of this state lives on the one shared instance returned by Instance, so values
 * stored by one step are read by later steps and by the callbacks.
 */
using evranex.com.magic.commands;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.utils;
using evranex.Properties;
using MvvmFoundation.Wpf;
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Input;

namespace evranex.com.magic.vm
{
    /// <summary>
    /// Each property setter below calls RaisePropertyChanged from ObservableObject, so views bound
    /// to these properties refresh whenever a value is assigned.
    /// </summary>
    public class PssViewModel : ObservableObject
    {
        /// <summary>
        /// DisplayPssPopup raises this after it has set HeaderText and BodyText1 and before
        /// PssPopupVisibility becomes true.
        /// </summary>
        public event EventHandler DisplayPssPopUpView;

        /// <summary>
        /// DisplayPssxPopup raises this after it has set all the PSSX texts and before
        /// PssxPopupVisibility becomes true.
        /// </summary>
        public event EventHandler DisplayPssxPopUpView;

        /// <summary>
        /// OnSave raises this through MoveFocusToUserName when the user name is empty and ToolType
        /// is pss. The three focus events below follow the same pattern for their own tool type and
        /// field.
        /// </summary>
        public event EventHandler MoveFocusToPssUserName;

        public event EventHandler MoveFocusToPssxUserName;

        public event EventHandler MoveFocusToPssPassword;

        public event EventHandler MoveFocusToPssxPassword;

        /// <summary>
        /// Constructor of PSS View Model
        /// </summary>
        private PssViewModel()
        {
            // Both popups start hidden. Only DisplayPssPopup and DisplayPssxPopup make them
            // visible, and OnClosePopup hides them again.
            PssPopupVisibility = false;
            PssxPopupVisibility = false;
        }

        #region [ Public properties ]

        /// <summary>
        /// singleton instance
        /// </summary>
        public static PssViewModel Instance
        {
            get
            {
                // The instance is created on first access and reused after that, so every caller
                // shares the same tool, id and credential values.
                if (_objPssTool == null)
                {
                    _objPssTool = new PssViewModel();
                }
                return _objPssTool;
            }
        }

        /// <summary>
        /// Represents the Course ID
        /// </summary>
        public string ID
        {
            get
            {
                return _strID;
            }
            // Open, GetPssDetails and ProcessUserProviderInfo set this. Launch puts this value in
            // place of [PRODUCT_ID] in the external URL.
            private set
            {
                _strID = value;
                RaisePropertyChanged("ID");
            }
        }

        /// <summary>
        /// Represents the Launch Tool ID
        /// </summary>
        public string LaunchToolId
        {
            get
            {
                return _strLaunchToolId;
            }
            // This value replaces [TOOLID] in the validate and details URLs, and OnSave sends it
            // as toolId. An empty value makes Open launch directly and makes GetPssDetails show
            // the error.
            private set
            {
                _strLaunchToolId = value;
                RaisePropertyChanged("LaunchToolId");
            }
        }

        /// <summary>
        /// Represents the Provider User Name
        /// </summary>
        public string ProviderUserName
        {
            get
            {
                return _strProviderUserName;
            }
            // SetParameter fills this from the details response and UpdateUserName replaces it. An
            // empty value makes DisplayPssPopup launch directly and makes OnSave refuse to send.
            private set
            {
                _strProviderUserName = value;
                RaisePropertyChanged("ProviderUserName");
            }
        }

        /// <summary>
        /// Represents the Provider Password
        /// </summary>
        public string ProviderPassword
        {
            get
            {
                return _strProviderPassword;
            }
            // SetParameter fills this from the details response and UpdatePassword replaces it.
            // OnSave refuses to send while it is null or empty.
            private set
            {
                _strProviderPassword = value;
                RaisePropertyChanged("ProviderPassword");
            }
        }

        /// <summary>
        /// Represents the Tenant Id
        /// </summary>
        public string TenantID
        {
            get
            {
                return _strTenantID;
            }
            private set
            {
                _strTenantID = value;
                RaisePropertyChanged("TenantID");
            }
        }

        /// <summary>
        /// Represents the Tool Name
        /// </summary>
        public string ToolName
        {
            get
            {
                return _strToolName;
            }
            // DisplayPssPopup and DisplayPssxPopup insert this, with a single space on each side,
            // between resource fragments in every popup text they build.
            private set
            {
                _strToolName = value;
                RaisePropertyChanged("ToolName");
            }
        }

        /// <summary>
        /// Represents the Tool Type
        /// </summary>
        public string ToolType
        {
            get
            {
                return _strToolType;
            }
            // SetParameter and the two focus helpers lower-case this before comparing, so PSS, Pss
            // and pss all select the same branch.
            private set
            {
                _strToolType = value;
                RaisePropertyChanged("ToolType");
            }
        }

        /// <summary>
        /// Represents the Header text
        /// </summary>
        public string HeaderText
        {
            get
            {
                return _strHeaderText;
            }
            // The value is built as fragment, space, ToolName, space, fragment. With ToolName Lab
            // and fragments A and B the header reads A Lab B.
            private set
            {
                _strHeaderText = value;
                RaisePropertyChanged("HeaderText");
            }
        }

        /// <summary>
        /// Represents the Body text1
        /// </summary>
        public string BodyText1
        {
            get
            {
                return _strBodyText1;
            }
            private set
            {
                _strBodyText1 = value;
                RaisePropertyChanged("BodyText1");
            }
        }

        /// <summary>
        /// Represents the Body text2
        /// </summary>
        public string BodyText2
        {
            get
            {
                return _strBodyText2;
            }
            // Only DisplayPssxPopup sets this property.
            private set
            {
                _strBodyText2 = value;
                RaisePropertyChanged("BodyText2");
            }
        }

        /// <summary>
        /// Represents the first part of the first bullet element
        /// </summary>
        public string BodyBulletElement1P1
        {
            get
            {
                return _strBodyBulletElement1P1;
            }
            private set
            {
                _strBodyBulletElement1P1 = value;
                RaisePropertyChanged("BodyBulletElement1P1");
            }
        }

        /// <summary>
        /// Represents the link of the first bullet element
        /// </summary>
        public string BodyBulletElement1Link
        {
            get
            {
                return _strBodyBulletElement1Link;
            }
            // This comes straight from resources with no ToolName inserted, unlike the bullet
            // parts on either side of it.
            private set
            {
                _strBodyBulletElement1Link = value;
                RaisePropertyChanged("BodyBulletElement1Link");
            }
        }

        /// <summary>
        /// Represents the second part of the first bullet element
        /// </summary>
        public string BodyBulletElement1P2
        {
            get
            {
                return _strBodyBulletElement1P2;
            }
            private set
            {
                _strBodyBulletElement1P2 = value;
                RaisePropertyChanged("BodyBulletElement1P2");
            }
        }

        /// <summary>
        /// Represents the first bullet element
        /// </summary>
        public string BodyBulletElement1
        {
            get
            {
                return _strBodyBulletElement1;
            }
            private set
            {
                _strBodyBulletElement1 = value;
                RaisePropertyChanged("BodyBulletElement1");
            }
        }

        /// <summary>
        /// Represents the second bullet element
        /// </summary>
        public string BodyBulletElement2
        {
            get
            {
                return _strBodyBulletElement2;
            }
            private set
            {
                _strBodyBulletElement2 = value;
                RaisePropertyChanged("BodyBulletElement2");
            }
        }

        /// <summary>
        /// Represents the PSS popup visibility
        /// </summary>
        public bool PssPopupVisibility
        {
            get
            {
                return _bPssPopupVisibility;
            }
            // The setter is public, so code outside the class can also change the flag.
            // DisplayPssPopup sets it to true, and the constructor and OnClosePopup set it to
            // false.
            set
            {
                _bPssPopupVisibility = value;
                RaisePropertyChanged("PssPopupVisibility");
            }
        }

        /// <summary>
        /// Visibility flag for the PSSX popup. DisplayPssxPopup sets it to true, and the
        /// constructor and OnClosePopup set it to false.
        /// </summary>
        public bool PssxPopupVisibility
        {
            get
            {
                return _bPssxPopupVisibility;
            }
            set
            {
                _bPssxPopupVisibility = value;
                RaisePropertyChanged("PssxPopupVisibility");
            }
        }

        public ICommand Save
        {
            get
            {
                // The command is built once, on the first read. Its can-execute delegate always
                // returns true, so the command never disables itself and OnSave does all the input
                // checks.
                if (_cmdSave == null)
                    _cmdSave = new DelegateCommand(OnSave, () => { return true; });
                return _cmdSave;
            }
        }

        #endregion

        #region [ Private/Public methods ]

        #region [ View/viewmodel interaction method ]

        /// <summary>
        /// Move Focus to user name field after error occured
        /// </summary>
        private void MoveFocusToUserName()
        {
            // The matching event is copied into a local before the null check and invoked from
            // that copy. For any tool type other than pss or pssx, no event is raised.
            EventHandler focusHandler = null;

            switch (ToolType.ToLower())
            {
                case "pss":
                    focusHandler = MoveFocusToPssUserName;
                    break;

                case "pssx":
                    focusHandler = MoveFocusToPssxUserName;
                    break;

                default:
                    break;
            }

            if (focusHandler != null)
                focusHandler(this, new EventArgs());
        }

        /// <summary>
        /// Move Focus to password field name after error occured
        /// </summary>
        private void MoveFocusToPassword()
        {
            // Uses the same tool-type selection as MoveFocusToUserName, but raises the events for
            // the password fields.
            EventHandler focusHandler = null;

            switch (ToolType.ToLower())
            {
                case "pss":
                    focusHandler = MoveFocusToPssPassword;
                    break;

                case "pssx":
                    focusHandler = MoveFocusToPssxPassword;
                    break;

                default:
                    break;
            }

            if (focusHandler != null)
                focusHandler(this, new EventArgs());
        }

        #endregion

        #region [ Service Response Processor ]

        /// <summary>
        /// Process Validate PSS Tool ID service response
        /// </summary>
        /// <param name="objDynamic"></param>
        private void OnValidatePssToolIDResponseReceived(dynamic objDynamic)
        {
            try
            {
                // Success needs code 200. Then infoAvailable true launches the tool directly,
                // while false fetches the provider details so a popup can be shown. The return
                // skips the error message at the end.
                if (objDynamic.externalToolValueServiceRes.code.Value.Equals(200))
                {
                    if (objDynamic.externalToolValueServiceRes.infoAvailable.Value.Equals(true))
                    {
                        Launch();
                    }
                    else
                    {
                        GetPssDetails(ID, LaunchToolId);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception while reading the dynamic response is logged, and control falls
                // through to the error message below, just as it does for a non-200 code. This
                // includes an exception thrown by Launch.
                HandleException.ExceptionLogging(Config.LogFile, "PssViewModel :: OnValidatePssToolIDResponseReceived() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }

            DisplayError(Resources.PSS_ERROR_MSG);
        }

        /// <summary>
        /// Process Save Request Response
        /// </summary>
        /// <param name="objDynamic"></param>
        private void ProcessSaveRequestResponse(dynamic objDynamic)
        {
            try
            {
                // A 200 code shows the save-success text through DisplayError and returns. Any
                // other code, or an exception while reading the response, ends in PSS_ERROR_MSG.
                if (objDynamic.externalToolValueServiceRes.code.Value.Equals(200))
                {
                    DisplayError(Resources.PSS_SAVE_SUCCESS_MSG);
                    return;
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PssViewModel :: ProcessSaveRequestResponse() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
            DisplayError(Resources.PSS_ERROR_MSG);
        }

        #endregion

        #region [ Private helper methods ]

        /// <summary>
        /// set flag variables to display Pss popup view in course screen
        /// </summary>
        private void DisplayPssPopup()
        {
            try
            {
                // With no stored user name the tool launches at once and no popup is shown. The
                // popup appears only when the details response brought back a user name.
                if (string.IsNullOrEmpty(ProviderUserName))
                {
                    Launch();
                    return;
                }

                HeaderText = Resources.PSS_POP_UP_HEADER_TEXT1 + " " + ToolName + " " + Resources.PSS_POP_UP_HEADER_TEXT2;
                BodyText1 = Resources.PSS_POP_UP_BODY_TEXT1 + " " + ToolName + " " + Resources.PSS_POP_UP_BODY_TEXT2;

                // The event is raised only after both texts are assigned, and the visibility flag
                // is set after the event.
                if (DisplayPssPopUpView != null)
                    DisplayPssPopUpView(this, new EventArgs());

                PssPopupVisibility = true;
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PssViewModel :: DisplayPssPopup() " + ex.Message, ex.StackTrace, Config.WriteLog);
                DisplayError(Resources.PSS_ERROR_MSG);
            }
        }

        /// <summary>
        /// set flag variables to display Pssx popup view in course screen
        /// </summary>
        private void DisplayPssxPopup()
        {
            try
            {
                // Each text is a resource fragment, a space, ToolName, a space and the next
                // fragment. BodyBulletElement1P1 inserts ToolName twice: with ToolName X and
                // fragments a, b and c it reads a X b X c.
                HeaderText = Resources.PSSX_POP_UP_HEADER_TEXT1 + " " + ToolName + " " + Resources.PSSX_POP_UP_HEADER_TEXT2;
                BodyText1 = Resources.PSSX_POP_UP_BODY_TEXT1 + " " + ToolName + " " + Resources.PSSX_POP_UP_BODY_TEXT2;
                BodyText2 = Resources.PSSX_POP_UP_BODY_TEXT3 + " " + ToolName + " " + Resources.PSSX_POP_UP_BODY_TEXT4;
                BodyBulletElement1P1 = Resources.PSSX_FIRST_BULLET_ELEMENT1 + " " + ToolName + " " + Resources.PSSX_FIRST_BULLET_ELEMENT2 + " " + ToolName + " " + Resources.PSSX_FIRST_BULLET_ELEMENT3;
                BodyBulletElement1Link = Resources.PSSX_FIRST_BULLET_LINK;
                BodyBulletElement1P2 = Resources.PSSX_FIRST_BULLET_ELEMENT4;
                BodyBulletElement2 = Resources.PSSX_SECONT_BULLET_ELEMENT1 + " " + ToolName + " " + Resources.PSSX_SECONT_BULLET_ELEMENT2;

                // The event is raised after every text above is assigned, and the visibility flag
                // is set last.
                if (DisplayPssxPopUpView != null)
                    DisplayPssxPopUpView(this, new EventArgs());

                PssxPopupVisibility = true;
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PssViewModel :: DisplayPssxPopup() " + ex.Message, ex.StackTrace, Config.WriteLog);
                DisplayError(Resources.PSS_ERROR_MSG);
            }
        }

        /// <summary>
        /// SetParameter calls this for the sso tile tool type. No popup is shown; the tool is
        /// launched directly, and a failure inside Launch is logged and reported here.
        /// </summary>
        private void DisplaySSOTilePopup()
        {
            try
            {
                Launch();
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PssViewModel :: DisplaySSOTilePopup() " + ex.Message, ex.StackTrace, Config.WriteLog);
                DisplayError(Resources.PSS_ERROR_MSG);
            }
        }

        /// <summary>
        /// Display error message to user
        /// </summary>
        /// <param name="strMsg"></param>
        private void DisplayError(string strMsg)
        {
            // Every message in this class goes through this one call, including the save-success
            // text and the please-enter prompts.
            CommonUtil.ShowMessage(strMsg);
        }

        /// <summary>
        /// Set provider parameters and display the popup for the tool type
        /// </summary>
        /// <param name="strProviderUserName"></param>
        /// <param name="strProviderPassword"></param>
        /// <param name="strTenantID"></param>
        /// <param name="strToolName"></param>
        /// <param name="strToolType"></param>
        private void SetParameter(string strProviderUserName, string strProviderPassword, string strTenantID, string strToolName, string strToolType)
        {
            try
            {
                // All five values are stored before the switch, so the display methods and later
                // focus helpers read the new tool name and type.
                ProviderUserName = strProviderUserName;
                ProviderPassword = strProviderPassword;
                TenantID = strTenantID;
                ToolName = strToolName;
                ToolType = strToolType;

                // Any unlisted tool type shows the generic error. A null tool type makes ToLower
                // throw, and the catch below turns that into the same error message.
                switch (ToolType.ToLower())
                {
                    case "pss":
                        DisplayPssPopup();
                        break;

                    case "pssx":
                        DisplayPssxPopup();
                        break;

                    case "sso tile":
                        DisplaySSOTilePopup();
                        break;

                    default:
                        DisplayError(Resources.PSS_ERROR_MSG);
                        break;
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PssViewModel :: SetParameter() " + ex.Message, ex.StackTrace, Config.WriteLog);
                DisplayError(Resources.PSS_ERROR_MSG);
            }
        }

        /// <summary>
        /// Process Provider User Info
        /// </summary>
        /// <param name="objDynamic"></param>
        private void ProcessUserProviderInfo(string strID, dynamic objDynamic, string strLaunchToolId)
        {
            try
            {
                // Hides the please-wait popup that GetPssDetails showed before the response is
                // examined.
                PopupViewModel.Instance.DisplayMessagePopup = false;
                PopupViewModel.Instance.PopupMessage = Resources.PLEASE_WAIT_MSG;

                // Stores again the ID and tool id that the GetPssDetails callback read from the
                // instance.
                ID = strID;
                LaunchToolId = strLaunchToolId;

                // From here on, objDynamic refers to the inner externalToolValueServiceRes object.
                // The code check and the thirdPartyUserInfoVO reads below are relative to it.
                objDynamic = objDynamic.externalToolValueServiceRes;

                // A null or empty user name becomes an empty string. DisplayPssPopup treats that
                // as no stored credentials and launches the tool directly.
                string strProviderUserName = Convert.ToString(objDynamic.thirdPartyUserInfoVO.providerUserName.Value);
                strProviderUserName = string.IsNullOrEmpty(strProviderUserName) ? "" : strProviderUserName;

                string strProviderPassword = Convert.ToString(objDynamic.thirdPartyUserInfoVO.providerUserPassword.Value);
                strProviderPassword = string.IsNullOrEmpty(strProviderPassword) ? "" : strProviderPassword;

                // The credential reads above run before this check, so a failure in them reaches
                // the catch whatever the code is. tenantId, toolName and toolType are read only on
                // the 200 path.
                if (objDynamic.code.Value.Equals(200))
                {
                    SetParameter(strProviderUserName,
                        strProviderPassword,
                        objDynamic.thirdPartyUserInfoVO.tenantId.Value.ToString(),
                        objDynamic.thirdPartyUserInfoVO.toolName.Value.ToString(),
                        objDynamic.thirdPartyUserInfoVO.toolType.Value.ToString());
                    return;
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PssViewModel :: ProcessUserProviderInfo() " + ex.Message, ex.StackTrace, Config.WriteLog);
                DisplayError(Resources.PSS_ERROR_MSG);
                // This return keeps the DisplayError at the end from showing a second message
                // after the one in the catch.
                return;
            }
            DisplayError(Resources.PSS_ERROR_MSG);
        }

        private void Launch()
        {
            // Without a network connection, only the INTERNET_UNAVAILABLE message is shown and
            // nothing is started.
            if (!Network.IsAvailable)
            {
                DisplayError(Resources.INTERNET_UNAVAILABLE);
                return;
            } 
            // Replaces the [TOKEN] and [PRODUCT_ID] placeholders in Config.ExternalURL with the
            // login token and ID. new Uri throws if the result is not a valid absolute URI. Launch
            // has no catch of its own, so each caller's handler logs and reports failures from
            // here or from Process.Start.
            var psi = new ProcessStartInfo(new Uri(Config.ExternalURL.Replace("[TOKEN]", LoginVM.Instance.Token).Replace("[PRODUCT_ID]", ID)).ToString());
            Process.Start(psi);
        }

        /// <summary>
        /// Escapes a value for use inside a quoted JSON string
        /// </summary>
        /// <param name="strValue"></param>
        private static string EscapeJsonValue(string strValue)
        {
            // Null or empty input comes back unchanged, and StringBuilder.Append adds nothing for
            // null.
            if (string.IsNullOrEmpty(strValue))
                return strValue;
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // added in front of each quote would be doubled as well. For example, the text a"b\c
            // becomes a\"b\\c.
            return strValue.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        #endregion

        #region [ Public methods ]

        /// <summary>
        /// PSS save click event.
        /// </summary>
        public void OnSave()
        {
            try
            {
                // The user name is checked before the password. If both are empty, only the user
                // name message appears and focus moves to that field.
                if (string.IsNullOrEmpty(ProviderUserName))
                {
                    DisplayError(Resources.ENTER_USERNAME_MSG);
                    MoveFocusToUserName();
                    return;
                }

                if (string.IsNullOrEmpty(ProviderPassword))
                {
                    DisplayError(Resources.ENTER_PASSWORD_MSG);
                    MoveFocusToPassword();
                    return;
                }
                // The body is built by hand: keys are unquoted and each value sits in double
                // quotes, with the user name and password passed through EscapeJsonValue. For the
                // password pa"ss, that part reads providerUserPassword:"pa\"ss".
                var objRequest = new StringBuilder();
                objRequest.Append("{data:{providerUserPassword:\"");
                objRequest.Append(EscapeJsonValue(ProviderPassword));
                objRequest.Append("\",providerUserName:\"");
                objRequest.Append(EscapeJsonValue(ProviderUserName));
                objRequest.Append("\",toolId:\"");
                objRequest.Append(LaunchToolId);
                objRequest.Append("\",token:\"");
                objRequest.Append(LoginVM.Instance.Token);
                objRequest.Append("\"}}");
                // The save result comes back through this callback to ProcessSaveRequestResponse,
                // which shows either the success text or the error.
                Action<dynamic> callback = (dynamic objDynamic) => { ProcessSaveRequestResponse(objDynamic); };
                ServiceManager.Instance.SavePssUserNamePassword(Config.SavePssUrl, objRequest.ToString(), callback);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PssViewModel :: OnSave() " + ex.Message, ex.StackTrace, Config.WriteLog);
                DisplayError(Resources.PSS_ERROR_MSG);
            }
        }

        /// <summary>
        /// sets Provider User Name
        /// </summary>
        /// <param name="strUserName"></param>
        public void UpdateUserName(string strUserName)
        {
            // Lets code outside the class set this property, whose setter is private. OnSave sends
            // the last value stored here.
            ProviderUserName = strUserName;
        }

        /// <summary>
        /// sets Provider Password
        /// </summary>
        /// <param name="strPassword"></param>
        public void UpdatePassword(string strPassword)
        {
            // Lets code outside the class set this property, whose setter is private. OnSave sends
            // the last value stored here.
            ProviderPassword = strPassword;
        }

        /// <summary>
        /// Open Pss or Pssx tool
        /// </summary>
        public void Open(string strID, string strLaunchToolId)
        {
            try
            {
                // ID and LaunchToolId are kept on the shared instance so that Launch and the later
                // response handlers can read them.
                ID = strID;
                LaunchToolId = strLaunchToolId;

                // Without a tool id there is nothing to validate, so the tool launches directly.
                if (string.IsNullOrEmpty(LaunchToolId))
                {
                    Launch();
                    return;
                }
                Action<dynamic> callback = (dynamic objDynamic) => { OnValidatePssToolIDResponseReceived(objDynamic); };
                // Replaces the [TOOLID] and [TOKEN] placeholders in Config.PssValidataURL.
                // OnValidatePssToolIDResponseReceived handles the response through the callback
                // above.
                var strPssValidataURL = Config.PssValidataURL.Replace("[TOOLID]", LaunchToolId).Replace("[TOKEN]", LoginVM.Instance.Token);
                ServiceManager.Instance.ValidatePssToolID(strPssValidataURL, callback);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PssViewModel :: Open() " + ex.Message, ex.StackTrace, Config.WriteLog);
                DisplayError(Resources.PSS_ERROR_MSG);
            }
        }

        /// <summary>
        /// Get PSS details
        /// </summary>
        /// <param name="strID"></param>
        public void GetPssDetails(string strID, string strToolID)
        {
            try
            {
                // Shows the please-wait popup; ProcessUserProviderInfo hides it when the details
                // response arrives.
                PopupViewModel.Instance.DisplayMessagePopup = true;
                PopupViewModel.Instance.PopupMessage = Resources.PLEASE_WAIT_MSG;

                ID = strID;
                LaunchToolId = strToolID;

                // An empty tool id ends here with the generic error, and no request is sent.
                if (string.IsNullOrEmpty(LaunchToolId))
                {
                    DisplayError(Resources.PSS_ERROR_MSG);
                    return;
                }
                var strUrl =  Config.GetPssURL.Replace("[TOOLID]", LaunchToolId).Replace("[TOKEN]", LoginVM.Instance.Token);
                // The lambda reads ID and LaunchToolId from the instance when the response
                // arrives, not when the request is made, and passes them to
                // ProcessUserProviderInfo.
                Action<dynamic> callback = (dynamic objDynamic) => { ProcessUserProviderInfo(ID, objDynamic, LaunchToolId); };
                ServiceManager.Instance.GetuserProviderInfo(strUrl, callback);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PssViewModel :: GetPssDetails() " + ex.Message, ex.StackTrace, Config.WriteLog);
                DisplayError(Resources.PSS_ERROR_MSG);
            }
        }

        /// <summary>
        /// Used to close popup in course viewer
        /// </summary>
        public void OnClosePopup()
        {
            // Hides both popups, whichever one is showing. The texts, tool values and credentials
            // stay stored on the instance.
            PssPopupVisibility = false;
            PssxPopupVisibility = false;
        }

        #endregion
        #endregion

        #region [ Private Data Members ]

        /// <summary>
        /// To hold course Id
        /// </summary>
        private string _strID;

        /// <summary>
        /// To hold Launch Tool Id
        /// </summary>
        private string _strLaunchToolId;

        /// <summary>
        /// To hold course provider user name
        /// </summary>
        private string _strProviderUserName;

        /// <summary>
        /// To hold course provider password
        /// </summary>
        private string _strProviderPassword;

        /// <summary>
        /// To hold course Tenant Id
        /// </summary>
        private string _strTenantID;

        /// <summary>
        /// To hold course tool name
        /// </summary>
        private string _strToolName;

        /// <summary>
        /// To hold course tool type
        /// </summary>
        private string _strToolType;

        /// <summary>
        /// To hold Header text
        /// </summary>
        private string _strHeaderText;

        /// <summary>
        /// To hold Body text1
        /// </summary>
        private string _strBodyText1;

        /// <summary>
        /// To hold Body text2
        /// </summary>
        private string _strBodyText2;

        /// <summary>
        /// To hold first part of the first bullet element
        /// </summary>
        private string _strBodyBulletElement1P1;

        /// <summary>
        /// To hold Body Link
        /// </summary>
        private string _strBodyBulletElement1Link;

        /// <summary>
        /// To hold second part of the first bullet element
        /// </summary>
        private string _strBodyBulletElement1P2;

        /// <summary>
        /// To hold first bullet element
        /// </summary>
        private string _strBodyBulletElement1;

        /// <summary>
        /// To hold second bullet element
        /// </summary>
        private string _strBodyBulletElement2;

        /// <summary>
        /// To hold Pss Popup visibility
        /// </summary>
        private bool _bPssPopupVisibility;

        /// <summary>
        /// Backing field for PssxPopupVisibility; it starts false through the constructor.
        /// </summary>
        private bool _bPssxPopupVisibility;

        /// <summary>
        /// Holds value for ICommand property Save
        /// </summary>
        private ICommand _cmdSave;

        /// <summary>
        /// Instance of PssViewModel
        /// </summary>
        private static PssViewModel _objPssTool;

        #endregion
    }
}
