/*
 * Keeps one user's audio resources for the current product in step across three places: a list of
 * downloadable resources, the local database, and the user's AudioRecordings folder. It then
 * reports those resources as JSON and sends local uploads and deletions to server URLs.
 * DownloadResources prunes stale database rows and files, cuts the lists down to items that still
 * need fetching, and starts one asynchronous download per item. DownloadCompleted counts finished
 * items, and after the last one PrepareJSON builds both payloads and sends them. Upload and delete
 * handlers update the database, then call OnProducteResourceDeletedOrUploaded.
 */
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.utils;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Schema;


namespace evranex.com.magic.vm
{
    public partial class ProductResourcesManager
    {
        #region "Private Method(s)"
        /// <summary>
        /// Entry point of the download pass. The partial class's fields carry state between this
        /// method and the completion handlers: the two source lists, the combined
        /// _objResourcesToDownload list and the _iTotalFilesDownloaded counter.
        /// </summary>
        private void DownloadResources()
        {
            // The counter must be zeroed before any download starts, because DownloadCompleted
            // compares it with the size of _objResourcesToDownload to find out when the last file
            // has finished.
            _iTotalFilesDownloaded = 0;

            // Builds the per-product, per-user AudioRecordings folder from ProductSessionDataPath,
            // the product ID and the user name. It is created here so the folder exists before
            // downloads and the later GetFiles scans in the JSON builders use it.
            if (!Directory.Exists(Config.ProductSessionDataPath + "\\" + _objProductViewModel.ID + "\\UserData\\" + LoginVM.Instance.UserName +
                                                  "\\AudioRecordings"))
            {
                Directory.CreateDirectory(Config.ProductSessionDataPath + "\\" + _objProductViewModel.ID + "\\UserData\\" + LoginVM.Instance.UserName +
                                                  "\\AudioRecordings");
            }
            // Both validations must run before the concatenation below. They delete stale database
            // rows and their files, and they remove up-to-date items from the lists, so only
            // missing or changed resources are downloaded.
            ValidataProductResourcesList();
            ValidataProductResourcesTeacherSubmissionList();

            // Plain resources come first and teacher-submission resources follow.
            // DownloadCompleted later tells them apart by whether HotSpotID is empty.
            _objResourcesToDownload = _objProductResourcesList.Concat(_objProductResourcesTeacherSubmissionList).ToList();

            // Each call starts an asynchronous download and returns at once; results arrive
            // through DownloadCompleted.
            for (int iLoop = 0; iLoop < _objResourcesToDownload.Count; iLoop++)
            {
                DownloadProductResource(_objResourcesToDownload[iLoop].Value.FileDownloadPath, _objResourcesToDownload[iLoop].Value.FileLocalPath,
                    _objResourcesToDownload[iLoop].Value.ProductID.ToString());
            }
            // With nothing to download, no completion event will ever fire, so the JSON is
            // prepared right away. Otherwise the handler for the last finished download calls
            // PrepareJSON.
            if (_objResourcesToDownload.Count == 0)
                PrepareJSON();
        }

        /// <summary>
        /// Reconciles the teacher-submission table with _objProductResourcesTeacherSubmissionList
        /// in two passes over one DataSet fetched at the start. Pass one deletes database rows (and
        /// their local files) that no list item vouches for. Pass two drops list items that are
        /// already present locally with a matching checksum, leaving only items that need
        /// downloading.
        /// </summary>
        private void ValidataProductResourcesTeacherSubmissionList()
        {
            DataSet objDataSet;
            objDataSet = DatabaseManager.Instance.FetchProductResourceTeacherSubmissionData(_objProductViewModel.ID, LoginVM.Instance.UserName, "");
            Boolean match;
            bool matchPageTitle = false;
            bool matchFilePath = false;
            bool matchchecksum = false;
            bool matchIsDirty = false;

            // Pass one: a database row survives only when some list item has the same pageTitle
            // and the same local path, and the row's own isDirty is "true". Any other row is
            // removed.
            for (int irow = 0; irow < objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows.Count; irow++)
            {

                matchPageTitle = false;
                matchFilePath = false;
                matchchecksum = false;
                matchIsDirty = false;
                match = false;
                for (int iprl = 0; iprl < _objProductResourcesTeacherSubmissionList.Count; iprl++)
                {
                    matchPageTitle = objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[irow]["pageTitle"].ToString().Equals(_objProductResourcesTeacherSubmissionList[iprl].Value.PageTitle.ToString());
                    // Local paths are kept in the database with forward slashes, so the list path
                    // has its backslashes turned into forward slashes before the comparison. For
                    // example, C:\a\b.wav is compared as C:/a/b.wav.
                    matchFilePath = objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[irow]["fileLocalPath"].ToString().Equals(_objProductResourcesTeacherSubmissionList[iprl].Value.FileLocalPath.ToString().Replace("\\", "/"));
                    matchchecksum = objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[irow]["fileCheckSum"].ToString().Equals(_objProductResourcesTeacherSubmissionList[iprl].Value.FileCheckSum.ToString());
                    // isDirty is read as text, trimmed and lower-cased, so "True", " true " and
                    // "TRUE" all count as true. Any other value, including empty, counts as false.
                    matchIsDirty = objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[irow]["isDirty"].ToString().Trim().ToLower().Equals("true");
                    if (matchPageTitle)
                    {
                        if (matchFilePath)
                        {
                            if (matchIsDirty)
                            {
                                match = true;
                                break;
                            }

                        }
                    }
                }
                if (!match)
                {
                    // The row is deleted with resource type "2", the teacher-submission type,
                    // together with its objectID and HotSpotID.
                    DatabaseManager.Instance.DeleteProductResourceTeacherSubmission(LoginVM.Instance.UserName, _objProductViewModel.ID, objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[irow]["objectID"].ToString(), objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[irow]["HotSpotID"].ToString(), "2", true, false);
                    try
                    {
                        // Deleting the local file is best effort: any exception is swallowed, so a
                        // missing or locked file does not stop the rest of the rows from being
                        // processed.
                        File.Delete(objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[irow]["fileLocalPath"].ToString());
                    }
                    catch
                    { }
                }
            }
            // Pass two: a list item is up to date when a database row matches its pageTitle and
            // path, the file exists on disk, and the stored checksum equals the item's checksum.
            // Such items are removed so they are not downloaded again.
            for (int iprl = 0; iprl < _objProductResourcesTeacherSubmissionList.Count; iprl++)
            {
                matchPageTitle = false;
                matchFilePath = false;
                matchchecksum = false;
                matchIsDirty = false;
                match = false;
                for (int irow = 0; irow < objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows.Count; irow++)
                {
                    matchPageTitle = objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[irow]["pageTitle"].ToString().Equals(_objProductResourcesTeacherSubmissionList[iprl].Value.PageTitle.ToString());
                    matchFilePath = objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[irow]["fileLocalPath"].ToString().Equals(_objProductResourcesTeacherSubmissionList[iprl].Value.FileLocalPath.ToString().Replace("\\", "/"));
                    matchchecksum = objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[irow]["fileCheckSum"].ToString().Equals(_objProductResourcesTeacherSubmissionList[iprl].Value.FileCheckSum.ToString());
                    if (matchPageTitle)
                    {
                        if (matchFilePath)
                        {
                            if (File.Exists(_objProductResourcesTeacherSubmissionList[iprl].Value.FileLocalPath.ToString()))
                            {
                                if (matchchecksum)
                                {
                                    match = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (match)
                {
                    // Removing an entry shifts the later entries down by one. Stepping iprl back
                    // makes the next iteration look at the entry that moved into this slot. For
                    // example, removing index 2 of 5 means the old index 3 is checked next as
                    // index 2.
                    _objProductResourcesTeacherSubmissionList.Remove(_objProductResourcesTeacherSubmissionList[iprl]);
                    iprl--;
                }

            }

        }

        /// <summary>
        /// Same two-pass reconciliation as the teacher-submission version, but against the
        /// AnnotationFilesData table and _objProductResourcesList, with resource type "1" and no
        /// HotSpotID.
        /// </summary>
        private void ValidataProductResourcesList()
        {
            DataSet objDataSet;
            objDataSet = DatabaseManager.Instance.FetchProductResourceData(_objProductViewModel.ID, LoginVM.Instance.UserName, "");

            Boolean match;

            bool matchPageTitle = false;
            bool matchFilePath = false;
            bool matchchecksum = false;
            bool matchIsDirty = false;
            // Pass one keeps a database row only if a list item matches its pageTitle and
            // slash-normalised local path and the row's isDirty text is "true". Every other row is
            // deleted together with its file.
            for (int irow = 0; irow < objDataSet.Tables["AnnotationFilesData"].Rows.Count; irow++)
            {
                matchPageTitle = false;
                matchFilePath = false;
                matchchecksum = false;
                matchIsDirty = false;

                match = false;
                for (int iprl = 0; iprl < _objProductResourcesList.Count; iprl++)
                {
                    matchPageTitle = objDataSet.Tables["AnnotationFilesData"].Rows[irow]["pageTitle"].ToString().Equals(_objProductResourcesList[iprl].Value.PageTitle.ToString());
                    matchFilePath = objDataSet.Tables["AnnotationFilesData"].Rows[irow]["fileLocalPath"].ToString().Equals(_objProductResourcesList[iprl].Value.FileLocalPath.ToString().Replace("\\", "/"));
                    matchchecksum = objDataSet.Tables["AnnotationFilesData"].Rows[irow]["fileCheckSum"].ToString().Equals(_objProductResourcesList[iprl].Value.FileCheckSum.ToString());
                    matchIsDirty = objDataSet.Tables["AnnotationFilesData"].Rows[irow]["isDirty"].ToString().Trim().ToLower().Equals("true");
                    if (matchPageTitle)
                    {
                        if (matchFilePath)
                        {
                            if (matchIsDirty)
                            {
                                match = true;
                                break;
                            }

                        }
                    }
                }
                if (!match)
                {
                    // Resource type "1" marks the plain resource table. The trailing true and
                    // false flags are the same ones the teacher-submission pass uses for this kind
                    // of stale-row removal.
                    DatabaseManager.Instance.DeleteProductResource(LoginVM.Instance.UserName, _objProductViewModel.ID, objDataSet.Tables["AnnotationFilesData"].Rows[irow]["objectID"].ToString(), "1", true, false);
                    try
                    {


                        // Failures while deleting the file are ignored, so the database row is
                        // gone even if the file stays on disk.
                        File.Delete(objDataSet.Tables["AnnotationFilesData"].Rows[irow]["fileLocalPath"].ToString());
                    }
                    catch { }

                }
            }
            // Pass two removes list items whose file already exists locally with the checksum
            // recorded in the database. What is left in _objProductResourcesList is exactly what
            // DownloadResources will fetch.
            for (int iprl = 0; iprl < _objProductResourcesList.Count; iprl++)
            {
                matchPageTitle = false;
                matchFilePath = false;
                matchchecksum = false;
                matchIsDirty = false;
                match = false;
                for (int irow = 0; irow < objDataSet.Tables["AnnotationFilesData"].Rows.Count; irow++)
                {
                    matchPageTitle = objDataSet.Tables["AnnotationFilesData"].Rows[irow]["pageTitle"].ToString().Equals(_objProductResourcesList[iprl].Value.PageTitle.ToString());
                    matchFilePath = objDataSet.Tables["AnnotationFilesData"].Rows[irow]["fileLocalPath"].ToString().Equals(_objProductResourcesList[iprl].Value.FileLocalPath.ToString().Replace("\\", "/"));
                    matchchecksum = objDataSet.Tables["AnnotationFilesData"].Rows[irow]["fileCheckSum"].ToString().Equals(_objProductResourcesList[iprl].Value.FileCheckSum.ToString());
                    if (matchPageTitle)
                    {
                        if (matchFilePath)
                        {
                            if (File.Exists(_objProductResourcesList[iprl].Value.FileLocalPath.ToString()))
                            {
                                if (matchchecksum)
                                {
                                    match = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (match)
                {
                    // iprl is decremented after the removal so the item that slid into this index
                    // is not skipped.
                    _objProductResourcesList.Remove(_objProductResourcesList[iprl]);
                    iprl--;
                }
                
            }

        }


        /// <summary>
        /// Starts one download from strURL to strLocation. A fresh DownloadFileAsyncExtended is
        /// used for each call, including retries, and its event handlers are removed in
        /// DownloadCompleted.
        /// </summary>
        private void DownloadProductResource(string strURL,
                                             string strLocation, string strProductID)
        {
            DownloadFileAsyncExtended downloader = new DownloadFileAsyncExtended();
            downloader.DownloadProgressChanged += DownloadProgressChanged;
            downloader.DownloadCompleted += DownloadCompleted;

            // The DownloadParams object is passed as the user token, and both handlers read it
            // back from e.userToken. It carries the URI, the target path and the product ID, which
            // a retry needs to restart the same download.
            DownloadParams param = new DownloadParams();
            param.Uri = new Uri(strURL);
            param.Path = strLocation;
            param.ExtraInfo = strProductID;

            // The downloader is stored in _objWebClients, which keeps a reference to each active
            // downloader.
            _objWebClients.Add(downloader);

            downloader.DowloadFileAsync(strURL, strLocation, param, false, true);
        }

        /// <summary>
        /// Records the latest total and received byte counts on the shared DownloadParams.
        /// DownloadCompleted later compares these two values to judge whether the file arrived in
        /// full.
        /// </summary>
        void DownloadProgressChanged(object sender, FileDownloadProgressChangedEventArgs e)
        {
            try
            {
                DownloadParams param = (DownloadParams)e.userToken;
                param.TotalByte = e.TotalBytesToReceive;
                param.ReceivedByte = e.BytesReceived;
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile,
                    "DownloadProgressChanged() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Handles the end of one download and decides between success, empty file and retry from
        /// the last progress numbers stored on DownloadParams. Every outcome except a retry
        /// advances _iTotalFilesDownloaded. When the counter reaches the list size, the list is
        /// cleared and PrepareJSON runs once.
        /// </summary>
        private void DownloadCompleted(object sender, FileDownloadCompletedEventArgs e)
        {
            try
            {
                DownloadFileAsyncExtended downloader = (DownloadFileAsyncExtended)sender;
                DownloadParams param = (DownloadParams)e.userToken;

                // The handlers are removed from this downloader so it raises no further events
                // here; a retry subscribes a new downloader instead.
                downloader.DownloadProgressChanged -= DownloadProgressChanged;
                downloader.DownloadCompleted -= DownloadCompleted;
                
                // Full download: received equals total and the total is not zero, for example
                // 48000 of 48000 bytes. The file is recorded in the database as an INSERT.
                if (param.ReceivedByte == param.TotalByte && param.TotalByte != 0)
                {
                    // The list entry is found by comparing its download path with the URI's
                    // original string. If nothing matches, Find returns a default pair whose Value
                    // is null, the property access throws, and the catch block still counts the
                    // item.
                    KeyValuePair<string, ProductResource> objItem = _objResourcesToDownload.Find(
                        item => item.Value.FileDownloadPath.ToString() == param.Uri.OriginalString);
                    // An empty HotSpotID sends the entry to the plain resource table as type "1".
                    // Any other value sends it to the teacher-submission table as type "2" with
                    // its hotspot and status.
                    if (String.IsNullOrEmpty(objItem.Value.HotSpotID))
                    {
                        DatabaseManager.Instance.InsertProductResourcesData(objItem.Value.UserID, objItem.Value.ProductID,
                                 objItem.Value.ObjectID, "", objItem.Value.PageTitle,
                                 objItem.Value.FileDownloadPath, objItem.Value.FileLocalPath,
                                 objItem.Value.FileCheckSum, "INSERT", "1", "true");
                    }
                    else
                    {
                        DatabaseManager.Instance.InsertProductResourcesTeacherSubmissionData(objItem.Value.UserID, objItem.Value.ProductID,
                                 objItem.Value.ObjectID, objItem.Value.HotSpotID, "", objItem.Value.PageTitle,
                                 objItem.Value.FileDownloadPath, objItem.Value.FileLocalPath,
                                 objItem.Value.FileCheckSum, "INSERT", "2", objItem.Value.Status, "true");
                    }

                    // The counter is incremented before the comparison. With three downloads, the
                    // third completion makes it 3, which equals Count, so PrepareJSON runs exactly
                    // once.
                    if (_objResourcesToDownload.Count == ++_iTotalFilesDownloaded)
                    {
                        _objResourcesToDownload.Clear();
                        PrepareJSON();
                    }
                }
                else if (param.ReceivedByte == param.TotalByte && param.TotalByte == 0)
                {
                    if (_objResourcesToDownload.Count == ++_iTotalFilesDownloaded)
                    {
                        _objResourcesToDownload.Clear();
                        PrepareJSON();
                    }
                }
                else
                {
                    // Partial result (received differs from total): the same URL, path and product
                    // ID are downloaded again through a new downloader. The counter is not
                    // advanced, so completion waits for the retry.
                    DownloadProductResource(param.Uri.OriginalString, param.Path, param.ExtraInfo);
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile,
                    "ProductResourcesManager : DownloadCompleted() " + ex.Message, ex.StackTrace, Config.WriteLog);
                // Any failure still counts this item, so a single broken download cannot keep
                // PrepareJSON from running after the rest finish.
                if (_objResourcesToDownload.Count == ++_iTotalFilesDownloaded)
                {
                    _objResourcesToDownload.Clear();
                    PrepareJSON();
                }
            }
        }

        /// <summary>
        /// Order matters here: CreateTempFiles runs first, then both builders scan the
        /// AudioRecordings folder for _TempFile_ names, and SendProductResourcesData runs last,
        /// after both JSON strings have been filled.
        /// </summary>
        private void PrepareJSON()
        {
            CreateTempFiles(_objProductViewModel.ID.ToString());
            PrepareProductResourcesJSON();
            PrepareProductResourceTeacherSubmissionJSON();
            SendProductResourcesData();
        }

        /// <summary>
        /// Builds _strProductResourcesData from every AnnotationFilesData row whose actionType is
        /// not DELETE. Each entry's audioPath points at the highest-numbered temp copy of that
        /// page's recording.
        /// </summary>
        private void PrepareProductResourcesJSON()
        {
            int iLastInstanceNo = 0;
            List<Hashtable> lstEntries = new List<Hashtable>();
            try
            {
                string strUserName = LoginVM.Instance.UserName;

                // Unlike the folder path in DownloadResources, this path has no separator added
                // between ProductSessionDataPath and the product ID.
                DirectoryInfo dInfo = new DirectoryInfo(Config.ProductSessionDataPath + _objProductViewModel.ID + "\\UserData\\" + strUserName
                                                        + "\\AudioRecordings\\");
                FileInfo[] Files = dInfo.GetFiles();


                DataSet objDataSet = DatabaseManager.Instance.FetchProductResourceData(_objProductViewModel.ID, strUserName, "");
                for (int iRow = 0; iRow < objDataSet.Tables["AnnotationFilesData"].Rows.Count; iRow++)
                {
                    iLastInstanceNo = 0;
                    // The DELETE comparison ignores case because actionType is upper-cased first.
                    // Rows with any other action, or with an empty action, are included.
                    bool bNotDeleted = !objDataSet.Tables["AnnotationFilesData"].Rows[iRow]["actionType"].ToString().
                                       ToUpper().Equals("DELETE");

                    if (bNotDeleted)
                    {
                        Hashtable objEntry = new Hashtable();
                        // Temp copies are named "<pageTitle>_TempFile_<n>". The number is the text
                        // after the prefix in the file name without its extension.
                        string strTempFilePrefix = objDataSet.Tables["AnnotationFilesData"].Rows[iRow]["pageTitle"].ToString() + "_TempFile_";
                        foreach (FileInfo file in Files)
                        {
                            if (System.IO.Path.GetFileNameWithoutExtension(file.FullName).Contains("_TempFile_") && (System.IO.Path.GetFileNameWithoutExtension(file.FullName).StartsWith(strTempFilePrefix, StringComparison.Ordinal)))
                            {
                                // Keeps the largest n seen. For page "p4" with files
                                // p4_TempFile_1.wav and p4_TempFile_3.wav, n ends as 3. With no
                                // match it stays 0. A suffix that is not an integer makes
                                // Convert.ToInt32 throw, which ends the loop in the catch block.
                                iLastInstanceNo = Math.Max(iLastInstanceNo, Convert.ToInt32(System.IO.Path.GetFileNameWithoutExtension(file.FullName).Substring(strTempFilePrefix.Length)));
                            }
                        }
                        objEntry.Add("audioPath", "file:///" + objDataSet.Tables["AnnotationFilesData"].Rows[iRow]["fileLocalPath"].ToString().Replace("/", "\\").Replace(".wav", "_TempFile_" + iLastInstanceNo + ".wav"));
                        objEntry.Add("checksum", objDataSet.Tables["AnnotationFilesData"].Rows[iRow]["fileChecksum"].ToString());
                        // object_id and product_id are converted to integers, so non-numeric
                        // values throw and send control to the catch block.
                        objEntry.Add("object_id", Convert.ToInt32(objDataSet.Tables["AnnotationFilesData"].Rows[iRow]["objectID"]));
                        objEntry.Add("page_title", objDataSet.Tables["AnnotationFilesData"].Rows[iRow]["pageTitle"].ToString());
                        objEntry.Add("product_id", Convert.ToInt32(objDataSet.Tables["AnnotationFilesData"].Rows[iRow]["productID"]));
                        objEntry.Add("userName", objDataSet.Tables["AnnotationFilesData"].Rows[iRow]["userID"].ToString());
                        lstEntries.Add(objEntry);
                    }
                }
                string strContent = JsonConvert.SerializeObject(lstEntries);
                // The entries are wrapped in a fixed envelope with code 200 and diagMessage
                // Success around pageLevelResponseSOList.
                _strProductResourcesData = "{\"audio\":{\"code\":200,\"diagMessage\":\"Success\",\"pageLevelResponseSOList\":" + strContent + "}}";

            }
            catch (Exception ex)
            {
                // On any exception the same success envelope is still produced, holding the
                // entries gathered before the failure, so SendProductResourcesData always has a
                // string to send.
                _strProductResourcesData = "{\"audio\":{\"code\":200,\"diagMessage\":\"Success\",\"pageLevelResponseSOList\":" + JsonConvert.SerializeObject(lstEntries) + "}}";
                HandleException.ExceptionLogging(Config.LogFile,
                    "ProductResourcesManager : PrepareProductResourcesJSON() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Teacher-submission version of the JSON builder. It reads
        /// AnnotationFilesDataTeacherSubmission, uses "&lt;pageTitle&gt;-&lt;HotSpotID&gt;" as the
        /// temp-file stem, adds hotspotId, resourceName and status, and writes
        /// _strProductResourcesTecherSubmissionData.
        /// </summary>
        private void PrepareProductResourceTeacherSubmissionJSON()
        {
            int iLastInstanceNo = 0;
            List<Hashtable> lstEntries = new List<Hashtable>();
            try
            {
                string strUserName = LoginVM.Instance.UserName;

                DirectoryInfo dInfo = new DirectoryInfo(Config.ProductSessionDataPath + _objProductViewModel.ID + "\\UserData\\" + strUserName
                                                        + "\\AudioRecordings\\");
                FileInfo[] Files = dInfo.GetFiles();


                DataSet objDataSet = DatabaseManager.Instance.FetchProductResourceTeacherSubmissionData(_objProductViewModel.ID, strUserName, "");
                for (int iRow = 0; iRow < objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows.Count; iRow++)
                {
                    iLastInstanceNo = 0;
                    bool bNotDeleted = !objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["actionType"].ToString().
                                       ToUpper().Equals("DELETE");

                    if (bNotDeleted)
                    {
                        Hashtable objEntry = new Hashtable();
                        string strTempFilePrefix;
                        foreach (FileInfo file in Files)
                        {
                            // The prefix depends only on the row, so it has the same value on
                            // every pass through the file loop. For page p4 and hotspot 7 it is
                            // "p4-7_TempFile_".
                            strTempFilePrefix = objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["pageTitle"].ToString() + "-" + objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["HotSpotID"].ToString() + "_TempFile_";
                            if (System.IO.Path.GetFileNameWithoutExtension(file.FullName).Contains("_TempFile_") && (System.IO.Path.GetFileNameWithoutExtension(file.FullName).StartsWith(strTempFilePrefix, StringComparison.Ordinal)))
                            {
                                // The largest numeric suffix wins, as in the plain builder. A
                                // non-integer suffix throws and moves control to the catch block.
                                iLastInstanceNo = Math.Max(iLastInstanceNo, Convert.ToInt32(System.IO.Path.GetFileNameWithoutExtension(file.FullName).Substring(strTempFilePrefix.Length)));
                            }
                        }
                        // ".wav" in the stored path is replaced by "_TempFile_<n>" followed by the
                        // extension of fileLocalPath. For a .wav file this gives the same form as
                        // the plain builder, for example p4-7.wav becomes p4-7_TempFile_2.wav.
                        objEntry.Add("audioPath", "file:///" + objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["fileLocalPath"].ToString().Replace("/", "\\").Replace(".wav", "_TempFile_" + iLastInstanceNo + System.IO.Path.GetExtension(objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["fileLocalPath"].ToString())));
                        objEntry.Add("checksum", objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["fileChecksum"].ToString());
                        // hotspotId is converted to an integer, so a non-numeric HotSpotID throws
                        // and ends the row loop in the catch block.
                        objEntry.Add("hotspotId", Convert.ToInt32(objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["HotSpotID"]));
                        objEntry.Add("object_id", Convert.ToInt32(objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["objectID"]));
                        objEntry.Add("page_title", objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["pageTitle"].ToString());
                        objEntry.Add("product_id", Convert.ToInt32(objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["productID"]));
                        // resourceName is built as pageTitle, a hyphen, HotSpotID and the file's
                        // extension, for example p4-7.wav.
                        objEntry.Add("resourceName", objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["pageTitle"] + "-" + objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["HotSpotID"] + System.IO.Path.GetExtension(objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["fileLocalPath"].ToString()));
                        string status = objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["resourceStatus"].ToString();
                        // An empty resourceStatus falls back to STR_STATUS_NOT_SUBMIT, so every
                        // entry carries a non-empty status.
                        status = string.IsNullOrEmpty(status) ? STR_STATUS_NOT_SUBMIT : status;
                        objEntry.Add("status", status);
                        objEntry.Add("userName", objDataSet.Tables["AnnotationFilesDataTeacherSubmission"].Rows[iRow]["userID"].ToString());
                        lstEntries.Add(objEntry);
                    }
                }
                string strContentTeacherSubmission = JsonConvert.SerializeObject(lstEntries);
                _strProductResourcesTecherSubmissionData = "{\"audio\":{\"code\":200,\"diagMessage\":\"Success\",\"pageLevelResponseSOList\":" + strContentTeacherSubmission + "}}";

            }
            catch (Exception ex)
            {
                // Failures still yield a success envelope holding the entries collected so far,
                // and the exception is logged.
                _strProductResourcesTecherSubmissionData = "{\"audio\":{\"code\":200,\"diagMessage\":\"Success\",\"pageLevelResponseSOList\":" + JsonConvert.SerializeObject(lstEntries) + "}}";
                HandleException.ExceptionLogging(Config.LogFile,
                    "ProductResourcesManager : PrepareProductResourceTeacherSubmissionJSON() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Raises UnblockUI with the given CloseBrowser flag. The handler is copied into a local
        /// variable first, so an unsubscribe between the null check and the call cannot leave a
        /// null delegate.
        /// </summary>
        private void UnblockReaderUI(bool bCloseBrowser)
        {
            EventHandler<MReadBrowserEventArgs> handler = UnblockUI;
            if (handler != null)
            {
                MReadBrowserEventArgs args = new MReadBrowserEventArgs();
                args.CloseBrowser = bCloseBrowser;
                handler(this, args);
            }
        }
        /*for upload*/

        private void OnUploadComplete(object sender, System.EventArgs e)
        {
            // Removing with a new delegate instance works because delegates compare equal by
            // target and method. This detaches both handlers so the finished uploader raises no
            // more events here.
            FileUploader objFileUploader = (FileUploader)sender;
            objFileUploader.UploadComplete -= new System.EventHandler(OnUploadComplete);
            objFileUploader.UploadError -= new System.EventHandler(OnUploadError);
            // The uploader hands back the Hashtable and key given to it in
            // UploadProductResourceOnServer, which is how the resource being uploaded is
            // recovered.
            ProductResource objProductResource = (ProductResource)objFileUploader.Data[objFileUploader.Key];
            // An empty type or type "1" updates the plain resource table by page title. Type "2"
            // updates the teacher-submission table by hotspot. Both pass the local path with
            // forward slashes, the form the database comparisons use.
            if (String.IsNullOrEmpty(objProductResource.ResourceType.ToString()) || objProductResource.ResourceType.Equals("1"))
            {
                DatabaseManager.Instance.UpdateOnProductResourceUploaded(objProductResource.UserID, objProductResource.ProductID,
                                                                        objProductResource.PageTitle, objProductResource.ActionType, objProductResource.ResourceType,
                                                                      objProductResource.FileLocalPath.Replace("\\", "/"), objProductResource.ObjectID.ToString());
            }
            else if (objProductResource.ResourceType.Equals("2"))
            {
                DatabaseManager.Instance.UpdateOnProductResourceTeacherSubmissionUploaded(objProductResource.UserID, objProductResource.ProductID,
                                                                        objProductResource.ActionType, objProductResource.ResourceType,
                                                                      objProductResource.FileLocalPath.Replace("\\", "/"), objProductResource.ObjectID.ToString(), objProductResource.HotSpotID.ToString());
            }
            // OnProducteResourceDeletedOrUploaded is called after every upload outcome, success or
            // error.
            OnProducteResourceDeletedOrUploaded();
        }

        private void OnUploadError(object sender, System.EventArgs e)
        {
            // On error the handlers are detached and no database update is made, so the local
            // record keeps its pending state.
            FileUploader objFileUploader = (FileUploader)sender;
            objFileUploader.UploadComplete -= new System.EventHandler(OnUploadComplete);
            objFileUploader.UploadError -= new System.EventHandler(OnUploadError);
            OnProducteResourceDeletedOrUploaded();
        }


        /*for Delete*/

        private void OnDeleteComplete(object sender, System.EventArgs e)
        {
            try
            {
                // The deleter carries the product, object, hotspot and type it was constructed
                // with in DeleteProductResourceFromServer.
                FileDeleter objFileDeleter = (FileDeleter)sender;
                // An empty HotSpotID or type "1" removes the plain resource row. Otherwise type
                // "2" removes the teacher-submission row for that hotspot.
                if (String.IsNullOrEmpty(objFileDeleter.HotSpotID.ToString()) || objFileDeleter.ResourceType.Equals("1"))
                {
                    DatabaseManager.Instance.DeleteProductResource(LoginVM.Instance.UserName, objFileDeleter.ProductID,
                                                                   objFileDeleter.ObjectID, objFileDeleter.ResourceType, true, true);
                }
                else if (objFileDeleter.ResourceType.Equals("2"))
                {
                    DatabaseManager.Instance.DeleteProductResourceTeacherSubmission(LoginVM.Instance.UserName, objFileDeleter.ProductID,
                                                                   objFileDeleter.ObjectID, objFileDeleter.HotSpotID, objFileDeleter.ResourceType, true, true);

                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile,
                    "ProductResourcesManager : OnDeleteComplete() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
            finally
            {
                // The finally block makes sure OnProducteResourceDeletedOrUploaded runs even when
                // the database delete throws.
                OnProducteResourceDeletedOrUploaded();
            }
        }

        private void OnDeleteError(object sender, System.EventArgs e)
        {
            // A failed server delete changes nothing locally; it only calls
            // OnProducteResourceDeletedOrUploaded.
            OnProducteResourceDeletedOrUploaded();
        }

        private void DeleteProductResourceFromServer(Hashtable objHashTable, string strKey)
        {

            StringBuilder sbURL = null;
            string strFileName = string.Empty;

            // The Hashtable holds ProductResource values by key. The entry is cast directly, so a
            // value of another type throws here.
            ProductResource objProductResource = (ProductResource)objHashTable[strKey];

            if (objProductResource.ResourceType.Equals("1"))
            {
                strFileName = Config.ProductSessionDataPath + objProductResource.ProductID.ToString() + "\\UserData\\" + LoginVM.Instance.UserName
                                           + "\\AudioRecordings\\" + objProductResource.PageTitle.ToString() + ".wav";
                // The delete URL comes from a configuration template whose bracketed placeholders
                // are filled by plain text replacement. Placeholders that are missing from the
                // template are simply left out.
                sbURL = new StringBuilder(Config.ProductResourceDeleteURL);
                sbURL.Replace("[PRODUCTID]", objProductResource.ProductID);
                sbURL.Replace("[OBJECT_ID]", objProductResource.ObjectID);
                sbURL.Replace("[TOKEN]", LoginVM.Instance.Token);
                sbURL.Replace("[PAGE_TITLE]", objProductResource.PageTitle);
                sbURL.Replace("[RESOURCE_TYPE]", objProductResource.ResourceType);
                sbURL.Replace("[ACTION]", objProductResource.ActionType);
                sbURL.Replace("[TOKEN]", LoginVM.Instance.Token);
            }
            else if (objProductResource.ResourceType.Equals("2"))
            {
                strFileName = Config.ProductSessionDataPath + objProductResource.ProductID.ToString() + "\\UserData\\" + LoginVM.Instance.UserName
                                           + "\\AudioRecordings\\" + objProductResource.PageTitle.ToString() + "-" + objProductResource.HotSpotID + ".wav";

                sbURL = new StringBuilder(Config.ProductResourceTeacherSubmissionURL);
                sbURL.Replace("[PRODUCTID]", objProductResource.ProductID);
                sbURL.Replace("[OBJECT_ID]", objProductResource.ObjectID);
                sbURL.Replace("[HOT_SPOT_ID]", objProductResource.HotSpotID);
                sbURL.Replace("[PAGE_TITLE]", objProductResource.PageTitle);
                sbURL.Replace("[RESOURCE_TYPE]", objProductResource.ResourceType);
                sbURL.Replace("[ACTION]", objProductResource.ActionType);
                sbURL.Replace("[TOKEN]", LoginVM.Instance.Token);
            }
            // For a type other than "1" or "2", neither the URL nor the file name is set, so no
            // deleter is created and OnProducteResourceDeletedOrUploaded is not called from this
            // path.
            if (sbURL != null && !string.IsNullOrEmpty(strFileName))
            {
                // Delete completion and failure are reported through DeleteComplete and
                // DeleteError, which are subscribed before DeleteFile starts the request.
                FileDeleter objFileDeleter = new FileDeleter(sbURL.ToString(), objProductResource.ObjectID, objProductResource.HotSpotID, objProductResource.ResourceType, strFileName, objProductResource.ProductID.ToString());
                objFileDeleter.DeleteComplete += new System.EventHandler(OnDeleteComplete);
                objFileDeleter.DeleteError += new System.EventHandler(OnDeleteError);
                objFileDeleter.DeleteFile();
            }
            objProductResource = null;

        }

        /// <summary>
        /// Uploads one ProductResource from the Hashtable to a type-specific URL. If its local file
        /// is missing, the local database row is removed instead and no upload starts.
        /// </summary>
        private void UploadProductResourceOnServer(Hashtable objHashTable, string strKey)
        {
            StringBuilder sbURL = null;
            ProductResource objProductResource = (ProductResource)objHashTable[strKey];
            if (objProductResource.ResourceType.Equals("1"))
            {
                // Only an existing file gets an upload URL. Otherwise sbURL stays null and the
                // block at the end does nothing.
                if (File.Exists(objProductResource.FileLocalPath))
                {
                    sbURL = new StringBuilder(Config.ProductResourceUploadURL);
                    sbURL.Replace("[PRODUCTID]", objProductResource.ProductID);
                    sbURL.Replace("[OBJECT_ID]", objProductResource.ObjectID);
                    sbURL.Replace("[PAGE_TITLE]", objProductResource.PageTitle);
                    sbURL.Replace("[RESOURCE_TYPE]", objProductResource.ResourceType);
                    sbURL.Replace("[ACTION]", objProductResource.ActionType);
                    sbURL.Replace("[TOKEN]", LoginVM.Instance.Token);
                }
                else
                {
                    // With the file gone, the plain resource row is deleted with flags false and
                    // true. No upload event follows, so OnProducteResourceDeletedOrUploaded is not
                    // called for this item.
                    DatabaseManager.Instance.DeleteProductResource(LoginVM.Instance.UserName,
                        _objProductViewModel.ID, objProductResource.ObjectID, objProductResource.ResourceType, false, true);
                }
            }
            else if (objProductResource.ResourceType.Equals("2"))
            {
                if (File.Exists(objProductResource.FileLocalPath))
                {
                    // The teacher-submission template also takes the hotspot ID and the resource
                    // status.
                    sbURL = new StringBuilder(Config.ProductResourceTeacherSubmissionUploadURL);
                    sbURL.Replace("[PRODUCTID]", objProductResource.ProductID);
                    sbURL.Replace("[OBJECT_ID]", objProductResource.ObjectID);
                    sbURL.Replace("[PAGE_TITLE]", objProductResource.PageTitle);
                    sbURL.Replace("[RESOURCE_TYPE]", objProductResource.ResourceType);
                    sbURL.Replace("[ACTION]", objProductResource.ActionType);
                    sbURL.Replace("[TOKEN]", LoginVM.Instance.Token);
                    sbURL.Replace("[HOT_SPOT_ID]", objProductResource.HotSpotID);
                    sbURL.Replace("[STATUS]", objProductResource.Status);
                }
                else
                {
                    // A missing teacher-submission file removes its database row for that hotspot
                    // in the same way, without an upload.
                    DatabaseManager.Instance.DeleteProductResourceTeacherSubmission(LoginVM.Instance.UserName,
                        _objProductViewModel.ID, objProductResource.ObjectID, objProductResource.HotSpotID, objProductResource.ResourceType, false, true);
                }
            }

            if (sbURL != null)
            {
                // The path is converted to backslashes for the file read, and the content type is
                // fixed as audio/x-wav. The Hashtable and key are passed along so OnUploadComplete
                // can recover this resource.
                FileUploader objFileUploader = new FileUploader(sbURL.ToString(), objProductResource.FileLocalPath.Replace("/", "\\"), "audio/x-wav", objHashTable, strKey);
                objFileUploader.UploadComplete += new System.EventHandler(OnUploadComplete);
                objFileUploader.UploadError += new System.EventHandler(OnUploadError);
                objFileUploader.Upload();
            }
            objProductResource = null;

        }

        #endregion
    }
}
