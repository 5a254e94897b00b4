/*
 * Parses JSON request strings, records which response function should receive replies, and either
 * sends product resources data or passes an audio request to PlayPauseAudio. Each response-method
 * field is set before SendProductResourcesData runs.
 */
using System;

using Newtonsoft.Json;

using evranex.com.magic.config;
using evranex.com.utils;

namespace evranex.com.magic.vm
{
    public partial class ProductResourcesManager
    {
        public void GetProductResourcesData(string strData)
        {
            try
            {
                // Malformed JSON or a missing responseFunction throws here, so the catch logs it
                // and nothing is sent.
                dynamic objJsonData = JsonConvert.DeserializeObject(strData);
                ProductResourcesDataResponseMethod = objJsonData.responseFunction.ToString();
                SendProductResourcesData();
                
            }
            catch (Exception e)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ProductResourcesManager : GetProductResourcesData() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }

        public void GetResourceTypeData(string strData)
        {
            try
            {
                dynamic objJsonData = JsonConvert.DeserializeObject(strData);
                string resourceType = objJsonData.resourceType;
                // Only "1" or "2" updates a method name; other values still send using the earlier
                // names, and a missing resourceType throws on Equals.
                if (resourceType.Equals("1"))
                {
                    ProductResourcesDataResponseMethod = objJsonData.responseFunction.ToString();
                }
                else if(resourceType.Equals("2"))
                {
                    ProductResourcesTeacherSubmissionDataResponseMethod = objJsonData.responseFunction.ToString();
                }
                SendProductResourcesData();
            }
            catch (Exception e)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ProductResourcesManager : GetProductResourcesData() " + e.Message, e.StackTrace, Config.WriteLog);
            }
        }

        public void PlayPauseReplayStopAudio(string strData)
        {
            // Without a try block, bad JSON or missing keys reach the caller.
            dynamic objJsonData = JsonConvert.DeserializeObject(strData);

            _iPlayAudioResourceType = (int)objJsonData.resourceType;
            PlayPauseAudio(objJsonData.file.Value.Replace("file:///", ""), objJsonData.action.Value, objJsonData.responseFunction.Value);
        }
    }
}
