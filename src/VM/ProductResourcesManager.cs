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
                dynamic _JsonData = JsonConvert.DeserializeObject(strData);
                ProductResourcesDataResponseMethod = _JsonData.responseFunction.ToString();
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
                dynamic _JsonData = JsonConvert.DeserializeObject(strData);
                string resourceType = _JsonData.resourceType;
                if (resourceType.Equals("1"))
                {
                    ProductResourcesDataResponseMethod = _JsonData.responseFunction.ToString();
                }
                else if(resourceType.Equals("2"))
                {
                    ProductResourcesTeacherSubmissionDataResponseMethod = _JsonData.responseFunction.ToString();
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
            dynamic _JsonData = JsonConvert.DeserializeObject(strData);

            _iPlayAudioResourceType = (int)_JsonData.resourceType;
            PlayPauseAudio(_JsonData.file.Value.Replace("file:///", ""), _JsonData.action.Value, _JsonData.responseFunction.Value);
        }
    }
}
