/*
 * Holds the content-server path, user name and password in one shared view-model instance, and
 * persists them to a file. CreateUpdatedUserLanConfigurationFile serializes a view model to JSON,
 * encrypts it and replaces the file. ReadLanConfigurationFile reads the file back, accepting
 * either plain JSON or encrypted text, and copies the three values onto the shared instance. Both
 * methods log exceptions instead of throwing, so a failed save or read gives the caller no signal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using evranex.com.magic.config;
using MvvmFoundation.Wpf;
using Newtonsoft.Json;
using evranex.com.utils;

namespace evranex.com.magic.vm
{
    public class LanConfigurationInfoViewModel : ObservableObject
    {
        #region Private variables
        private bool _visibility;
        private static LanConfigurationInfoViewModel _lanConfigurationInfoViewModel;
        #endregion

        #region Constructor

        /* 
         * Private access modifier is used with constructor
         * to control the instance creation 
         */
        private LanConfigurationInfoViewModel()
        {
            // Only reached through Instance. Constructing a second object throws.
            if (_lanConfigurationInfoViewModel != null)
            {
                throw new InvalidOperationException("LanConfigurationInfoViewModel can only be instantiated once");

            }
            // This default stays until ReadLanConfigurationFile loads a saved value.
            LocalContentPath = Config.LocalContentPath;
            _lanConfigurationInfoViewModel = this;
        }

        #endregion

        #region Public Properties
        /* Property to access Instance of LanConfigurationInfoViewModel class */
        public static LanConfigurationInfoViewModel Instance
        {
            get
            {
                if (_lanConfigurationInfoViewModel == null)
                {
                    _lanConfigurationInfoViewModel = new LanConfigurationInfoViewModel();
                }
                return _lanConfigurationInfoViewModel;
            }
        }

        /* Property to hold local content server local content path, username and password */
        public string LocalContentPath { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public bool Visibility
        {
            get
            {
                return _visibility;
            }
            set
            {
                _visibility = value;
                // Notifies bindings so views refresh when the flag changes.
                RaisePropertyChanged("Visibility");
            }
        }
        #endregion

        #region Public Methods

        /* Method to create lanConfiguration.txt based on values entered by user */
        public void CreateUpdatedUserLanConfigurationFile(LanConfigurationInfoViewModel lanConfigurationInfoViewModel)
        {
            // Json.NET writes the public instance properties: LocalContentPath, UserName, Password
            // and Visibility. The static Instance property is not included, which leaves exactly
            // the keys the reader checks for plus Visibility.
            string strJSON = JsonConvert.SerializeObject(lanConfigurationInfoViewModel);
            try
            {
                if (File.Exists(Config.LANContentServerFilePath))
                {
                    File.Delete(Config.LANContentServerFilePath);
                }
                using (FileStream fs = File.Create(Config.LANContentServerFilePath))
                {
                    // The encrypted string is written as UTF-8 bytes. The reader treats any
                    // content not starting with "{" as this encrypted form and decrypts it with
                    // the same key and IV.
                    byte[] info = new UTF8Encoding(true).GetBytes(CommonUtil.EncryptString(strJSON, "PERSISTENT_LOGIN_KEY_PLACEHOLDER", "IV_PLACEHOLDER16"));
                    fs.Write(info, 0, info.Length);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, and any earlier file may already have been
                // deleted.
                HandleException.ExceptionLogging(Config.LogFile, "LanConfigurationInfoViewModel ==> CreateUpdatedUserLanConfigurationFile() ::: " + ex.Message, string.Empty, Config.WriteLog);
            }
        }

        /* Method to read lanConfiguration.txt and get values saved by user 
         * File will not exist when user has not modified any values and 
         * will exist when user has modified any values 
         */
        public void ReadLanConfigurationFile(LanConfigurationInfoViewModel lanConfigurationInfoViewModel)
        {
            try
            {
                // Without a saved file, the values set by the constructor remain in use.
                if (File.Exists(Config.LANContentServerFilePath))
                {
                    // Visibility ends up false whether or not the file exists.
                    Instance.Visibility = false;
                    using (StreamReader sr = new StreamReader(Config.LANContentServerFilePath))
                    {
                        string strFileContent = sr.ReadToEnd();
                        if (!string.IsNullOrEmpty(strFileContent))
                        {
                            // Content starting with "{" is parsed directly as plain JSON, so a
                            // hand-written {"LocalContentPath":"x","UserName":"u","Password":"p"}
                            // needs no decryption. Any other content is decrypted first.
                            Dictionary<string, string> dictionaryObj = JsonConvert.DeserializeObject<Dictionary<string, string>>(strFileContent.StartsWith("{") ? strFileContent : CommonUtil.DecryptString(strFileContent, "PERSISTENT_LOGIN_KEY_PLACEHOLDER", "IV_PLACEHOLDER16"));
                            // At least two entries are required. The key check below then also
                            // demands all three values, so a file missing any of them changes
                            // nothing.
                            if (dictionaryObj.Count > 1)
                            {
                                //Making sure the necessary keys exist
                                if (dictionaryObj.ContainsKey("LocalContentPath") && dictionaryObj.ContainsKey("UserName") && dictionaryObj.ContainsKey("Password"))
                                {
                                    // The values are copied onto the shared Instance, not onto the
                                    // argument passed in.
                                    Instance.LocalContentPath = dictionaryObj["LocalContentPath"];
                                    Instance.UserName = dictionaryObj["UserName"];
                                    Instance.Password = dictionaryObj["Password"];
                                }
                            }
                        }
                    }
                }
                else
                {
                    Instance.Visibility = false;
                }
            }
            catch(Exception ex)
            {
                // Unreadable files, failed decryption or malformed JSON end here. Because the
                // assignments come last, the current values stay unchanged.
                HandleException.ExceptionLogging(Config.LogFile, "LanConfigurationInfoViewModel ==> ReadLanConfigurationFile() ::: " + ex.Message, string.Empty, Config.WriteLog);
            }
        }
        #endregion
    }
}
