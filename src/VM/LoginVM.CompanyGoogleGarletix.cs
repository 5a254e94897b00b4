/*
 * LoginVM's login entry points are a company-name lookup, a Google sign-in, and the handler for
 * the Garletix login response. The company path pings the network and then sends a
 * device-configuration request through ServiceManager. The Google path and a successful Garletix
 * redirect both hide the screen, open a URL in the internal browser and pass
 * OnCleverLogInButtonClick to DespatchCleverLogInButtonClickEvent. The other Garletix response
 * codes update the error, focus and visibility properties the view binds to.
 */
using System;
using System.Windows;

using MvvmFoundation.Wpf;
using evranex.com.utils;
using evranex.com.magic.model;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.vm.externalComponents;
using FocusVMLib;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        #region Methods
        
        #region Cleverbridge as Identity Manager

        /// <summary>
        /// Does nothing when CompanyName is null or empty. The reply to the request is not handled
        /// here; it goes through ServiceManager.
        /// </summary>
        private void OnCompanyLogin()
        {
            if (!string.IsNullOrEmpty(CompanyName))
            {
                // Encoding keeps characters in the name from breaking the query string, so "A & B"
                // stays one companyName value instead of starting a new parameter.
                string deviceConfigURL = Config.ConfigServerURL + "services/configuration/getDeviceConfigInfo.json?deviceType=" + "desktop" + "&companyName=" + CommonUtil.UrlEncode(CompanyName);
                bool success = MainViewModel.Instance.PingNetwork();
                #region Ping Network
                // If the ping fails, a message box is shown and no request is sent.
                if (success == false)
                {
                    CommonUtil.ShowMessage(Properties.Resources.INTERNET_UNAVAILABLE);
                    return;
                }
                #endregion
                ServiceManager.Instance.GetCompanyCheck(deviceConfigURL);
            }
        }

        private void OnGoogleLogin()
        {
            // Unlike the other paths, this one checks Network.IsAvailable instead of pinging, and
            // shows an inline error rather than a message box. AllowLogin stays true so the user
            // can retry.
            if (!evranex.com.utils.Network.IsAvailable)
            {
                AllowLogin = true;
                RaiseMoveFocus("UserName");
                UserErrorVisibililty = false;
                PasswordErrorVisibililty = false;
                LogInErrorVisibililty = true;
                LogInErrorMsg = Properties.Resources.INTERNET_UNAVAILABLE;
                return;
            }
            ProcessingGoogleLogIn = true;

            ScreenVisibility = Visibility.Hidden;
            // Each bracketed placeholder in the template is replaced with its config value. A
            // placeholder missing from the template is simply skipped.
            string loginURL = Config.GoogleLoginURL.Replace("[REDIRECT_URI]", Config.GoogleLoginRedirectURL).Replace("[RESPONSE_TYPE]", Config.GoogleLoginResponseType).Replace("[CLIENT_ID]", Config.GoogleLoginClientID);

            InternalBrowserManager.Instance.NavigateToURL(loginURL);

            DespatchCleverLogInButtonClickEvent(OnCleverLogInButtonClick);
        }

        /// <summary>
        /// The response Code is read as a long and compared with GarletixResponse values cast to
        /// int. A code matching no case changes nothing.
        /// </summary>
        private void OnGarletixLoginReceived(object sender, RestServiceResponseEventArgs e)
        {
            dynamic response = e.Response;
            long result = response.Code.Value;
            switch (result)
            {
                case (int)GarletixResponse.SUCCESS:
                    {
                        if (response.redirectUrl != null)
                        {
                            // The flag and hidden screen are set before the ping, so a failed ping
                            // must reset both to avoid leaving the UI hidden.
                            processingGarletixSSO = true;
                            UserErrorCampionVisibililty = false;
                            string url = response.redirectUrl.Value;
                            ScreenVisibility = Visibility.Hidden;
                            ClearGeckoHistory();
                            checkCampionUser = false;
                            if (ComponentVisibilityManager.Instance.UserInfoVisibility)
                            {
                                ComponentVisibilityManager.Instance.UserInfoVisibility = false;
                            }
                            #region Ping Network
                            bool success = MainViewModel.Instance.PingNetwork();
                            if (success == false)
                            {
                                processingGarletixSSO = false;
                                ScreenVisibility = Visibility.Visible;
                                CommonUtil.ShowMessage(Properties.Resources.INTERNET_UNAVAILABLE);
                                return;
                            }
                            #endregion
                            InternalBrowserManager.Instance.NavigateToURL(url);
                            DespatchCleverLogInButtonClickEvent(OnCleverLogInButtonClick);
                            
                            // Takes the value after '=' in the fifth '&'-separated segment. For
                            // example, "u?a=1&b=2&c=3&d=4&k=T" gives parameters[4] = "k=T" and
                            // token "T".
                            string[] parameters = url.Split('&');
                            string[] exKey = parameters[4].Split('=');
                            string token = exKey[1];
                        }
                        else
                        {
                            // A success response with no redirectUrl is treated as a
                            // forgot-password success.
                            ForgotPasswordSuccessMsg = Properties.Resources.FORGET_PASSWORD_SUCCESS_EMAIL_ID_TEXT;
                            ForgotPasswordErrorMsg = string.Empty;
                            RaiseMoveFocus("UserName");
                            ForgotPasswordErrorVisibility = false;
                            ForgotPasswordSuccessVisibility = true;
                        }
                    }
                    break;
                case (int)GarletixResponse.INCORRECT:
                    {
                        ForgotPasswordErrorMsg = Properties.Resources.INCORRECT_USER_NAME_EMAIL_ID_ERROR;
                        UserErrorCampionVisibililty = true;
                        // Copying the event to a local before the null check means a handler
                        // removed in between cannot make the call fail.
                        EventHandler userError = campionusererror;
                        if (userError != null)
                        {
                            userError(this, new EventArgs());
                        }
                        UserName = CampionUserName;
                        RaiseMoveFocus("UserName");
                    }
                    break;
                case (int)GarletixResponse.INCORRECTPASSWORD:
                // An incorrect password and an unknown user are handled the same way.
                case (int)GarletixResponse.USERNOTFOUND: // UserName not avaliable
                    {
                        ComponentVisibilityManager.Instance.GarletixLogInVisibility = false;
                        CampionErrorvsibility = true;
                        EventHandler loginError = campioncodefour;
                        if (loginError != null)
                        {
                            loginError(this, new EventArgs());
                        }
                        ScreenVisibility = Visibility.Visible;
                        ReLogInVisibility = false;
                        // Moves CampionUserName into UserName and clears it, so the name is
                        // prefilled and focus goes to the password box.
                        Instance.UserName = Instance.CampionUserName;
                        Instance.CampionUserName = "";
                        RaiseMoveFocus("Password");
                    }
                    break;
            }
        }
        #endregion

        #endregion // Methods
    }
}
