/*
 * Exercises the DatabaseManager singleton directly, on one fresh database per test. The
 * constructor closes any open connections, points Config.DataFolder at a new temporary folder,
 * clears the content securer and opens a connection; Dispose closes everything and deletes that
 * folder. The instance is process-wide, so the order of steps in the constructor matters, and the
 * class joins the "Database" collection so xUnit never runs it beside other classes that use the
 * same instance. Each test chains calls the way the application would, then reads the results back
 * through the Column helper. Two tests add SecurityManager to the path, checking encrypted product
 * metadata and encrypted content files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using csecure.com.security;
using evranex.com.magic;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using Xunit;

namespace Magic.Tests
{
    /// <summary>DatabaseManager as the view models call it; each test on a fresh database file in a temporary folder.</summary>
    [Collection("Database")]
    public class DatabaseManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder; the "N"
        /// format writes the GUID as 32 hex digits without hyphens.
        /// </summary>
        private readonly string _strFolder = Path.Combine(Path.GetTempPath(), "magic-db-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// LibraryJobTests uses this same instance too, so its connection and securer carry over
        /// unless they are reset here.
        /// </summary>
        private readonly DatabaseManager _objDb = DatabaseManager.Instance;

        public DatabaseManagerTests()
        {
            Directory.CreateDirectory(_strFolder);
            // Any connection still open is closed before DataFolder changes, so the OpenConnection
            // below works against a database in this test's folder.
            _objDb.CloseAllConnections();
            Config.DataFolder = _strFolder;
            // Tests start with no content securer. Only the metadata test installs one, and the
            // securer stays on the shared instance, so this reset keeps it from reaching later
            // tests.
            _objDb.SetContentSecurer(null);
            _objDb.OpenConnection();
        }

        public void Dispose()
        {
            _objDb.CloseAllConnections();
            // Connections are closed first so the database file is not held open while the folder,
            // and every file the tests wrote into it, is deleted recursively.
            Directory.Delete(_strFolder, true);
        }

        /// <summary>
        /// Returns one column's values as strings, in row order, with DBNull giving an empty
        /// string. DataSet table lookups and DataRow column lookups fall back to a case-insensitive
        /// match, which is why tests spell the same column as "PRODUCT_ID" and "Product_ID", or
        /// "fileChecksum" and "fileCheckSum".
        /// </summary>
        private static List<string> Column(DataSet objDataSet, string strTable, string strColumn)
        {
            return objDataSet.Tables[strTable].Rows.Cast<DataRow>().Select(r => r[strColumn].ToString()).ToList();
        }

        /// <summary>
        /// Collections are created, checked by name, renamed, filled, moved between and deleted,
        /// all through the manager's own methods.
        /// </summary>
        [Fact]
        public void CollectionsKeepUniqueNamesAndTheirProducts()
        {
            int iScience = _objDb.AddProductCollection("Science");
            int iMath = _objDb.AddProductCollection("Math");
            // New ids are positive and grow, so the second collection's id is above the first's.
            Assert.True(iScience > 0 && iMath > iScience);
            // The name check ignores case: "SCIENCE" matches the stored "Science", while a name
            // never stored does not match.
            Assert.True(_objDb.IsCollectionNameExist("SCIENCE"));
            Assert.False(_objDb.IsCollectionNameExist("History"));

            // Renaming takes (id, new name) pairs; here the Science id now carries "History".
            _objDb.UpdateEditableCollectionItems(new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(iScience, "History") });
            DataSet objCollections = _objDb.FetchAllProductCollections();
            Assert.Equal(new[] { "History", "Math" }, Column(objCollections, "product_collection", "collection_name"));
            Assert.True(Convert.ToBoolean(objCollections.Tables["product_collection"].Rows[0]["Is_Editable"]));
            // The renamed row keeps its original id, which is read back as a short and compared as
            // an int.
            Assert.Equal(iScience, Convert.ToInt16(objCollections.Tables["product_collection"].Rows[0]["collection_id"]));

            _objDb.AddProductsToCollection(new List<string> { "11", "12" }, iScience);
            // Adding product 11 again to the same collection adds no second row, as the single
            // "11" read back below shows.
            _objDb.AddProductsToCollection(new List<string> { "11" }, iScience);
            // Product 12 leaves the first collection and joins the second, so each collection then
            // lists one product.
            _objDb.MoveProductsToNewCollection(new List<string> { "12" }, iScience, iMath);
            Assert.Equal(new[] { "11" }, Column(_objDb.GetProductsForCollection(iScience), "Product_Collection_Details", "PRODUCT_ID"));
            Assert.Equal(new[] { "12" }, Column(_objDb.GetProductsForCollection(iMath), "Product_Collection_Details", "Product_ID"));

            // The delete takes the id as a short. Afterwards the name is gone and no product rows
            // remain for that id, so deleting a collection also drops its product links.
            _objDb.DeleteProductCollection(Convert.ToInt16(iScience));
            Assert.False(_objDb.IsCollectionNameExist("History"));
            Assert.Empty(_objDb.GetProductsForCollection(iScience).Tables["Product_Collection_Details"].Rows);
        }

        /// <summary>
        /// Annotation rows for product 7 move from unsynced to synced, and the synced ones are
        /// cleared once the server's copies are in.
        /// </summary>
        [Fact]
        public void AnnotationsAreDirtyUntilTheServerHasThem()
        {
            // Builds one annotation for product 7, page 3, type 2; the JSON payload carries the
            // transaction id so each row's data can be told apart.
            Func<string, string, string, ProductData> objNote = (strID, strUser, strDirty) => new ProductData
            {
                TransactionID = strID, LoginID = strUser, ProductID = "7", PageNum = "3", DataType = "2", IsDirty = strDirty,
                Data = "{\"transactionId\":\"" + strID + "\"}"
            };
            // In this table, rows stored with IsDirty "false" are the ones not yet on the server:
            // t1, t2 and the other user's b1 are unsynced, while s1 is already synced.
            _objDb.InsertDataInProductsInfoTable(objNote("t1", "ann", "false"));
            _objDb.InsertDataInProductsInfoTable(objNote("t2", "ann", "false"));
            _objDb.InsertDataInProductsInfoTable(objNote("s1", "ann", "true"));
            _objDb.InsertDataInProductsInfoTable(objNote("b1", "bob", "false"));

            // For ann and product 7 only t1 and t2 come back; s1 is left out as synced and b1
            // belongs to another user.
            Assert.Equal(2, _objDb.FetchDirtyData("ann", "7").Tables["ProductInformation"].Rows.Count);
            // Across every user, the three unsynced rows t1, t2 and b1 come back.
            Assert.Equal(3, _objDb.FetchDirtyDataOfAnnotation().Tables["ProductInformation"].Rows.Count);

            // Marking t1 as uploaded leaves t2 as ann's only unsynced row.
            _objDb.UpdateDirtyData(new List<string> { "t1" });
            Assert.Equal(new[] { "{\"transactionId\":\"t2\"}" }, Column(_objDb.FetchDirtyData("ann", "7"), "ProductInformation", "Product_Data"));

            // The server's copies replace only what it already has; the unsynced t2 stays.
            _objDb.DeleteAllSyncedDataForProduct("7", "ann");
            // The lookup is given an empty transaction id and an empty flag yet returns t2, so
            // those fields don't narrow it here; s1 and t1 were removed as synced.
            Assert.Equal(new[] { "t2" }, Column(_objDb.FetchDataFromProductsInfoTable(objNote("", "ann", "")), "ProductInformation", "TransactionID"));

            ProductData objEdit = objNote("t2", "ann", "false");
            objEdit.Data = "{\"edited\":true}";
            // The update rewrites t2's payload in place; the row stays unsynced, so the new data
            // is what FetchDirtyData reports.
            _objDb.UpdateDataInProductsInfoTable(objEdit);
            Assert.Equal(new[] { "{\"edited\":true}" }, Column(_objDb.FetchDirtyData("ann", "7"), "ProductInformation", "Product_Data"));
        }

        /// <summary>
        /// One page recording goes through recording, upload, re-recording, download and deletion,
        /// tracked by its pending flag and its action type.
        /// </summary>
        [Fact]
        public void PageRecordingsFollowRecordUploadAndDelete()
        {
            // A new local recording is stored as unsynced ("false"), with action INSERT and
            // checksum md5a.
            _objDb.InsertProductResourcesData("ann", "7", "40", "", "p1", "", @"C:\rec\7\p1.wav", "md5a", "INSERT", "1", "false");
            DataSet objPending = _objDb.FetchProductResourceData("7", "ann", "false");
            // The Windows path comes back with forward slashes, so separators are normalised on
            // insert; the later calls therefore pass the forward-slash form.
            Assert.Equal(new[] { "C:/rec/7/p1.wav" }, Column(objPending, "AnnotationFilesData", "fileLocalPath"));
            Assert.Equal("md5a", objPending.Tables["AnnotationFilesData"].Rows[0]["fileChecksum"].ToString());

            // Reporting the upload of that path takes the row out of the pending list and marks it
            // synced, as the next two checks show.
            _objDb.UpdateOnProductResourceUploaded("ann", "7", "p1", "INSERT", "1", "C:/rec/7/p1.wav", "40");
            Assert.Empty(_objDb.FetchProductResourceData("7", "ann", "false").Tables["AnnotationFilesData"].Rows);
            Assert.Equal(new[] { "true" }, Column(_objDb.FetchProductResources("ann", "7", "40", "p1", "1"), "AnnotationFilesData", "isDirty"));

            // Re-recording a synced page marks it for upload again; nothing to update gives false.
            Assert.True(_objDb.UpdateProductResource("ann", "7", "40", "p1", "1", "UPDATE"));
            Assert.False(_objDb.UpdateProductResource("ann", "7", "41", "p1", "1", "UPDATE"));
            // The pending list now carries the page with action UPDATE.
            Assert.Equal(new[] { "UPDATE" }, Column(_objDb.FetchProductResourceData("7", "ann", "false"), "AnnotationFilesData", "actionType"));

            // A download of the same page replaces the row instead of adding one.
            _objDb.InsertProductResourcesData("ann", "7", "40", "", "p1", "http://s/p1.wav", @"C:\rec\7\p1.wav", "md5b", "INSERT", "1", "true");
            // Fetching with an empty flag returns rows whatever their sync state; only one row is
            // there, and it has the downloaded checksum.
            Assert.Equal(new[] { "md5b" }, Column(_objDb.FetchProductResourceData("7", "ann", ""), "AnnotationFilesData", "fileCheckSum"));

            // Both delete forms remove the row.
            Assert.True(_objDb.DeleteProductResource("ann", "7", "40", "1", false));
            // The row is inserted again, with action DELETE, so the second delete form has
            // something to remove.
            _objDb.InsertProductResourcesData("ann", "7", "40", "", "p1", "", @"C:\rec\7\p1.wav", "md5c", "DELETE", "1", "false");
            Assert.True(_objDb.DeleteProductResource("ann", "7", "40", "1", true, true));
            Assert.Empty(_objDb.FetchProductResourceData("7", "ann", "").Tables["AnnotationFilesData"].Rows);
        }

        /// <summary>
        /// A teacher submission, keyed by its hotspot id, moves through a status change, an upload
        /// and a deletion.
        /// </summary>
        [Fact]
        public void TeacherSubmissionsCarryTheirSubmitStatus()
        {
            // Inserted as already synced ("true"), with status NOTSUBMIT, for hotspot 5.
            _objDb.InsertProductResourcesTeacherSubmissionData("ann", "7", "40", "5", "", "p1", "http://s/p1-5.wav", @"C:\rec\p1-5.wav", "md5", "INSERT", "2",
                "NOTSUBMIT", "true");
            Assert.True(_objDb.UpdateResourceSubmitStatus("ann", "7", "40", "5", "SUBMIT"));
            // The row was inserted as synced yet now appears in the pending list, so changing its
            // submit status also marks it for upload.
            DataSet objPending = _objDb.FetchProductResourceTeacherSubmissionData("7", "ann", "false");
            Assert.Equal(new[] { "SUBMIT" }, Column(objPending, "AnnotationFilesDataTeacherSubmission", "resourceStatus"));
            Assert.Equal(new[] { "5" }, Column(objPending, "AnnotationFilesDataTeacherSubmission", "HotSpotID"));

            // Reporting the upload takes it out of the pending list again.
            _objDb.UpdateOnProductResourceTeacherSubmissionUploaded("ann", "7", "INSERT", "2", "C:/rec/p1-5.wav", "40", "5");
            Assert.Empty(_objDb.FetchProductResourceTeacherSubmissionData("7", "ann", "false").Tables["AnnotationFilesDataTeacherSubmission"].Rows);

            Assert.True(_objDb.DeleteProductResourceTeacherSubmission("ann", "7", "40", "5", "2", false));
            // The row is already gone after the previous delete, and this call returns false.
            Assert.False(_objDb.DeleteProductResourceTeacherSubmission("ann", "7", "40", "5", "2", true, false));
        }

        /// <summary>
        /// The applied language is kept as a single row, replaced by deleting before each insert.
        /// </summary>
        [Fact]
        public void AppliedLanguageIsTheLastOneInserted()
        {
            DataSet objNone = _objDb.FetchAppliedLanguage();
            // The table exists in the result even when it has no rows.
            Assert.Empty(objNone.Tables["LanguageApplied"].Rows);

            // Deleting from an empty table is allowed and changes nothing.
            _objDb.DeleteLanguage();
            _objDb.InsertLanguage("de-DE", "German");
            _objDb.DeleteLanguage();
            _objDb.InsertLanguage("fr-FR", "French");

            DataSet objApplied = _objDb.FetchAppliedLanguage();
            // After two delete-then-insert rounds only the last language is stored, so exactly one
            // row comes back.
            Assert.Equal(new[] { "fr-FR" }, Column(objApplied, "LanguageApplied", "Name"));
            Assert.Equal(new[] { "French" }, Column(objApplied, "LanguageApplied", "Language"));
        }

        /// <summary>
        /// Product metadata is written encrypted under the master key, keeps its download state
        /// when a new product list is saved, and is re-encrypted when the key changes.
        /// </summary>
        [Fact]
        public void ProductMetadataIsStoredEncryptedUnderTheMasterKey()
        {
            SecurityManager objSecurer = new SecurityManager(ApplicationSecurityType.AES);
            _objDb.SetContentSecurer(objSecurer);
            // The master key is stored in encrypted form; the securer then takes it from the
            // Crypto table's key column, as it would after a restart.
            _objDb.SaveMasterKey(objSecurer.EncryptKey("key-1"));
            objSecurer.SetMasterKey(_objDb.GetMasterKey().Tables["Crypto"].Rows[0]["key"].ToString(), true);
            Assert.True(objSecurer.IsKeySameAsMasterKey("key-1"));
            Assert.False(objSecurer.IsKeySameAsMasterKey("key-2"));

            Product objProduct = new Product { ID = "42", Name = "Tom's Book", ThumbnailHeight = 120, Key = "content", Type = ProductType.PDF };
            _objDb.SaveProduct(objProduct);
            // First a partial download (500 of 1000) with path "zipped", then the finished size
            // with a null path. The checks below read 1000 and "zipped", so a null path leaves the
            // stored path unchanged.
            _objDb.UpdateIsProductDownloaded("42", "YES", 500, 1000, "zipped");
            _objDb.UpdateIsProductDownloaded("42", "YES", 1000, 1000, null);

            // Decrypts one column of the first product row; product 42 is the only product in the
            // database here.
            Func<string, string> objRead = strColumn => objSecurer.DecryptString(_objDb.FetchAllProducts().Tables["Products"].Rows[0][strColumn].ToString());
            // The product info query takes a comma-separated id list; id 99 is absent, so Single
            // finds the one row.
            DataRow objRow = _objDb.GetProductInfo("42, 99").Tables["Products"].Rows.Cast<DataRow>().Single();
            Assert.Equal("42", objRow["PRODUCTID"].ToString());
            // The id stays readable while the title column holds ciphertext.
            Assert.NotEqual("Tom's Book", objRow["Title"].ToString());
            Assert.Equal("Tom's Book", objRead("Title"));
            Assert.Equal("120", objRead("ThumbnailHeight"));
            // The product type is stored as the enum's integer value, encrypted like the other
            // columns.
            Assert.Equal(((int)ProductType.PDF).ToString(), objRead("ProductType"));
            Assert.Equal("1000", objRead("downloaded"));
            Assert.Equal("zipped", objRead("ProductPath"));

            // A new server list keeps the download state.
            objProduct.Name = "Tom's Second Book";
            _objDb.SaveProduct(objProduct);
            Assert.Equal("Tom's Second Book", objRead("Title"));
            Assert.Equal("zipped", objRead("ProductPath"));

            // A new master key: SecurityVM re-encrypts every product with it; the old key no longer reads them.
            objProduct.ProductPath = "zipped";
            objProduct.DownloadedSize = 1000;
            // The title's ciphertext under the old key is kept, to show below that the new key
            // cannot read it.
            string strOldTitle = _objDb.FetchAllProducts().Tables["Products"].Rows[0]["Title"].ToString();
            // The new master key is set before the update, so the update writes every column under
            // key-2.
            objSecurer.SetMasterKey(objSecurer.EncryptKey("key-2"), true);
            _objDb.UpdateSecureProductMetaData(objProduct);
            Assert.Equal("Tom's Second Book", objRead("Title"));
            // A wrong key either throws or yields other text; Decrypts turns the throw into null,
            // so both cases count as unreadable.
            Assert.NotEqual("Tom's Second Book", Decrypts(objSecurer, strOldTitle));
        }

        /// <summary>
        /// Returns the decrypted text, or null when decryption throws CryptographicException; any
        /// other exception passes through.
        /// </summary>
        private static string Decrypts(SecurityManager objSecurer, string strData)
        {
            try
            {
                return objSecurer.DecryptString(strData);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// A content file encrypted with one product key decrypts to the same bytes only with that
        /// key.
        /// </summary>
        [Fact]
        public void ContentFilesNeedTheProductKey()
        {
            SecurityManager objSecurer = new SecurityManager(ApplicationSecurityType.AES);
            string strPlain = Path.Combine(_strFolder, "a.ogg"), strEncrypted = Path.Combine(_strFolder, "a.enc"), strBack = Path.Combine(_strFolder, "b.ogg");
            // Five thousand bytes counting 0 to 255 over and over, so a wrong round trip is easy
            // to see.
            File.WriteAllBytes(strPlain, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());

            objSecurer.EncryptFile(strPlain, strEncrypted, "product-key");
            // Past its first 16 bytes, the encrypted file must not start with the plain bytes.
            Assert.NotEqual(File.ReadAllBytes(strPlain).Take(64), File.ReadAllBytes(strEncrypted).Skip(16).Take(64));
            objSecurer.DeccryptFile(strEncrypted, strBack, "product-key");
            Assert.Equal(File.ReadAllBytes(strPlain), File.ReadAllBytes(strBack));

            // A wrong key may throw or may write other bytes; either way the content counts as
            // unreadable.
            bool bReadable;
            try
            {
                objSecurer.DeccryptFile(strEncrypted, strBack, "other-key");
                bReadable = File.ReadAllBytes(strBack).SequenceEqual(File.ReadAllBytes(strPlain));
            }
            catch (CryptographicException)
            {
                bReadable = false;
            }
            Assert.False(bReadable);

            // SecurityVM.CreateDecryptedFile (PDF, video, audio, book): a failed decryption leaves no partial file for the next opening.
            TestSupport.NoContext();
            string strSource = Path.Combine(_strFolder, Guid.NewGuid().ToString("N") + ".ogg");
            File.Copy(strEncrypted, strSource);
            // The wrong key runs first, and its result is ignored.
            evranex.com.magic.vm.SecurityVM.Instance.CreateDecryptedFile(strSource, "other-key");
            // The correct key must still give the plain bytes afterwards, which would not hold if
            // the failed attempt had left a partial file to be opened.
            string strOpened = evranex.com.magic.vm.SecurityVM.Instance.CreateDecryptedFile(strSource, "product-key");
            Assert.Equal(File.ReadAllBytes(strPlain), File.ReadAllBytes(strOpened));
            File.Delete(strOpened);
        }
    }
}
