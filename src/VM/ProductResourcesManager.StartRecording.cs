/*
 * Starts a new audio recording take for a resource described by a JSON request. It picks a
 * per-product AudioRecordings folder, with a per-user subfolder when someone is logged in, and
 * scans the existing take files there to find the highest take number. It then builds the next
 * file name, reusing an existing take's extension or falling back to .wav. Recording starts only
 * if that name resolves directly inside the save folder. In every case a success or failure JSON
 * reply is raised through the reader event, carrying the caller's response function.
 */
using evranex.com.magic.config;
using evranex.com.magic.constants;
using evranex.com.magic.events;
using evranex.com.utils;
using Newtonsoft.Json;
using System;
using System.Data.Linq;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Web;
using evranex.Properties;
using evranex.com.magic.vm;
using Ionic.Zip;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Data.Common;
using Microsoft.Win32;
using NAudio.Wave;



namespace evranex.com.magic.vm
{
    public partial class ProductResourcesManager
    {

        /// <summary>
        /// The request must carry resourceType (1 or 2), pageTitle, hotspotId when the type is 2,
        /// and responseFunction.
        /// </summary>
        public void StartRecording(string strData) 
        {
            // The shared take counter is reset here, so numbering is rebuilt from the files on
            // disk on each call and ends holding the take number just assigned.
            _iTakeNumber = 0;
            int iTakeNumber = 0;
            bool bSuccess = false;
            // This is declared outside the try so the finally block can read responseFunction; if
            // parsing throws, it stays null and the reply carries no response function.
            dynamic jSon = null;

            try
            {
                string strExtention = string.Empty;
                jSon = JsonConvert.DeserializeObject(strData);

                string strMediaFilePath = string.Empty;
                string audioFilePath = string.Empty;
                if (Config.ReadOnlyMode)
                {
                    strMediaFilePath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\NFR\";
                }
                else
                {
                    strMediaFilePath = Config.ProductSessionDataPath;
                }

                String strSavePath = String.Empty;

                // With no user name, every recording for the product shares one folder; otherwise
                // each user gets a separate subfolder.
                if (String.IsNullOrEmpty(LoginVM.Instance.UserName))
                {
                    strSavePath = strMediaFilePath + _objProductViewModel.ID + @"\UserData\AudioRecordings\";
                }
                else
                {
                    strSavePath = strMediaFilePath + _objProductViewModel.ID + @"\UserData\" + LoginVM.Instance.UserName + @"\AudioRecordings\";
                }

                if (!Directory.Exists(strSavePath))
                {
                    Directory.CreateDirectory(strSavePath);
                }


                DirectoryInfo directoryInfo = new DirectoryInfo(strSavePath);
                FileInfo[] FileInfoArray = directoryInfo.GetFiles();

                // For example, with type 1, pageTitle "Intro" and files Intro_TempFile_2.wav and
                // Intro_TempFile_5.wav, the counter ends at 5. A matching name whose suffix is not
                // an integer makes Convert.ToInt32 throw, which lands in the catch.
                foreach (FileInfo filesInfo in FileInfoArray)
                {
                    if (jSon.resourceType.Value.Equals(1)
                        && Path.GetFileNameWithoutExtension(filesInfo.FullName).Contains("_TempFile_")
                        && Path.GetFileNameWithoutExtension(filesInfo.FullName).StartsWith(jSon.pageTitle.ToString() + "_TempFile_", StringComparison.Ordinal))
                    {
                        strExtention = Path.GetExtension(filesInfo.FullName);
                        iTakeNumber = Convert.ToInt32(Path.GetFileNameWithoutExtension(filesInfo.FullName).Substring((jSon.pageTitle.ToString() + "_TempFile_").Length));
                        _iTakeNumber = iTakeNumber > _iTakeNumber ? iTakeNumber : _iTakeNumber;
                    }
                    else if (jSon.resourceType.Value.Equals(2)
                        && Path.GetFileNameWithoutExtension(filesInfo.FullName).Contains("_TempFile_")
                        && Path.GetFileNameWithoutExtension(filesInfo.FullName).StartsWith(jSon.pageTitle.ToString() + "-" + jSon.hotspotId.ToString() + "_TempFile_", StringComparison.Ordinal))
                    {
                        strExtention = Path.GetExtension(filesInfo.FullName);
                        iTakeNumber = Convert.ToInt32(Path.GetFileNameWithoutExtension(filesInfo.FullName).Substring((jSon.pageTitle.ToString() + "-" + jSon.hotspotId.ToString() + "_TempFile_").Length));
                        _iTakeNumber = iTakeNumber > _iTakeNumber ? iTakeNumber : _iTakeNumber;
                    }
                }

                // The extension comes from the last matching file enumerated; with no earlier
                // takes, .wav is used.
                strExtention = string.IsNullOrEmpty(strExtention) ? ".wav" : strExtention;
                audioFilePath = string.Empty;

                // The pre-increment makes the new take one above the highest found, so 5 gives
                // Intro_TempFile_6.wav.
                if (jSon.resourceType.Value.Equals(1))
                {
                    audioFilePath = jSon.pageTitle.ToString() + "_TempFile_" + ++(_iTakeNumber) + strExtention;
                }
                else if (jSon.resourceType.Value.Equals(2))
                {
                    audioFilePath = jSon.pageTitle.ToString() + "-" + jSon.hotspotId.ToString() + "_TempFile_" + ++(_iTakeNumber) + strExtention;
                }

                // Title and hotspot id come from the request, so the resolved file's parent is
                // compared with the save folder after trimming trailing separators. A name that
                // climbs or nests elsewhere fails this check. An unknown resourceType leaves the
                // name empty, the parent becomes the folder above, and recording is not started.
                string strFullSaveDir = Path.GetFullPath(strSavePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string strFullAudioPath = Path.GetFullPath(Path.Combine(strFullSaveDir, audioFilePath));
                string strAudioDir = Path.GetDirectoryName(strFullAudioPath);

                if (strAudioDir != null
                    && string.Equals(strAudioDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), strFullSaveDir, StringComparison.OrdinalIgnoreCase))
                {
                    bSuccess = OnStartRecordingAudio(strSavePath, audioFilePath);
                }
                else
                {
                    bSuccess = false;
                }

            }
            catch (Exception ex)
            {
                bSuccess = false;
                // A missing device is recognised only by the exception message starting with the
                // word "BadDeviceId"; every exception is still logged.
                if (ex.Message.Split(' ')[0] == "BadDeviceId")
                {
                    CommonUtil.ShowMessage(Resources.MIC_NOT_DETECTED);
                }
                HandleException.ExceptionLogging(Config.LogFile, "ProductResourcesManager : SyncProductResources() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
            finally
            {
                // The reply is sent from finally, so the caller always gets an answer, including
                // after a failed parse or an exception.
                EventHandler<ReaderResponseEventArgs> handler = InvokeReaderMethodWithProductResourceData;
                if (handler != null)
                {
                    ReaderResponseEventArgs args = new ReaderResponseEventArgs();
                    args.Data = bSuccess ? "{\"object\":{\"code\":200,\"diagMessage\":\"Success\"}}" : "{\"object\":{\"code\":404,\"diagMessage\":\"Failure\"}}";
                    args.ResponseFunction = null != jSon ? jSon.responseFunction : null;
                    handler(this, args);
                }
            }
        }

        
    }
}
