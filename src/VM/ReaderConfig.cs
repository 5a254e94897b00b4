/*
 * Lazily created singleton that asks a service, through ServiceManager callbacks, for reader
 * configuration, nuclei visibility and LRS details, and keeps the reader configuration as a JSON
 * file under Config.ReaderConfigFilePath. A reader-config response with code 200 is written to
 * disk by SaveReaderConfigJSON, which then calls ReadReaderConfig to parse the file and pass the
 * tenant's audio recording flag to Config. A nuclei response sets Config.NucleiBundleAccess and
 * rewrites the Collaboration flag of the first entry in the stored file. The file holds an outer
 * JSON object whose configReaderJson property is itself a JSON string, so both readers of the file
 * parse twice. Errors are logged through HandleException rather than thrown to callers.
 */
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.constants;
using evranex.com.utils;
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
namespace evranex.com.magic.vm
{
    public class ReaderConfig
    {
        #region Variables

        //Will contain single instance of ReaderConfig class
        private static ReaderConfig _objReaderConfig;
        /// <summary>
        /// Serialized LRS response, set only when that response reports code 200; null until then.
        /// </summary>
        public string LRSCOnfig;
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the instance object of type ReaderConfig
        /// </summary>
        public static ReaderConfig Instance
        {
            get
            {
                //Check if the object is null
                //If its null then create
                if (_objReaderConfig == null)
                {
                    _objReaderConfig = new ReaderConfig();
                }

                return _objReaderConfig;
            }
        }

        /// <summary>
        /// The response arrives later through the callback and is handled in ProcessResponse, so
        /// the config file may not exist yet when this method returns.
        /// </summary>
        public void FetchReaderConfigJSON()
        {
            Action<dynamic> asyncCallback = delegate(dynamic dynObj)
            {
                ProcessResponse(dynObj);
            };

            ServiceManager.Instance.FetchReaderConfigJSON(
                                LoginVM.Instance.Token,
                                asyncCallback);
        }

        /// <summary>
        /// Unlike the other two fetches, this request sends the user name rather than the login
        /// token.
        /// </summary>
        public void DecideNucleiVisibility()
        {
            Action<dynamic> asyncCallback = delegate(dynamic dynObj)
            {
               ProcessNucleiResponse(dynObj);
            };

            ServiceManager.Instance.FetchNucleiConfigJSON(
                                LoginVM.Instance.UserName,
                                asyncCallback);
        }

        public void FetchLRSDetails()
        {
            Action<dynamic> asyncCallback = delegate(dynamic dynObj)
            {
                ProcessLRSJSON(dynObj);
            };

            ServiceManager.Instance.FetchLRSDetailsJSON(
                                   LoginVM.Instance.Token,
                                   asyncCallback);
        }

        /// <summary>
        /// Returns without changes when the file is missing, so callers cannot tell "no file" from
        /// "no matching tenant".
        /// </summary>
        public void ReadReaderConfig()
        {
            try
            {

                if (!File.Exists(Config.ReaderConfigFilePath +
                           GlobalConstants.READER_CONFIG_JSON_FILE_NAME))
                {
                 return;
                }
                string sConfigJson = File.ReadAllText(Config.ReaderConfigFilePath +
                          GlobalConstants.READER_CONFIG_JSON_FILE_NAME);

                dynamic dObjectResult = JsonConvert.DeserializeObject(sConfigJson);

                // configReaderJson holds a JSON string, not an object, so its Value is parsed a
                // second time to reach the entries.
                dObjectResult = JsonConvert.DeserializeObject(dObjectResult.configReaderJson.Value);

                dynamic dTenantConfig = null;
                // When there are entries, every entry is searched for the tenant key before any is
                // searched for "default". For example, with [{"default":{...}},{"t1":{...}}] and
                // tenant t1, the second entry is chosen even though a default comes first.
                if (dObjectResult.Count > 0)
                {
                    foreach (dynamic dConfigEntry in dObjectResult)
                    {
                        dTenantConfig = dConfigEntry[Config.Tenant];
                        if (dTenantConfig != null)
                        {
                            break;
                        }
                    }

                    if (dTenantConfig == null)
                    {
                        foreach (dynamic dConfigEntry in dObjectResult)
                        {
                            dTenantConfig = dConfigEntry["default"];
                            if (dTenantConfig != null)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // With no entries, the result is indexed directly by tenant and then by
                    // "default".
                    dTenantConfig = dObjectResult[Config.Tenant];
                    if (dTenantConfig == null)
                    {
                        dTenantConfig = dObjectResult["default"];
                    }
                }

                // If neither key matched, Config is left unchanged.
                if (dTenantConfig != null)
                {
                    //Audio recording
                    Config.UpdateSyncProductResourcesStatus(dTenantConfig.AudioRecording.enabled.Value);
                }
            }
            catch (Exception ex)
            {
                // Missing properties such as configReaderJson or AudioRecording surface here as
                // exceptions and are only logged.
                HandleException.ExceptionLogging(Config.LogFile, "ReaderConfig ==> ReadReaderConfig() ::: " + ex.Message, String.Empty, Config.WriteLog);
            }
        }
        #endregion

        #region Private Methods

        private void ProcessResponse(dynamic objDynamic)
        {
            try
            {
                // The payload sits under an "object" property. Everything after this line,
                // including the save, uses that inner object.
                objDynamic = objDynamic["object"];

                int result;
                // TryParse leaves result at 0 for a non-numeric code, so such a response is
                // ignored. A code of 200 sent as a number or as the string "200" both pass.
                Int32.TryParse(
                   objDynamic.code.ToString(),
                   out result);

                if (result == 200)
                {
                    //create reader config file

                    SaveReaderConfigJSON(objDynamic);
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(
                                      Config.LogFile,
                                      "ReaderConfig ==> ProcessResponse() ::: " + ex.Message,
                                      String.Empty,
                                      Config.WriteLog);
            }
        }

        private void ProcessNucleiResponse(dynamic objDynamic)
        {
            try
            {
                objDynamic = objDynamic["object"];

                int result;
                Int32.TryParse(objDynamic.code.ToString(), out result);


                if (result == 200)
                {
                    // The flag is read from NucleiVisibility.visibilty, spelled as the response
                    // provides it.
                    UpdateReaderConfigJson(objDynamic, objDynamic.NucleiVisibility.visibilty.Value);
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(
                                      Config.LogFile,
                                      "ReaderConfig ==> ProcessResponse() ::: " + ex.Message,
                                      String.Empty,
                                      Config.WriteLog);
            }
        }

        private void ProcessLRSJSON(dynamic objDynamic)
        {
            try
            {
                // Unlike the other handlers, the code is read at the top level and not under
                // "object".
                if (objDynamic.code.Value == 200)
                {
                    LRSCOnfig = JsonConvert.SerializeObject(objDynamic);
                }
                else
                    return;
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(
                                      Config.LogFile,
                                      "ReaderConfig ==> ProcessLRSJSON() ::: " + ex.Message,
                                      String.Empty,
                                      Config.WriteLog);
            }
        }

        private void UpdateReaderConfigJson(dynamic objDynamic, bool visibility)
        {
            try{
                // The in-memory flag is set before the file check, so it changes even when no
                // config file exists yet.
                Config.NucleiBundleAccess = visibility;

                if (File.Exists(Config.ReaderConfigFilePath +
                           GlobalConstants.READER_CONFIG_JSON_FILE_NAME))
                {
                    string sConfigJson = File.ReadAllText(Config.ReaderConfigFilePath +
                              GlobalConstants.READER_CONFIG_JSON_FILE_NAME);
                    dynamic newObj = JsonConvert.DeserializeObject(sConfigJson);

                    dynamic dynamicResult = JsonConvert.DeserializeObject(newObj.configReaderJson.Value);

                    // Only the first entry is changed, which assumes the inner JSON is an array.
                    // magic.Collaboration.enabled must exist, or the exception is logged and the
                    // file is left as it was.
                    dynamicResult[0].magic.Collaboration.enabled.Value = visibility;
                    
                    // The edited entries are stored back as a string so that the file keeps its
                    // nested-string shape.
                    newObj.configReaderJson.Value = JsonConvert.SerializeObject(dynamicResult);

                    // The file is deleted and then recreated. A failure between these two steps
                    // leaves no config file on disk.
                    File.Delete(Config.ReaderConfigFilePath +
                        GlobalConstants.READER_CONFIG_JSON_FILE_NAME);

                    using (FileStream fs = File.Create(Config.ReaderConfigFilePath +
                            GlobalConstants.READER_CONFIG_JSON_FILE_NAME))
                    {
                        // Add some text to file
                        Byte[] text = new UTF8Encoding(true).GetBytes(newObj.ToString());
                        fs.Write(text, 0, text.Length);
                        fs.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(
                                      Config.LogFile,
                                      "ReaderConfig ==> UpdateReaderConfigJson() ::: " + ex.Message,
                                      String.Empty,
                                      Config.WriteLog);
            }
        
        }
        /// <summary>
        /// Has no catch of its own, so I/O failures here and in ReadReaderConfig's setup propagate
        /// to ProcessResponse, which logs them.
        /// </summary>
        private void SaveReaderConfigJSON(dynamic objDynamic)
        {
            // Creates the directory first, because File.Create fails if the folder is missing.
            if (!Directory.Exists(Config.ReaderConfigFilePath))
            {
                Directory.CreateDirectory(Config.ReaderConfigFilePath);
            }
            if (File.Exists(Config.ReaderConfigFilePath +
                    GlobalConstants.READER_CONFIG_JSON_FILE_NAME))
            {
                File.Delete(Config.ReaderConfigFilePath +
                         GlobalConstants.READER_CONFIG_JSON_FILE_NAME);
            }

            using (FileStream fs = File.Create(Config.ReaderConfigFilePath +
                        GlobalConstants.READER_CONFIG_JSON_FILE_NAME))
            {
                // Add some text to file
                Byte[] text = new UTF8Encoding(true).GetBytes(objDynamic.ToString());
                fs.Write(text, 0, text.Length);
                fs.Close();
            }

            // Reads the file straight back so that the new audio recording setting takes effect as
            // soon as the response is saved.
            ReadReaderConfig();
        }
        #endregion

    }
}
