using System.Collections.Generic;
using System.Data;

using evranex.com.magic.vo;

namespace evranex.com.magic.model
{
    /// <summary>Reader annotations (ProductInformation) and audio recordings (AnnotationFilesData*). IsDirty/isDirty "true" means synced
    /// with the server, "false" means a local change waits for upload.</summary>
    public partial class DatabaseManager
    {
        #region Annotations

        /// <summary>Stores an annotation; a row with the same transaction id and user is replaced.</summary>
        public void InsertDataInProductsInfoTable(ProductData objData)
        {
            Run("InsertDataInProductsInfoTable", "INSERT OR REPLACE INTO ProductInformation (TransactionID, LoginID, ProductID, PageNum, DataType, "
                + "CreatedDate, LastModifiedDate, Action, IsDirty, Product_Data) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                objData.TransactionID, objData.LoginID, objData.ProductID, objData.PageNum, objData.DataType, objData.CreatedData,
                objData.LastModifiedDate, objData.Action, objData.IsDirty, objData.Data);
        }

        /// <summary>Stores the reader's change to an annotation.</summary>
        public void UpdateDataInProductsInfoTable(ProductData objData)
        {
            Run("UpdateDataInProductsInfoTable", "UPDATE ProductInformation SET Product_Data = @p2, LastModifiedDate = @p3, Action = @p4, IsDirty = @p5 "
                + "WHERE TransactionID = @p0 AND LoginID = @p1",
                objData.TransactionID, objData.LoginID, objData.Data, objData.LastModifiedDate, objData.Action, objData.IsDirty);
        }

        /// <summary>Table ProductInformation (Product_Data) of the annotations matching the user, product, page and type the reader gives
        /// (an empty value matches all).</summary>
        public DataSet FetchDataFromProductsInfoTable(ProductData objData)
        {
            return Fetch("FetchDataFromProductsInfoTable", "ProductInformation", "SELECT * FROM ProductInformation WHERE "
                + "(IFNULL(@p0, '') = '' OR LoginID = @p0) AND (IFNULL(@p1, '') = '' OR ProductID = @p1) AND "
                + "(IFNULL(@p2, '') = '' OR PageNum = @p2) AND (IFNULL(@p3, '') = '' OR DataType = @p3) ORDER BY rowid",
                objData.LoginID, objData.ProductID, objData.PageNum, objData.DataType);
        }

        /// <summary>Table ProductInformation: the user's unsynced annotations of a product.</summary>
        public DataSet FetchDirtyData(string strUserName, string strProductID)
        {
            return Fetch("FetchDirtyData", "ProductInformation",
                "SELECT * FROM ProductInformation WHERE LoginID = @p0 AND ProductID = @p1 AND IsDirty = 'false' ORDER BY rowid", strUserName, strProductID);
        }

        /// <summary>Table ProductInformation: every unsynced annotation.</summary>
        public DataSet FetchDirtyDataOfAnnotation()
        {
            return Fetch("FetchDirtyDataOfAnnotation", "ProductInformation", "SELECT * FROM ProductInformation WHERE IsDirty = 'false' ORDER BY rowid");
        }

        /// <summary>Marks the annotations the server accepted as synced.</summary>
        public void UpdateDirtyData(List<string> lstTransactionIDs)
        {
            foreach (string strTransactionID in lstTransactionIDs)
                Run("UpdateDirtyData", "UPDATE ProductInformation SET IsDirty = 'true' WHERE TransactionID = @p0", strTransactionID);
        }

        /// <summary>Deletes the user's synced annotations of a product before the server's copies are stored.</summary>
        public void DeleteAllSyncedDataForProduct(string strProductID, string strUserName)
        {
            Run("DeleteAllSyncedDataForProduct", "DELETE FROM ProductInformation WHERE ProductID = @p0 AND LoginID = @p1 AND IsDirty = 'true'",
                strProductID, strUserName);
        }

        #endregion

        #region Audio recordings (page level)

        /// <summary>Table AnnotationFilesData: the user's recording of one page object.</summary>
        public DataSet FetchProductResources(string strUserID, string strProductID, string strObjectID, string strPageTitle, string strResourceType)
        {
            return Fetch("FetchProductResources", "AnnotationFilesData", "SELECT * FROM AnnotationFilesData WHERE userID = @p0 AND productID = @p1 "
                + "AND objectID = @p2 AND pageTitle = @p3 AND resourceType = @p4", strUserID, strProductID, strObjectID, strPageTitle, strResourceType);
        }

        /// <summary>Table AnnotationFilesData: the user's recordings of a product; strIsDirty "false" gives those waiting for upload, "" all.</summary>
        public DataSet FetchProductResourceData(string strProductID, string strUserID, string strIsDirty)
        {
            return Fetch("FetchProductResourceData", "AnnotationFilesData", "SELECT * FROM AnnotationFilesData WHERE productID = @p0 AND userID = @p1 "
                + "AND (@p2 = '' OR isDirty = @p2) ORDER BY rowid", strProductID, strUserID, strIsDirty ?? "");
        }

        /// <summary>Stores a recording (the local path with '/'); a row for the same user, product, object, page and type is replaced.</summary>
        public void InsertProductResourcesData(string strUserID, string strProductID, string strObjectID, string strPageNo, string strPageTitle,
            string strFileServerPath, string strFileLocalPath, string strFileCheckSum, string strActionType, string strResourceType, string strIsDirty)
        {
            Run("InsertProductResourcesData", "INSERT OR REPLACE INTO AnnotationFilesData (userID, productID, objectID, pageTitle, fileServerPath, "
                + "fileLocalPath, fileCheckSum, actionType, resourceType, isDirty) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                strUserID, strProductID, strObjectID, strPageTitle, strFileServerPath, Slashes(strFileLocalPath), strFileCheckSum, strActionType,
                strResourceType, strIsDirty);
        }

        /// <summary>Sets the action of the recording and marks it for upload; false when there is no such row.</summary>
        public bool UpdateProductResource(string strUserID, string strProductID, string strObjectID, string strPageTitle, string strResourceType,
            string strActionType)
        {
            return Run("UpdateProductResource", "UPDATE AnnotationFilesData SET actionType = @p5, isDirty = 'false' WHERE userID = @p0 AND productID = @p1 "
                + "AND objectID = @p2 AND pageTitle = @p3 AND resourceType = @p4",
                strUserID, strProductID, strObjectID, strPageTitle, strResourceType, strActionType) > 0;
        }

        /// <summary>Marks an uploaded recording as synced (unless its action changed meanwhile).</summary>
        public void UpdateOnProductResourceUploaded(string strUserID, string strProductID, string strPageTitle, string strActionType,
            string strResourceType, string strFileLocalPath, string strObjectID)
        {
            Run("UpdateOnProductResourceUploaded", "UPDATE AnnotationFilesData SET isDirty = 'true' WHERE userID = @p0 AND productID = @p1 "
                + "AND pageTitle = @p2 AND actionType = @p3 AND resourceType = @p4 AND objectID = @p5",
                strUserID, strProductID, strPageTitle, strActionType, strResourceType, strObjectID);
        }

        /// <summary>Deletes the recording row. Every form deletes it: (false) the reader deleted an unsynced recording, (true, false) the
        /// server no longer has it, (true, true) it was deleted on the server, (false, true) its file is missing.</summary>
        public bool DeleteProductResource(string strUserID, string strProductID, string strObjectID, string strResourceType, bool bSynced,
            bool bServerDone = false)
        {
            return Run("DeleteProductResource", "DELETE FROM AnnotationFilesData WHERE userID = @p0 AND productID = @p1 AND objectID = @p2 "
                + "AND resourceType = @p3", strUserID, strProductID, strObjectID, strResourceType) > 0;
        }

        #endregion

        #region Audio recordings (teacher submissions)

        /// <summary>Table AnnotationFilesDataTeacherSubmission: the user's submission of one hotspot.</summary>
        public DataSet FetchProductResourcesTeacherSubmission(string strUserID, string strProductID, string strObjectID, string strHotSpotID,
            string strPageTitle, string strResourceType)
        {
            return Fetch("FetchProductResourcesTeacherSubmission", "AnnotationFilesDataTeacherSubmission", "SELECT * FROM AnnotationFilesDataTeacherSubmission "
                + "WHERE userID = @p0 AND productID = @p1 AND objectID = @p2 AND HotSpotID = @p3 AND pageTitle = @p4 AND resourceType = @p5",
                strUserID, strProductID, strObjectID, strHotSpotID, strPageTitle, strResourceType);
        }

        /// <summary>Table AnnotationFilesDataTeacherSubmission: the user's submissions of a product; "false" gives those waiting for upload, "" all.</summary>
        public DataSet FetchProductResourceTeacherSubmissionData(string strProductID, string strUserID, string strIsDirty)
        {
            return Fetch("FetchProductResourceTeacherSubmissionData", "AnnotationFilesDataTeacherSubmission", "SELECT * FROM AnnotationFilesDataTeacherSubmission "
                + "WHERE productID = @p0 AND userID = @p1 AND (@p2 = '' OR isDirty = @p2) ORDER BY rowid", strProductID, strUserID, strIsDirty ?? "");
        }

        /// <summary>Stores a submission (the local path with '/'); a row for the same user, product, object, hotspot and type is replaced.</summary>
        public void InsertProductResourcesTeacherSubmissionData(string strUserID, string strProductID, string strObjectID, string strHotSpotID,
            string strPageNo, string strPageTitle, string strFileServerPath, string strFileLocalPath, string strFileCheckSum, string strActionType,
            string strResourceType, string strStatus, string strIsDirty)
        {
            Run("InsertProductResourcesTeacherSubmissionData", "INSERT OR REPLACE INTO AnnotationFilesDataTeacherSubmission (userID, productID, objectID, "
                + "HotSpotID, pageTitle, fileServerPath, fileLocalPath, fileCheckSum, actionType, resourceType, resourceStatus, isDirty) VALUES "
                + "(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
                strUserID, strProductID, strObjectID, strHotSpotID, strPageTitle, strFileServerPath, Slashes(strFileLocalPath), strFileCheckSum,
                strActionType, strResourceType, strStatus, strIsDirty);
        }

        /// <summary>Sets the action of the submission and marks it for upload; false when there is no such row.</summary>
        public bool UpdateProductResourceTeacherSubmission(string strUserID, string strProductID, string strObjectID, string strHotSpotID,
            string strResourceType, string strActionType)
        {
            return Run("UpdateProductResourceTeacherSubmission", "UPDATE AnnotationFilesDataTeacherSubmission SET actionType = @p5, isDirty = 'false' "
                + "WHERE userID = @p0 AND productID = @p1 AND objectID = @p2 AND HotSpotID = @p3 AND resourceType = @p4",
                strUserID, strProductID, strObjectID, strHotSpotID, strResourceType, strActionType) > 0;
        }

        /// <summary>Sets the submit status (SUBMIT/NOTSUBMIT) and marks the submission for upload; false when there is no such row.</summary>
        public bool UpdateResourceSubmitStatus(string strUserID, string strProductID, string strObjectID, string strHotSpotID, string strStatus)
        {
            return Run("UpdateResourceSubmitStatus", "UPDATE AnnotationFilesDataTeacherSubmission SET resourceStatus = @p4, isDirty = 'false' "
                + "WHERE userID = @p0 AND productID = @p1 AND objectID = @p2 AND HotSpotID = @p3",
                strUserID, strProductID, strObjectID, strHotSpotID, strStatus) > 0;
        }

        /// <summary>Marks an uploaded submission as synced (unless its action changed meanwhile).</summary>
        public void UpdateOnProductResourceTeacherSubmissionUploaded(string strUserID, string strProductID, string strActionType,
            string strResourceType, string strFileLocalPath, string strObjectID, string strHotSpotID)
        {
            Run("UpdateOnProductResourceTeacherSubmissionUploaded", "UPDATE AnnotationFilesDataTeacherSubmission SET isDirty = 'true' "
                + "WHERE userID = @p0 AND productID = @p1 AND actionType = @p2 AND resourceType = @p3 AND objectID = @p4 AND HotSpotID = @p5",
                strUserID, strProductID, strActionType, strResourceType, strObjectID, strHotSpotID);
        }

        /// <summary>Deletes the submission row; every form deletes it (see DeleteProductResource).</summary>
        public bool DeleteProductResourceTeacherSubmission(string strUserID, string strProductID, string strObjectID, string strHotSpotID,
            string strResourceType, bool bSynced, bool bServerDone = false)
        {
            return Run("DeleteProductResourceTeacherSubmission", "DELETE FROM AnnotationFilesDataTeacherSubmission WHERE userID = @p0 AND productID = @p1 "
                + "AND objectID = @p2 AND HotSpotID = @p3 AND resourceType = @p4", strUserID, strProductID, strObjectID, strHotSpotID, strResourceType) > 0;
        }

        private static string Slashes(string strPath)
        {
            return strPath == null ? null : strPath.Replace("\\", "/");
        }

        #endregion
    }
}
