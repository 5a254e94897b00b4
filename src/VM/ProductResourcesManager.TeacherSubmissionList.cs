/*
 * Turns teacher submission rows into ProductResource entries, each paired with its remote audio
 * path, and then hands off to DownloadResources. Each row's local file path is built under
 * Config.ProductSessionDataPath from the product id, user name and audio file name. Rows whose
 * resolved path falls outside that folder are dropped. DownloadResources is called whether or not
 * any rows arrived.
 */
#region

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Windows;
using evranex.com.magic.vo;
using Ionic.Zip;
using NAudio.Wave;
using System.Data.SqlClient;
using evranex.com.magic.config;
using MvvmFoundation.Wpf;

#endregion

namespace evranex.com.magic.vm
{
    public partial class ProductResourcesManager
    {
        #region Methods

        #region Create data lists

        private void CreateProductResourceTeacherSubmissionList(dynamic dynObj)
        {
            //dynObj will be null if there are no teacher submissions, but we still need to go through the motions
            if ( (dynObj == null) || (dynObj.Count == 0) || (dynObj.Count == null) )
            {
                DownloadResources();
                return;
            }

            // The list is cleared first so that entries from an earlier call do not remain.
            _objProductResourcesTeacherSubmissionList.Clear();
            foreach (dynamic row in dynObj)
            {
                var productResource = new ProductResource();
                productResource.FileDownloadPath = row.audioPath.ToString().Trim();
                productResource.FileCheckSum = row.checksum.ToString().Trim();
                productResource.ObjectID = row.object_id.ToString().Trim();
                productResource.HotSpotID = row.hotspotId.ToString().Trim();
                productResource.PageTitle = row.page_title.ToString().Trim();
                productResource.ProductID = row.product_id.ToString().Trim();
                productResource.UserID = row.userName.ToString().Trim();
                productResource.Status = row.status.ToString().Trim();

                string fileName = Path.GetFileName(row.audioPath.ToString());
                // Drops any query string, so "rec.mp3?v=2" becomes "rec.mp3".
                fileName = fileName.Split('?')[0];

                string localPath = Config.ProductSessionDataPath + row.product_id.ToString() + @"\UserData\" + row.userName.ToString() + @"\AudioRecordings\" +
                                   fileName;
                // A row whose combined path resolves outside the session data folder, such as one
                // with a user name containing "..\", is skipped and never added to the list.
                if (!IsInsideFolder(Config.ProductSessionDataPath, localPath))
                {
                    continue;
                }

                productResource.FileLocalPath = localPath;
                
                // The key is the untrimmed audio path, unlike FileDownloadPath, which is trimmed.
                _objProductResourcesTeacherSubmissionList.Add(new KeyValuePair<string, ProductResource>(row.audioPath.ToString(), productResource));
            }
            //Begin processing the list of resources
            DownloadResources();
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator keeps a sibling folder from passing the prefix test: with
            // base C:\Data, the path C:\DataOld\x.mp3 would otherwise match.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #endregion
    }
}
