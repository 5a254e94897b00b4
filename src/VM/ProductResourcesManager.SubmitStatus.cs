/*
 * Records the submit status of a hotspot's audio recording and reports the outcome to the reader.
 * The JSON request is parsed, and for resource type 2 the user's recordings folder is scanned for
 * that page title and hotspot's highest-numbered temp take. The take's path is checked to stay
 * inside that folder, and then the status is stored through the database manager. If a handler is
 * attached, the finally block raises InvokeReaderMethodWithProductResourceData with a JSON reply
 * and the caller's responseFunction.
 */
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.interfaces;
using evranex.com.magic.model;
using evranex.com.utils;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace evranex.com.magic.vm
{
    public partial class ProductResourcesManager
    {
        /// <summary>
        /// strData must be JSON with resourceType, pageTitle, hotspotId, objectID, status and
        /// responseFunction; any parse or lookup failure ends in the catch block with blnResult
        /// false.
        /// </summary>
        public void UpdateResourceSubmitStatus(string strData)
        {
            bool blnResult = false;
            int iTakeNumber = 0;
            dynamic objData = null;

            string path = string.Empty;
            string source = string.Empty;

            try
            {
                objData = JsonConvert.DeserializeObject(strData);
                // The folder path ends in a backslash so take file names can be appended directly
                // to it.
                source = Config.ProductSessionDataPath + _objProductViewModel.ID + @"\UserData\" + LoginVM.Instance.UserName + @"\AudioRecordings\";
                if (objData.resourceType.Value.Equals(2))
                {
                    DirectoryInfo di = new DirectoryInfo(source);
                    FileInfo[] files = di.GetFiles();

                    foreach (FileInfo fl in files)
                    {

                        bool isTempFile = Path.GetFileNameWithoutExtension(fl.FullName).Contains("_TempFile_");
                        // For pageTitle "p1" and hotspotId 3, a file "p1-3_TempFile_2.wav" matches
                        // and yields take 2, so the highest take wins; a non-numeric suffix makes
                        // Convert.ToInt32 throw.
                        if (objData.resourceType.Value.Equals(2) && isTempFile && Path.GetFileNameWithoutExtension(fl.FullName).StartsWith(objData.pageTitle.ToString() + "-" + objData.hotspotId.ToString() + "_TempFile_", StringComparison.Ordinal))
                        {
                            iTakeNumber = Math.Max(iTakeNumber, Convert.ToInt32(Path.GetFileNameWithoutExtension(fl.FullName).Substring((objData.pageTitle.ToString() + "-" + objData.hotspotId.ToString() + "_TempFile_").Length)));
                        }
                    }
                    // Zero means no numbered take was found, and throwing turns the reply into
                    // code 202.
                    if (iTakeNumber == 0)
                    {
                        throw new FileNotFoundException("No recording of this hot spot in the recordings folder.");
                    }
                    path = objData.pageTitle.ToString() + "-" + objData.hotspotId.ToString() + "_TempFile_" + (iTakeNumber) + ".wav";
                    if (!IsRecordingPathInsideFolder(source, source + path))
                    {
                        throw new UnauthorizedAccessException("Recording path is outside the recordings folder.");
                    }
                }

                if (objData.resourceType.Value.Equals(2))
                {
                    // blnResult only becomes true here, so other resource types always get the 202
                    // reply.
                    blnResult = DatabaseManager.Instance.UpdateResourceSubmitStatus(LoginVM.Instance.UserName, _objProductViewModel.ID, objData.objectID.ToString(), objData.hotspotId.ToString(), objData.status.ToString());
                }
            }
            catch (Exception ex)
            {
                blnResult = false;
                HandleException.ExceptionLogging(Config.LogFile, "ProductResourcesManager : DeleteResourceFile() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
            finally
            {
                EventHandler<ReaderResponseEventArgs> handler = InvokeReaderMethodWithProductResourceData;
                if (handler != null)
                {
                    ReaderResponseEventArgs @event = new ReaderResponseEventArgs();
                    if (blnResult && objData.resourceType.Value.Equals(2))
                    {
                        // The checksum is the MD5 of the chosen take; user name, audio path and
                        // page title are escaped with JsonConvert.ToString, while objectID,
                        // hotspotId and the product ID are inserted as they are.
                        @event.Data = "{\"object\":{\"code\":200,\"diagMessage\":\"Success\",\"pageLevelResponseSOList\":[{\"userName\":" + JsonConvert.ToString(LoginVM.Instance.UserName) + ",\"checksum\":\"" + CommonUtil.CalculateMd5OfFile(source + path) + "\",\"object_id\":" + objData.objectID.ToString() + ",\"hotspotId\":" + objData.hotspotId.ToString() + ",\"audioPath\":" + JsonConvert.ToString("file:///" + source + path) + ",\"page_title\":" + JsonConvert.ToString(objData.pageTitle.ToString()) + ",\"product_id\":" + _objProductViewModel.ID + "}]}}";
                        // The result is discarded; parsing throws if the built string is not valid
                        // JSON.
                        JsonConvert.DeserializeObject(@event.Data);
                    }
                    else if (!blnResult)
                    {
                        @event.Data = "{\"object\":{\"code\":202,\"diagMessage\":\"Unsaved\"}}";
                    }
                    else
                    {
                        @event.Data = "{\"object\":{\"code\":404,\"diagMessage\":\"Failure\"}}";
                    }
                    // objData stays null when the request failed to parse, so no response function
                    // is passed.
                    @event.ResponseFunction = null != objData ? objData.responseFunction : null;
                    handler(this, @event);

                    objData = null;
                    source = string.Empty;
                }
            }
        }

        /// <summary>
        /// Resolves both paths with Path.GetFullPath, so ".." segments cannot lead outside the
        /// folder.
        /// </summary>
        private static bool IsRecordingPathInsideFolder(string folder, string file)
        {
            string baseFull = Path.GetFullPath(folder);
            // The trailing separator stops a sibling folder such as "AudioRecordings2" from
            // passing the prefix test.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(file).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
