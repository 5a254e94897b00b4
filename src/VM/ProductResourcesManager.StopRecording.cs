/*
 * Finishes an audio recording take. It works out the recordings folder for read-only or per-user
 * mode, stops the wave source, and copies the numbered temporary take over the final page or
 * hotspot file. Outside read-only mode it then updates or inserts database rows. When a handler is
 * attached, it reports a JSON status to InvokeReaderMethodWithProductResourceData. The try block
 * sets isDBUpdated and isFileSaved as it goes, and the finally block picks the response code from
 * whatever values they hold when it runs.
 */
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.utils;
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.Speech.Synthesis;

using System.Windows.Forms;

namespace evranex.com.magic.vm
{
    public partial class ProductResourcesManager
    {
        /// <summary>
        /// Throws unless folder plus file name, once normalized, lands strictly inside the folder.
        /// For example, folder "C:\R\" with name "..\x.wav" resolves to "C:\x.wav", which fails the
        /// StartsWith test. A name such as "" resolves to the folder itself, which fails the
        /// equal-length test.
        /// </summary>
        private static void EnsurePathInFolder(string strFolder, string strFileName)
        {
            string strBase = Path.GetFullPath(strFolder);
            // The trailing separator makes "C:\Rec\" the prefix, so a sibling such as
            // "C:\Rec2\a.wav" cannot pass the StartsWith check.
            if (!strBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                strBase += Path.DirectorySeparatorChar;
            }
            // The name is appended without a separator, so strFolder must already end in one, as
            // both folder paths built in StopRecording do.
            string strFull = Path.GetFullPath(strFolder + strFileName);
            if (!strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase) || strFull.Length == strBase.Length)
            {
                throw new InvalidOperationException("Audio file name resolves outside the recordings folder.");
            }
        }

        public void StopRecording(string strData)
        {
            string strAudioFilePath = string.Empty;
            string strnewAudioFileName = string.Empty;
            string strAudioFileName = string.Empty;
            bool isDBUpdated = false;
            bool isFileSaved = false;
            string strProductResourceDefaultPath = string.Empty;
            // Parsed before the try so that the finally block can read obj. If strData is not
            // valid JSON, the exception escapes here and no response is sent.
            dynamic obj = JsonConvert.DeserializeObject(strData);


            try
            {
                /* Saving the audio file into hard drive */
                obj = JsonConvert.DeserializeObject(strData);

                // Read-only mode uses a shared folder under CommonDocuments with no user segment.
                // Otherwise recordings sit under ProductSessionDataPath, one folder per logged-in
                // user.
                if (true == Config.ReadOnlyMode)
                {
                    strProductResourceDefaultPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\NFR\\";
                    strAudioFilePath = strProductResourceDefaultPath + _objProductViewModel.ID + "\\UserData\\AudioRecordings\\";
                }
                else
                {
                    strProductResourceDefaultPath = Config.ProductSessionDataPath;
                    strAudioFilePath = strProductResourceDefaultPath + _objProductViewModel.ID + "\\UserData\\" + LoginVM.Instance.UserName + "\\AudioRecordings\\";
                }



                // Stops the recording before the take file is checked and copied below.
                this.waveSource_RecordingStopped(null, null);
                // isFileSaved comes from the caller's request, not from the disk, and it decides
                // the 202 "Unsaved" response later.
                isFileSaved = obj.save;
                // resourceType 1 names files after the page alone, and 2 adds the hotspot id. Any
                // other value leaves both names empty. The existence checks then test the folder
                // path itself, so no file is copied, nothing is inserted, and the response is 202
                // or 404.
                if (obj.resourceType.Value.Equals(1))
                {
                    // For example, pageTitle "Intro" with take 3 gives "Intro_TempFile_3.wav" as
                    // the take and "Intro.wav" as the final file.
                    strnewAudioFileName = obj.pageTitle.ToString() + "_TempFile_" + _iTakeNumber + "." + "wav";
                    strAudioFileName = obj.pageTitle.ToString() + "." + "wav";
                    // Both names are checked before anything is deleted or copied.
                    EnsurePathInFolder(strAudioFilePath, strnewAudioFileName);
                    EnsurePathInFolder(strAudioFilePath, strAudioFileName);

                    if (true == Config.ReadOnlyMode)
                    {
                        // Marking the database as updated in read-only mode skips the insert block
                        // below and still allows a success response.
                        isDBUpdated = true;
                    }
                    else
                    {
                        /* Fetch existing Audio - Start */
                        DataSet ds = DatabaseManager.Instance.FetchProductResources(LoginVM.Instance.UserName, _objProductViewModel.ID, obj.objectID.ToString(), obj.pageTitle.ToString(), obj.resourceType.ToString());
                        /* Fetch existing Audio - End */

                        #region Code to update the action type of existing audio records in Database.
                        for (var i = 0; i < ds.Tables["AnnotationFilesData"].Rows.Count; i++)
                        {
                            var actionType = ds.Tables["AnnotationFilesData"].Rows[i]["actionType"].ToString().Trim().ToUpper();
                            var isDirty = ds.Tables["AnnotationFilesData"].Rows[i]["isDirty"].ToString().Trim().ToLower();
                            // Each existing row triggers an update using the request's actionType,
                            // so isDBUpdated holds the result of the last update. With no rows it
                            // stays false, which sends control to the insert below.
                            isDBUpdated = DatabaseManager.Instance.UpdateProductResource(LoginVM.Instance.UserName, _objProductViewModel.ID, obj.objectID.ToString(), obj.pageTitle.ToString(), obj.resourceType.ToString(), obj.actionType.ToString().Trim().ToUpper());
                        }
                        #endregion


                    }
                }
                else if (obj.resourceType.Value.Equals(2))
                {
                    // Content submissions
                    strnewAudioFileName = obj.pageTitle.ToString() + "-" + obj.hotspotId.ToString() + "_TempFile_" + _iTakeNumber + "." + "wav";
                    // For example, "Intro" with hotspot 7 gives "Intro-7.wav".
                    strAudioFileName = obj.pageTitle.ToString() + "-" + obj.hotspotId.ToString() + "." + "wav";
                    EnsurePathInFolder(strAudioFilePath, strnewAudioFileName);
                    EnsurePathInFolder(strAudioFilePath, strAudioFileName);

                    if (true == Config.ReadOnlyMode)
                    {
                        isDBUpdated = true;
                    }
                    else
                    {
                        // Fetch existing content submission
                        DataSet dsTeacherSubmission = DatabaseManager.Instance.FetchProductResourcesTeacherSubmission(LoginVM.Instance.UserName, _objProductViewModel.ID, obj.objectID.ToString(), obj.hotspotId.ToString(), obj.pageTitle.ToString(), obj.resourceType.ToString());
                        for (var i = 0; i < dsTeacherSubmission.Tables["AnnotationFilesDataTeacherSubmission"].Rows.Count; i++)
                        {
                            var actionType = dsTeacherSubmission.Tables["AnnotationFilesDataTeacherSubmission"].Rows[i]["actionType"].ToString().Trim().ToUpper();
                            var isDirty = dsTeacherSubmission.Tables["AnnotationFilesDataTeacherSubmission"].Rows[i]["isDirty"].ToString().Trim().ToLower();
                            // Same pattern as the page-level loop. With zero rows, isDBUpdated
                            // stays false and a new row is inserted below.
                            isDBUpdated = DatabaseManager.Instance.UpdateProductResourceTeacherSubmission(LoginVM.Instance.UserName, _objProductViewModel.ID, obj.objectID.ToString(), obj.hotspotId.ToString(), obj.resourceType.ToString(), obj.actionType.ToString().Trim().ToUpper());
                        }
                    }
                }


                // File.Copy without overwrite throws if the destination exists, so the old final
                // file is removed first.
                if (System.IO.File.Exists(strAudioFilePath + strAudioFileName))
                {
                    System.IO.File.Delete(strAudioFilePath + strAudioFileName);
                }
                if (System.IO.File.Exists(strAudioFilePath + strnewAudioFileName))
                {
                    // The take is copied, not moved, so the temporary file stays, and the success
                    // response points at it.
                    System.IO.File.Copy(strAudioFilePath + strnewAudioFileName, strAudioFilePath + strAudioFileName);
                }



                if (System.IO.File.Exists(strAudioFilePath + strnewAudioFileName))
                {
                    // Inserts only when saving was requested, no existing row was updated, and the
                    // database is in use. The stored path and MD5 are those of the final file, not
                    // the take.
                    if (true == isFileSaved && false == isDBUpdated && false == Config.ReadOnlyMode)
                    {
                        if (obj.resourceType.Value.Equals(1))
                        {
                            DatabaseManager.Instance.InsertProductResourcesData(LoginVM.Instance.UserName, _objProductViewModel.ID, obj.objectID.ToString(), "", obj.pageTitle.ToString(), "", strAudioFilePath + strAudioFileName, CommonUtil.CalculateMd5OfFile(strAudioFilePath + strAudioFileName), obj.actionType.ToString(), obj.resourceType.ToString(), "false");
                        }
                        else if (obj.resourceType.Value.Equals(2))
                        {
                            DatabaseManager.Instance.InsertProductResourcesTeacherSubmissionData(LoginVM.Instance.UserName, _objProductViewModel.ID, obj.objectID.ToString(), obj.hotspotId.ToString(), "", obj.pageTitle.ToString(), "", strAudioFilePath + strAudioFileName, CommonUtil.CalculateMd5OfFile(strAudioFilePath + strAudioFileName), obj.actionType.ToString(), obj.resourceType.ToString(), STR_STATUS_NOT_SUBMIT, "false");
                        }
                        // Set only after an insert call has returned, so an exception inside
                        // either insert leaves it false and the catch keeps it false.
                        isDBUpdated = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the try ends in a 404 "Failure" response, or 202 if saving was
                // not requested.
                isDBUpdated = false;
                HandleException.ExceptionLogging(Config.LogFile, "ProductResourcesManager : StopRecording() " + e.Message, e.StackTrace, Config.WriteLog);
            }
            finally
            {

                if (null != InvokeReaderMethodWithProductResourceData)
                {
                    var event_parameters = new ReaderResponseEventArgs();
                    string createdBy = string.Empty;
                    // In read-only mode the user name is the text "null", which
                    // JsonConvert.ToString emits as a quoted string, not a JSON null.
                    createdBy = Config.ReadOnlyMode ? "null" : LoginVM.Instance.UserName;
                    if (isDBUpdated && isFileSaved && obj.resourceType.Value.Equals(1))
                    {
                        // object_id and product_id are inserted unquoted, so they must already be
                        // valid JSON literals. The text fields go through JsonConvert.ToString,
                        // which quotes and escapes them.
                        event_parameters.Data = "{\"audio\":{\"code\":200,\"diagMessage\":\"Success\",\"pageLevelResponseSOList\":[{\"userName\":" + JsonConvert.ToString(createdBy) + ",\"checksum\":\"" + CommonUtil.CalculateMd5OfFile(strAudioFilePath + strnewAudioFileName) + "\",\"object_id\":" + obj.objectID.ToString() + ",\"audioPath\":" + JsonConvert.ToString("file:///" + strAudioFilePath + strnewAudioFileName) + ",\"page_title\":" + JsonConvert.ToString(obj.pageTitle.ToString()) + ",\"product_id\":" + _objProductViewModel.ID + "}]}}";
                    }
                    else if (isDBUpdated && isFileSaved && obj.resourceType.Value.Equals(2))
                    {
                        event_parameters.Data = "{\"audio\":{\"code\":200,\"diagMessage\":\"Success\",\"pageLevelResponseSOList\":[{\"userName\":" + JsonConvert.ToString(createdBy) + ",\"checksum\":\"" + CommonUtil.CalculateMd5OfFile(strAudioFilePath + strnewAudioFileName) + "\",\"object_id\":" + obj.objectID.ToString() + ",\"hotspotId\":" + obj.hotspotId.ToString() + ",\"audioPath\":" + JsonConvert.ToString("file:///" + strAudioFilePath + strnewAudioFileName) + ",\"page_title\":" + JsonConvert.ToString(obj.pageTitle.ToString()) + ",\"product_id\":" + _objProductViewModel.ID + "}]}}";
                        JsonConvert.DeserializeObject(event_parameters.Data);
                    }
                    else if (!isFileSaved)
                    {
                        // Sent whenever save was false, whatever happened to the database.
                        event_parameters.Data = "{\"audio\":{\"code\":202,\"diagMessage\":\"Unsaved\"}}";
                    }
                    else
                    {
                        // Save was requested but isDBUpdated ended false, or resourceType was
                        // neither 1 nor 2.
                        event_parameters.Data = "{\"audio\":{\"code\":404,\"diagMessage\":\"Failure\"}}";
                    }

                    // The caller's responseFunction is echoed back so the reader can route the
                    // reply.
                    event_parameters.ResponseFunction = obj.responseFunction;

                    InvokeReaderMethodWithProductResourceData(this, event_parameters);

                    // These fields are cleared only when a handler was attached.
                    obj = null;
                    strAudioFilePath = string.Empty;
                    strAudioFileName = string.Empty;
                }


            }
        }
    }
}
