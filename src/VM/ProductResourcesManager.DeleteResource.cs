/*
 * Deletes a recorded audio resource for the current product and user, then reports success or
 * failure back to the reader as JSON. DeleteResourceFile parses the request, builds the audio
 * folder and file name from the resource type, and updates or removes the matching database
 * records. It deletes the file from disk only when IsPathInsideFolder confirms the path stays
 * inside that folder. A finally block raises InvokeReaderMethodWithProductResourceData with a 200
 * or 404 payload and the caller's responseFunction, even when an exception occurs.
 */
using System;
using System.IO;
using System.Data;
using Newtonsoft.Json;
using evranex.com.magic.model;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.utils;
using Ionic.Zip;

namespace evranex.com.magic.vm
{
    public partial class ProductResourcesManager
    {
        /// <summary>
        /// strData is JSON read dynamically for resourceType, pageTitle, objectID, actionType,
        /// responseFunction and, for type 2, hotspotId; a missing field throws and ends in the
        /// catch block.
        /// </summary>
        public void DeleteResourceFile(string strData)
        {
            String strFilePath = String.Empty;
            bool isSuccess = false;
            dynamic eventData = null;
            String ResourcePath = String.Empty;
            String strAudioFolder = String.Empty;
            try
            {
                eventData = JsonConvert.DeserializeObject(strData);
                // Read-only mode roots resources in the common documents NFR folder instead of the
                // session data path.
                if (Config.ReadOnlyMode)
                {
                    ResourcePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\NFR\";
                }
                else
                {
                    ResourcePath = Config.ProductSessionDataPath;
                }
                if (eventData.resourceType.Value.Equals(1)) //Audio File
                {
                    // With no user name logged in, recordings sit in a shared AudioRecordings
                    // folder rather than a per-user one.
                    if (string.IsNullOrEmpty(LoginVM.Instance.UserName))
                    {
                        strAudioFolder = ResourcePath + _objProductViewModel.ID + @"\UserData\AudioRecordings\";
                    }
                    else
                    {
                        strAudioFolder = ResourcePath + _objProductViewModel.ID + @"\UserData\" + LoginVM.Instance.UserName + @"\AudioRecordings\";
                    }
                    // For example, pageTitle "Intro" gives ...\AudioRecordings\Intro.wav.
                    strFilePath = strAudioFolder + eventData.pageTitle + "." + "wav";
                    // In read-only mode type 1 skips the database and counts as success, but the
                    // file deletion below still runs.
                    if (Config.ReadOnlyMode)
                    {
                        isSuccess = true;
                    }
                    else
                    {
                        //Delete record in DB
                        DataSet objProductResources = DatabaseManager.Instance.FetchProductResources(LoginVM.Instance.UserName, _objProductViewModel.ID, eventData.objectID.ToString(), eventData.pageTitle.ToString(), eventData.resourceType.ToString());

                        // isSuccess keeps the result of the last update or delete call, so it
                        // stays false when there are no rows or every row already has the
                        // requested actionType.
                        for (int i = 0; i < objProductResources.Tables["AnnotationFilesData"].Rows.Count; i++)
                        {
                            var actionType = objProductResources.Tables["AnnotationFilesData"].Rows[i]["actionType"].ToString().Trim().ToUpper();
                            var isDirty = objProductResources.Tables["AnnotationFilesData"].Rows[i]["isDirty"].ToString().Trim().ToLower();

                            // Rows whose stored actionType differs from the request are updated if
                            // dirty and deleted if clean; rows with the same actionType are left
                            // alone.
                            if (!actionType.Equals(eventData.actionType.ToString().Trim().ToUpper()) && isDirty.Equals("true"))
                            {
                                isSuccess = DatabaseManager.Instance.UpdateProductResource(LoginVM.Instance.UserName, _objProductViewModel.ID, eventData.objectID.ToString(), eventData.pageTitle.ToString(), eventData.resourceType.ToString(), eventData.actionType.ToString().Trim().ToUpper());
                            }
                            else if (!actionType.Equals(eventData.actionType.ToString().Trim().ToUpper()) && isDirty.Equals("false"))
                            {
                                isSuccess = DatabaseManager.Instance.DeleteProductResource(LoginVM.Instance.UserName, _objProductViewModel.ID, eventData.objectID.ToString(), eventData.resourceType.ToString(), false);
                            }
                        }
                    }
                }
                else if (eventData.resourceType.Value.Equals(2))
                {
                    if (string.IsNullOrEmpty(LoginVM.Instance.UserName))
                    {
                        strAudioFolder = ResourcePath + _objProductViewModel.ID + @"\UserData\AudioRecordings\";
                    }
                    else
                    {
                        strAudioFolder = ResourcePath + _objProductViewModel.ID + @"\UserData\" + LoginVM.Instance.UserName + @"\AudioRecordings\";
                    }
                    // Teacher submissions add the hotspot id to the name, so pageTitle "Intro" and
                    // hotspotId 3 give Intro-3.wav.
                    strFilePath = strAudioFolder + eventData.pageTitle + "-" + eventData.hotspotId.ToString() + "." + "wav";

                    // This branch has no read-only check, so it always queries the teacher
                    // submission table.
                    DataSet objProductResources = DatabaseManager.Instance.FetchProductResourcesTeacherSubmission(LoginVM.Instance.UserName, _objProductViewModel.ID, eventData.objectID.ToString(), eventData.hotspotId.ToString(), eventData.pageTitle.ToString(), eventData.resourceType.ToString());

                    for (int i = 0; i < objProductResources.Tables["AnnotationFilesDataTeacherSubmission"].Rows.Count; i++)
                    {
                        var actionType = objProductResources.Tables["AnnotationFilesDataTeacherSubmission"].Rows[i]["actionType"].ToString().Trim().ToUpper();
                        var isDirty = objProductResources.Tables["AnnotationFilesDataTeacherSubmission"].Rows[i]["isDirty"].ToString().Trim().ToLower();

                        if (!actionType.Equals(eventData.actionType.ToString().Trim().ToUpper()) && isDirty.Equals("true"))
                        {
                            isSuccess = DatabaseManager.Instance.UpdateProductResourceTeacherSubmission(LoginVM.Instance.UserName, _objProductViewModel.ID, eventData.objectID.ToString(), eventData.hotspotId.ToString(), eventData.resourceType.ToString(), eventData.actionType.ToString().Trim().ToUpper());
                        }
                        else if (!actionType.Equals(eventData.actionType.ToString().Trim().ToUpper()) && isDirty.Equals("false"))
                        {
                            isSuccess = DatabaseManager.Instance.DeleteProductResourceTeacherSubmission(LoginVM.Instance.UserName, _objProductViewModel.ID, eventData.objectID.ToString(), eventData.hotspotId.ToString(), eventData.resourceType.ToString(), false);
                        }
                    }
                }

                // The file is removed whenever it exists inside the folder, whatever isSuccess is;
                // a pageTitle that climbs out with ".." fails the folder check and leaves the file
                // in place.
                if (!String.IsNullOrEmpty(strFilePath) && IsPathInsideFolder(strAudioFolder, strFilePath) && File.Exists(strFilePath))
                {
                    File.Delete(strFilePath);
                    strFilePath = String.Empty;
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a bad JSON field or a failed delete, is logged and
                // reported as a 404 failure.
                isSuccess = false;
                HandleException.ExceptionLogging(Config.LogFile, "ProductResourcesManager : DeleteResourceFile() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
            finally
            {
                // The response goes only to subscribers; with none attached, the outcome is logged
                // at most.
                if (InvokeReaderMethodWithProductResourceData != null)
                {
                    ReaderResponseEventArgs evnt = new ReaderResponseEventArgs();
                    evnt.Data = (isSuccess) ? "{\"object\":{\"code\":200,\"diagMessage\":\"Success\"}}" : "{\"object\":{\"code\":404,\"diagMessage\":\"Failure\"}}";
                    // eventData is still null if deserialization threw, so no response function is
                    // passed back.
                    evnt.ResponseFunction = null != eventData ? eventData.responseFunction : null;
                    InvokeReaderMethodWithProductResourceData(this, evnt);
                }
            }
        }

        private static bool IsPathInsideFolder(string folderPath, string filePath)
        {
            // Appending a separator makes C:\A\Audio\ the prefix, so a file in C:\A\AudioX does
            // not match.
            string fullFolder = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullFile = Path.GetFullPath(filePath);
            // The comparison ignores case, in line with Windows paths.
            return fullFile.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
    }
}
