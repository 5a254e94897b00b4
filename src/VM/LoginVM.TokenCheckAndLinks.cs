/*
 * Handles two server replies in the login view model: a token check and an external-link lookup.
 * Each handler parses a response code and treats only 200 as success, going on to OnValidToken or
 * ProcessExternalLinkInfo. Any other code calls ExpireSession. Exceptions in either handler are
 * logged and swallowed, so ExpireSession is not reached on that path.
 */
using System;
using MvvmFoundation.Wpf;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.model;
using System.Windows;
using evranex.com.utils;
using FocusVMLib;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        #region Data Model


        #endregion

        #region Public Properties


        #endregion

        #region EventHandler

		private void OnValidateTokenResponseReceived(object sender, RestServiceResponseEventArgs e)
        {
            try
            {
                int nResCode;
                // If the code is not an integer, TryParse leaves nResCode at 0, which falls to the
                // default branch and expires the session.
                Int32.TryParse(e.Response.code.ToString(), out nResCode);

                switch (nResCode)
                {
                    case 200:
                        OnValidToken();
                        break;

                    default:
						ExpireSession();
						break;
                }
            }
            catch (Exception ex)
            {
                // A null Response ends up here, so it is only logged and ExpireSession is not
                // called.
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM :: OnValidateTokenResponseReceived() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void FetchExternalLinkInfoFromServer()
        {
            _objServiceManager.FetchExternalLinkInfoFromServer(Instance.Token);
        }

        private void OnExternalLinkResponseReceived(object sender, RestServiceResponseEventArgs e)
        {
            try
            {
                int nResponseCode;
                // Reads the code nested under userTypeUrlLinkSrvRes, not the top-level code; an
                // unparsable value becomes 0 and expires the session.
                Int32.TryParse(e.Response.userTypeUrlLinkSrvRes.code.ToString(), out nResponseCode);

                switch (nResponseCode)
                {
                    case 200:
                        // Passes the whole response on, not only its link part.
                        ProcessExternalLinkInfo(e.Response);
                        break;

                    default:
                        // Expire session in all other cases
                        ExpireSession();
                        break;
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "OnExternalLinkResponseReceived() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        #endregion

    }
}
