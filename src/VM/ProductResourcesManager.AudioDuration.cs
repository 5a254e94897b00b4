/*
 * Reads a JSON request naming an audio file, gets the media's duration string from Windows Media
 * Player, converts it to whole seconds and reports it through the
 * InvokeReaderMethodWithProductResourceData event. The reply echoes the request's
 * responseFunction, and any error produces a 404-coded reply instead of an exception.
 */
using System;
using System.Runtime.InteropServices;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using Newtonsoft.Json;
using WMPLib;

namespace evranex.com.magic.vm 
{
    public partial class ProductResourcesManager
    {
        /// <summary>
        /// To find the audio duration
        /// </summary>
        public void FindAudioDuration(string strData)
        {
            int duration = 0;
            WindowsMediaPlayer wmp = null;
            IWMPMedia mediainfo = null;
            bool success=true;
            dynamic deserializedJson=null;
            string audiofilepath = string.Empty;

            try
            {
                deserializedJson = JsonConvert.DeserializeObject(strData);
                string responseFunction = deserializedJson.responseFunction;
                audiofilepath=deserializedJson.file.Value.Replace("file:///", "");
                wmp = new WindowsMediaPlayer();
                mediainfo = wmp.newMedia(audiofilepath);
                string[] arrDurationParts = mediainfo.durationString.ToString().Split(':');
                foreach (string strField in arrDurationParts)
                {
                    // Each colon-separated field is treated as a base-60 digit, so "01:02:03"
                    // gives ((0*60+1)*60+2)*60+3 = 3723 seconds.
                    duration = duration * 60 + Convert.ToInt32(strField);
                }
            }
            catch (Exception e)
            {
                // Parse, COM and number-conversion errors all land here, so only the failure reply
                // is sent.
                success = false;
            }
            finally
            {
                if (wmp != null)
                {
                    // The COM player is released whether or not the lookup succeeded.
                    Marshal.ReleaseComObject(wmp);
                }
                EventHandler<ReaderResponseEventArgs> handler = InvokeReaderMethodWithProductResourceData;
                
                if (null != handler)
                {
                    ReaderResponseEventArgs resEvt = new ReaderResponseEventArgs();
                    
                    if (success)
                    {
                        resEvt.Data = "{\"object\":{\"code\":200,\"diagMessage\":\"Success\"," +"\"duration\":\"" + duration.ToString() +"\"}}";
                    }
                    else
                    {
                        resEvt.Data = "{\"object\":{\"code\":404,\"diagMessage\":\"Failure\"}}";
                    }
                    // If the JSON never parsed, the reply carries a null response function.
                    resEvt.ResponseFunction = null != deserializedJson ? deserializedJson.responseFunction : null;
                    handler(this, resEvt);
                    audiofilepath = string.Empty;
                    deserializedJson = null;
                }
            }
        }       
    }
}
