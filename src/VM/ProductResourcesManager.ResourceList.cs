/*
 * Builds the list of audio recordings to download from a dynamic service response. Each entry
 * becomes a ProductResource whose local path sits under the session data folder. The list is
 * cleared first and keyed by the raw audio path. The submit-to-teacher info request goes out
 * whether or not any entries were given.
 */
using System;
using System.Collections.Generic;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.magic.view;
using evranex.com.magic.config;
using System.IO;
using MvvmFoundation.Wpf;
using System.Windows;
using Ionic.Zip;

namespace evranex.com.magic.vm
{
    public partial class ProductResourcesManager
    {
        private void CreateProductResourceList(dynamic dynObj)
        {
            // An empty or null count returns before the list is cleared, so entries from an
            // earlier call remain.
            if (dynObj.Count == 0 || dynObj.Count == null)
            {
                ServiceManager.Instance.GetProductResourcesSubmitToTeacherInfo(_objProductViewModel.ID, LoginVM.Instance.Token, LoginVM.Instance.UserName);
                return;
            }

            _objProductResourcesList.Clear();
            foreach (var productObj in dynObj)
            {
                ProductResource objProductResource = new ProductResource();
                objProductResource.FileDownloadPath = productObj.audioPath.ToString().Trim();
                objProductResource.FileCheckSum = productObj.checksum.ToString().Trim();
                objProductResource.ObjectID = productObj.object_id.ToString().Trim();
                objProductResource.PageTitle = productObj.page_title.ToString().Trim();
                objProductResource.ProductID = productObj.product_id.ToString().Trim();
                objProductResource.UserID = productObj.userName.ToString().Trim();
                string strLocalFileName = Path.GetFileName(productObj.audioPath.ToString());
                // Anything from the first '?' on is dropped, so "rec.mp3?x=1" becomes "rec.mp3".
                strLocalFileName = strLocalFileName.Split('?')[0];
                string strProductFolder = productObj.product_id.ToString();
                string strUserFolder = productObj.userName.ToString();
                // Entries with an unusable product or user folder name are skipped and never added
                // to the list.
                if (!IsSingleFolderName(strProductFolder) || !IsSingleFolderName(strUserFolder))
                {
                    continue;
                }
                // The parts are joined by plain concatenation, so ProductSessionDataPath must
                // already end with a separator.
                objProductResource.FileLocalPath = Config.ProductSessionDataPath + strProductFolder + "\\UserData\\" + strUserFolder + "\\AudioRecordings\\" + strLocalFileName ;
                // The key is the untrimmed path, while FileDownloadPath holds the trimmed one.
                _objProductResourcesList.Add(new KeyValuePair<string, ProductResource>(productObj.audioPath.ToString(), objProductResource));
            }
            ServiceManager.Instance.GetProductResourcesSubmitToTeacherInfo(_objProductViewModel.ID, LoginVM.Instance.Token, LoginVM.Instance.UserName);

        }

        /// <summary>
        /// Accepts only non-empty names other than "." and "..". Names holding invalid file-name
        /// characters are rejected, and on Windows those include path separators.
        /// </summary>
        private static bool IsSingleFolderName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }  
}
