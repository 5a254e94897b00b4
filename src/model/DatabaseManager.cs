/*
 * Keeps the application's local SQLite store behind one lazily created instance, which opens the
 * file and creates any missing tables on first use. Public methods build parameterised SQL and
 * hand it to one of three helpers. Execute lets errors reach the caller, Run logs them and returns
 * -1, and Fetch copies a reader into a DataSet whose single table carries the name callers look
 * up. Every database access holds _objLock. Because C# monitors are re-entrant, nested locking
 * does not deadlock: a public method that locks can call Execute, and CreateCommand can reopen the
 * connection. Product columns pass through Encode, so SetContentSecurer must be called before
 * products are written if they are to be stored encrypted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

using csecure.com.security;
using evranex.com.magic.config;
using evranex.com.magic.vo;
using evranex.com.utils;

namespace evranex.com.magic.model
{
    /// <summary>The local store: SQLite at Config.DatabasePath; every fetch returns a DataSet whose table is named as the callers read it.</summary>
    public partial class DatabaseManager
    {
        #region Schema

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running this batch on each open only adds missing
        /// tables and never alters or clears existing ones. The UNIQUE and PRIMARY KEY clauses are
        /// what the INSERT OR IGNORE and INSERT OR REPLACE statements below depend on.
        /// </summary>
        private const string SCHEMA = @"
CREATE TABLE IF NOT EXISTS Crypto (""key"" TEXT);
CREATE TABLE IF NOT EXISTS Products (PRODUCTID TEXT PRIMARY KEY, Title TEXT, Author TEXT, ListThumbnailPath TEXT, GridThumbnailPath TEXT,
  ThumbnailHeight TEXT, ThumbnailWidth TEXT, MetaData TEXT, ISBN10 TEXT, ISBN13 TEXT, ReadingLevel TEXT, UDID TEXT, ProductServerPath TEXT,
  RenderMetadata TEXT, downloaded TEXT, ProductType TEXT, LaunchToolId TEXT, LaunchToolType TEXT, modified_date TEXT, ProductAuth TEXT,
  SysDate TEXT, SubStartDate TEXT, SubExpiryDate TEXT, ProductPath TEXT, OptionalUpdate TEXT, ForceUpdate TEXT, KeyWords TEXT,
  ResourceType TEXT, IsDownloaded TEXT, TotalSize TEXT, IsUnzipped TEXT, Version TEXT, ReaderThemeID TEXT, ReaderThemeVersion TEXT,
  ThumbnailVersion TEXT, ProductOrder TEXT, Parent TEXT, ProductFilters TEXT);
CREATE TABLE IF NOT EXISTS ReaderThemeInfo (ReaderThemeID TEXT PRIMARY KEY, ReaderThemeVersion TEXT);
CREATE TABLE IF NOT EXISTS product_collection (collection_id INTEGER PRIMARY KEY AUTOINCREMENT, collection_name TEXT NOT NULL,
  Is_Editable INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS Product_Collection_Details (collection_id INTEGER NOT NULL, Product_ID TEXT NOT NULL,
  PRIMARY KEY (collection_id, Product_ID));
CREATE TABLE IF NOT EXISTS LanguageApplied (Name TEXT, Language TEXT);
CREATE TABLE IF NOT EXISTS ProductInformation (TransactionID TEXT, LoginID TEXT, ProductID TEXT, PageNum TEXT, DataType TEXT,
  CreatedDate TEXT, LastModifiedDate TEXT, Action TEXT, IsDirty TEXT, Product_Data TEXT, UNIQUE (TransactionID, LoginID));
CREATE TABLE IF NOT EXISTS TincanTransactions (ID TEXT, Data TEXT, AdditionalInfo TEXT);
CREATE TABLE IF NOT EXISTS AnnotationFilesData (userID TEXT, productID TEXT, objectID TEXT, pageTitle TEXT, fileServerPath TEXT,
  fileLocalPath TEXT, fileCheckSum TEXT, actionType TEXT, resourceType TEXT, isDirty TEXT,
  UNIQUE (userID, productID, objectID, pageTitle, resourceType));
CREATE TABLE IF NOT EXISTS AnnotationFilesDataTeacherSubmission (userID TEXT, productID TEXT, objectID TEXT, HotSpotID TEXT,
  pageTitle TEXT, fileServerPath TEXT, fileLocalPath TEXT, fileCheckSum TEXT, actionType TEXT, resourceType TEXT, resourceStatus TEXT,
  isDirty TEXT, UNIQUE (userID, productID, objectID, HotSpotID, resourceType));";

        #endregion

        #region Fields

        /// <summary>
        /// Created on first access of Instance and kept for the process lifetime.
        /// </summary>
        private static DatabaseManager _objInstance;
        private static readonly object _objInstanceLock = new object();

        /// <summary>
        /// Serialises all use of _objConnection; a single SqliteConnection is shared by every
        /// caller, so commands must not run on it concurrently.
        /// </summary>
        private readonly object _objLock = new object();
        /// <summary>
        /// Null before OpenConnection and after CloseAllConnections; CreateCommand reopens it on
        /// demand.
        /// </summary>
        private SqliteConnection _objConnection;
        /// <summary>
        /// When null, Encode stores values as plain text.
        /// </summary>
        private SecurityManager _objContentSecurer;

        #endregion

        #region Constructor

        private DatabaseManager()
        {
            // Loads the native SQLite provider once, before any connection is created, which is
            // why it sits in the private constructor that Instance runs once.
            SQLitePCL.Batteries.Init();
        }

        /// <summary>The single instance.</summary>
        public static DatabaseManager Instance
        {
            get
            {
                // The lock makes the null check and the assignment one step, so two threads cannot
                // each create an instance.
                lock (_objInstanceLock)
                {
                    if (_objInstance == null)
                        _objInstance = new DatabaseManager();
                    return _objInstance;
                }
            }
        }

        #endregion

        #region Connection

        /// <summary>Opens Config.DatabasePath (created with its folder when missing) and creates the missing tables.</summary>
        public void OpenConnection()
        {
            lock (_objLock)
            {
                try
                {
                    // Makes repeated calls cheap: CreateCommand calls this whenever the connection
                    // is missing or not open.
                    if (_objConnection != null && _objConnection.State == ConnectionState.Open)
                        return;

                    // GetFullPath first, so a bare file name still yields a folder;
                    // CreateDirectory does nothing when the folder already exists.
                    string strFolder = Path.GetDirectoryName(Path.GetFullPath(Config.DatabasePath));
                    Directory.CreateDirectory(strFolder);

                    // With pooling off, Close really releases the file, which lets
                    // CloseAllConnections free it for replacement.
                    _objConnection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Config.DatabasePath, Pooling = false }.ToString());
                    _objConnection.Open();
                    // Runs inside the same lock; Execute takes it again re-entrantly and finds the
                    // connection open, so it does not recurse here.
                    Execute(SCHEMA);
                }
                catch (Exception ex)
                {
                    // Failures are only logged, so the caller learns of them when its own
                    // statement fails afterwards.
                    Log("OpenConnection", ex);
                }
            }
        }

        /// <summary>Closes the database file so that it can be replaced; the next call reopens it.</summary>
        public void CloseAllConnections()
        {
            lock (_objLock)
            {
                // Null check makes a second call a no-op; setting the field to null is what makes
                // the next CreateCommand reopen.
                if (_objConnection != null)
                {
                    _objConnection.Close();
                    _objConnection.Dispose();
                    _objConnection = null;
                }
            }
        }

        /// <summary>Product metadata is stored encrypted through this securer (plain without one).</summary>
        public void SetContentSecurer(SecurityManager objContentSecurer)
        {
            // Not locked; values encoded after this call use the new securer, earlier rows stay as
            // written.
            _objContentSecurer = objContentSecurer;
        }

        /// <summary>The securer SetContentSecurer handed over (null before).</summary>
        public SecurityManager ContentSecurer
        {
            get { return _objContentSecurer; }
        }

        #endregion

        #region Master key

        /// <summary>Table Crypto, column key: the stored (encoded) master key.</summary>
        public DataSet GetMasterKey()
        {
            return Fetch("GetMasterKey", "Crypto", "SELECT \"key\" FROM Crypto");
        }

        /// <summary>Stores the encoded master key; errors go to the caller, which restores the backup.</summary>
        public void SaveMasterKey(string strKey)
        {
            // Both statements run as one command, so the table ends up with exactly one key row
            // whatever it held before.
            Execute("DELETE FROM Crypto; INSERT INTO Crypto (\"key\") VALUES (@p0)", strKey);
        }

        /// <summary>Replaces the encoded master key; errors go to the caller, which restores the backup.</summary>
        public void UpdateMasterKey(string strKey)
        {
            // Zero rows changed means the table is empty, so the key is inserted instead;
            // exceptions from either path reach the caller.
            if (Execute("UPDATE Crypto SET \"key\" = @p0", strKey) == 0)
                SaveMasterKey(strKey);
        }

        #endregion

        #region Products

        /// <summary>Table Products: PRODUCTID in plain text, the other columns SecurityVM reads encrypted.</summary>
        public DataSet FetchAllProducts()
        {
            return Fetch("FetchAllProducts", "Products", "SELECT * FROM Products");
        }

        /// <summary>Table Products (as FetchAllProducts) for the comma separated product ids.</summary>
        public DataSet GetProductInfo(string strProductIDs)
        {
            // Tolerates quoted or spaced ids and empty entries: "'a', b,,c" becomes ["a","b","c"];
            // null gives an empty list.
            string[] arrIDs = (strProductIDs ?? "").Split(',').Select(s => s.Trim(' ', '\'', '"')).Where(s => s.Length > 0).ToArray();
            // One placeholder per id, "@p0,@p1,@p2" for three ids, matching the positions
            // CreateCommand binds.
            string strParams = string.Join(",", arrIDs.Select((s, i) => "@p" + i));
            return Fetch("GetProductInfo", "Products", "SELECT * FROM Products WHERE PRODUCTID IN (" + strParams + ")", arrIDs);
        }

        /// <summary>Stores a product of the user's list: a new one with all its metadata (nothing downloaded), an existing one gets its
        /// metadata updated and keeps its download state (downloaded, ProductPath, modified_date).</summary>
        public void SaveProduct(Product objProduct)
        {
            // The product's own update flags are passed on, and bInsertMissing lets a product not
            // yet stored be inserted.
            WriteProduct("SaveProduct", objProduct, objProduct.OptionalUpdate, objProduct.ForceUpdate, true);
        }

        /// <summary>Updates the metadata of a stored product and its update flags; the download state is kept.</summary>
        public void UpdateProductInfo(Product objProduct, bool bOptionalUpdate, bool bForceUpdate)
        {
            // No insert: an unknown product id changes nothing.
            WriteProduct("UpdateProductInfo", objProduct, bOptionalUpdate, bForceUpdate, false);
        }

        /// <summary>Writes every encrypted column with the current master key (inserts a missing product); errors go to the caller
        /// (SecurityVM restores its backup).</summary>
        public void UpdateSecureProductMetaData(Product objProduct)
        {
            // Uses only the encrypted column set, so unlike WriteProduct it also rewrites
            // downloaded, ProductPath and modified_date from the product object.
            Dictionary<string, object> objColumns = ProductColumns(objProduct);
            // The update and the fallback insert run under one lock, so no other write can slip
            // between the zero-row check and the insert.
            lock (_objLock)
            {
                // Zero rows changed means no row with this PRODUCTID, so the same columns are
                // inserted.
                if (Execute(UpdateSql(objColumns), Values(objProduct.ID, objColumns)) == 0)
                    Execute(InsertSql(objColumns), Values(objProduct.ID, objColumns));
            }
        }

        /// <summary>Removes a product's row.</summary>
        public void DeleteProduct(string strProductID)
        {
            Run("DeleteProduct", "DELETE FROM Products WHERE PRODUCTID = @p0", strProductID);
        }

        /// <summary>Stores the product's content key (ProductAuth).</summary>
        public void UpdateProductEncryptionKey(Product objProduct)
        {
            // Only ProductAuth changes; the key is encoded like the other secured columns.
            Run("UpdateProductEncryptionKey", "UPDATE Products SET ProductAuth = @p1 WHERE PRODUCTID = @p0", objProduct.ID, Encode(objProduct.Key));
        }

        /// <summary>Download state: YES/NO, the bytes received and the total; strProductPath null keeps the stored ProductPath.</summary>
        public void UpdateIsProductDownloaded(string strProductID, string strDownloaded, double dDownloaded, double dTotal, string strProductPath)
        {
            // The ProductPath assignment is added only when a path is given. @p4 is still bound
            // either way, but it is unused when the clause is left out. TotalSize is written with
            // ToString rather than Encode.
            Run("UpdateIsProductDownloaded", "UPDATE Products SET IsDownloaded = @p1, downloaded = @p2, TotalSize = @p3"
                + (strProductPath == null ? "" : ", ProductPath = @p4") + " WHERE PRODUCTID = @p0",
                strProductID, strDownloaded, Encode(dDownloaded), dTotal.ToString(), Encode(strProductPath));
        }

        /// <summary>Extraction state: flag YES or empty, ProductPath archiving, "", unzipped or themed.</summary>
        public void UpdateIsProductUpzipped(string strProductID, string strUnzipped, string strProductPath)
        {
            // IsUnzipped is stored as given, ProductPath through Encode.
            Run("UpdateIsProductUpzipped", "UPDATE Products SET IsUnzipped = @p1, ProductPath = @p2 WHERE PRODUCTID = @p0",
                strProductID, strUnzipped, Encode(strProductPath));
        }

        /// <summary>Stores the date the product was last opened.</summary>
        public void UpdateModifiedDate(string strProductID, string strModifiedDate)
        {
            Run("UpdateModifiedDate", "UPDATE Products SET modified_date = @p1 WHERE PRODUCTID = @p0", strProductID, Encode(strModifiedDate));
        }

        #endregion

        #region Reader themes

        /// <summary>Table ReaderThemeInfo (ReaderThemeID, ReaderThemeVersion) of one theme.</summary>
        public DataSet FetchReaderThemeInfo(string strReaderThemeID)
        {
            return Fetch("FetchReaderThemeInfo", "ReaderThemeInfo", "SELECT * FROM ReaderThemeInfo WHERE ReaderThemeID = @p0", strReaderThemeID);
        }

        /// <summary>Records the installed version of a theme.</summary>
        public void InsertReaderThemeInfo(string strReaderThemeID, string strReaderThemeVersion)
        {
            // ReaderThemeID is the primary key, so recording a theme again replaces its version
            // instead of adding a row.
            Run("InsertReaderThemeInfo", "INSERT OR REPLACE INTO ReaderThemeInfo (ReaderThemeID, ReaderThemeVersion) VALUES (@p0, @p1)",
                strReaderThemeID, strReaderThemeVersion);
        }

        /// <summary>Forgets a theme.</summary>
        public void DeleteReaderTheme(string strReaderThemeID)
        {
            Run("DeleteReaderTheme", "DELETE FROM ReaderThemeInfo WHERE ReaderThemeID = @p0", strReaderThemeID);
        }

        #endregion

        #region Collections

        /// <summary>Table product_collection: collection_id, collection_name, Is_Editable.</summary>
        public DataSet FetchAllProductCollections()
        {
            // Ordered by id, so collections come back in creation order.
            return Fetch("FetchAllProductCollections", "product_collection", "SELECT * FROM product_collection ORDER BY collection_id");
        }

        /// <summary>Adds an editable collection; returns its id, -1 on failure.</summary>
        public int AddProductCollection(string strName)
        {
            try
            {
                lock (_objLock)
                {
                    // Both statements run under one lock, so last_insert_rowid reads the id of
                    // this insert and not one from another thread on the shared connection.
                    Execute("INSERT INTO product_collection (collection_name, Is_Editable) VALUES (@p0, 1)", strName);
                    using (SqliteCommand objCommand = CreateCommand("SELECT last_insert_rowid()", new object[0]))
                        return Convert.ToInt32(objCommand.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                Log("AddProductCollection", ex);
                // Any failure, in the insert or in reading the id, is reported as -1.
                return -1;
            }
        }

        /// <summary>Renames the editable collections (id, new name).</summary>
        public void UpdateEditableCollectionItems(List<KeyValuePair<int, string>> lstCollections)
        {
            // Each rename is a separate statement; one failure is logged and the loop continues.
            // The Is_Editable = 1 condition leaves non-editable collections unchanged.
            foreach (KeyValuePair<int, string> objItem in lstCollections)
                Run("UpdateEditableCollectionItems", "UPDATE product_collection SET collection_name = @p1 WHERE collection_id = @p0 AND Is_Editable = 1",
                    objItem.Key, objItem.Value);
        }

        /// <summary>Deletes a collection and its product list.</summary>
        public void DeleteProductCollection(short iCollectionID)
        {
            // The product links go first, then the collection row; both statements share @p0 and
            // run as one command.
            Run("DeleteProductCollection", "DELETE FROM Product_Collection_Details WHERE collection_id = @p0; "
                + "DELETE FROM product_collection WHERE collection_id = @p0", iCollectionID);
        }

        /// <summary>True when a collection has this name, ignoring case.</summary>
        public bool IsCollectionNameExist(string strName)
        {
            // An error yields an empty table from Fetch, so this answers false when the query
            // fails.
            return Fetch("IsCollectionNameExist", "product_collection",
                "SELECT collection_id FROM product_collection WHERE collection_name = @p0 COLLATE NOCASE", strName).Tables[0].Rows.Count > 0;
        }

        /// <summary>Adds products to a collection (a product already in it stays once).</summary>
        public void AddProductsToCollection(List<string> lstProductIDs, int iCollectionID)
        {
            // The (collection_id, Product_ID) primary key with OR IGNORE makes adding an already
            // present product a no-op.
            foreach (string strProductID in lstProductIDs)
                Run("AddProductsToCollection", "INSERT OR IGNORE INTO Product_Collection_Details (collection_id, Product_ID) VALUES (@p0, @p1)",
                    iCollectionID, strProductID);
        }

        /// <summary>Moves products from one collection to another.</summary>
        public void MoveProductsToNewCollection(List<string> lstProductIDs, int iFromCollectionID, int iToCollectionID)
        {
            // Per product, the link to the source is removed, then one to the target is added. A
            // product already in the target stays there once. With equal ids the product simply
            // stays.
            foreach (string strProductID in lstProductIDs)
                Run("MoveProductsToNewCollection", "DELETE FROM Product_Collection_Details WHERE collection_id = @p0 AND Product_ID = @p2; "
                    + "INSERT OR IGNORE INTO Product_Collection_Details (collection_id, Product_ID) VALUES (@p1, @p2)",
                    iFromCollectionID, iToCollectionID, strProductID);
        }

        /// <summary>Table Product_Collection_Details (collection_id, Product_ID) of one collection.</summary>
        public DataSet GetProductsForCollection(int iCollectionID)
        {
            return Fetch("GetProductsForCollection", "Product_Collection_Details",
                "SELECT * FROM Product_Collection_Details WHERE collection_id = @p0", iCollectionID);
        }

        #endregion

        #region Language

        /// <summary>Table LanguageApplied: Name (culture code) and Language (Languages name).</summary>
        public DataSet FetchAppliedLanguage()
        {
            return Fetch("FetchAppliedLanguage", "LanguageApplied", "SELECT * FROM LanguageApplied");
        }

        /// <summary>Forgets the applied language.</summary>
        public void DeleteLanguage()
        {
            // Called together with InsertLanguage: LanguageApplied has no key, so clearing it
            // first is what keeps a single row.
            Run("DeleteLanguage", "DELETE FROM LanguageApplied");
        }

        /// <summary>Stores the applied language: culture code and Languages name.</summary>
        public void InsertLanguage(string strLanguageCode, string strLanguage)
        {
            Run("InsertLanguage", "INSERT INTO LanguageApplied (Name, Language) VALUES (@p0, @p1)", strLanguageCode, strLanguage);
        }

        #endregion

        #region Analytics

        /// <summary>Stores an xAPI statement until it is sent.</summary>
        public void InsertTincanTransaction(TinCanTransaction objTransaction)
        {
            // Rows have no key, so inserting the same ID twice stores two rows.
            Run("InsertTincanTransaction", "INSERT INTO TincanTransactions (ID, Data, AdditionalInfo) VALUES (@p0, @p1, @p2)",
                objTransaction.ID, objTransaction.Data, objTransaction.AdditionalInfo);
        }

        /// <summary>Table TincanTransactions (ID, Data, AdditionalInfo): the statements not sent yet, oldest first.</summary>
        public DataSet FetchTincanTransactions()
        {
            // Ordering by rowid returns rows in the order they were inserted, as long as none were
            // reused.
            return Fetch("FetchTincanTransactions", "TincanTransactions", "SELECT * FROM TincanTransactions ORDER BY rowid");
        }

        /// <summary>A sent statement is removed from the store.</summary>
        public void UpdateTincanTransactionSynced(string strID)
        {
            // Deletes every row with this ID.
            Run("UpdateTincanTransactionSynced", "DELETE FROM TincanTransactions WHERE ID = @p0", strID);
        }

        #endregion

        #region Helpers

        /// <summary>The encrypted columns (those SecurityVM decrypts) of a product.</summary>
        private Dictionary<string, object> ProductColumns(Product objProduct)
        {
            // Every value goes through Encode, so numbers, enums and bools are stored as their
            // string forms (the product type as its int value) and null as an empty string.
            return new Dictionary<string, object>
            {
                { "Title", Encode(objProduct.Name) }, { "Author", Encode(objProduct.Author) }, { "ListThumbnailPath", Encode(objProduct.ListImagePath) },
                { "GridThumbnailPath", Encode(objProduct.GridImagePath) }, { "ThumbnailHeight", Encode(objProduct.ThumbnailHeight) },
                { "ThumbnailWidth", Encode(objProduct.ThumbnailWidth) }, { "MetaData", Encode(objProduct.Description) },
                { "ISBN10", Encode(objProduct.ISBN10) }, { "ISBN13", Encode(objProduct.ISBN13) }, { "ReadingLevel", Encode(objProduct.ReadingLevel) },
                { "UDID", Encode(objProduct.UDID) }, { "ProductServerPath", Encode(objProduct.ProductServerPath) },
                { "RenderMetadata", Encode(objProduct.RenderMetadata) }, { "downloaded", Encode(objProduct.DownloadedSize) },
                { "ProductType", Encode((int)objProduct.Type) }, { "LaunchToolId", Encode(objProduct.LaunchToolId) },
                { "LaunchToolType", Encode(objProduct.LaunchToolType) }, { "modified_date", Encode(objProduct.ModifiedDate) },
                { "ProductAuth", Encode(objProduct.Key) }, { "SysDate", Encode(objProduct.SysDate) }, { "SubStartDate", Encode(objProduct.SubStartDate) },
                { "SubExpiryDate", Encode(objProduct.SubExpiryDate) }, { "ProductPath", Encode(objProduct.ProductPath) },
                { "OptionalUpdate", Encode(objProduct.OptionalUpdate) }, { "ForceUpdate", Encode(objProduct.ForceUpdate) },
                { "KeyWords", Encode(objProduct.KeyWords) }, { "ResourceType", Encode(objProduct.ResourceType) }
            };
        }

        /// <summary>Metadata from the server: the encrypted columns but the download state, plus the plain columns SecurityVM does not
        /// re-encrypt (Version, ReaderThemeID, ReaderThemeVersion, ThumbnailVersion, ProductOrder, Parent, ProductFilters as JSON).</summary>
        private void WriteProduct(string strMethod, Product objProduct, bool bOptionalUpdate, bool bForceUpdate, bool bInsertMissing)
        {
            try
            {
                Dictionary<string, object> objColumns = ProductColumns(objProduct);
                // Overrides the product's own flags with the ones passed in, so UpdateProductInfo
                // can set them independently.
                objColumns["OptionalUpdate"] = Encode(bOptionalUpdate);
                objColumns["ForceUpdate"] = Encode(bForceUpdate);
                // These columns bypass Encode and are stored as given.
                objColumns["Version"] = objProduct.Version;
                objColumns["ReaderThemeID"] = objProduct.ReaderThemeID;
                objColumns["ReaderThemeVersion"] = objProduct.ReaderThemeVersion;
                objColumns["ThumbnailVersion"] = objProduct.ThumbnailVersion;
                objColumns["ProductOrder"] = objProduct.ProductOrder;
                objColumns["Parent"] = objProduct.Parent;
                // The filter list is kept as a JSON string in one TEXT column.
                objColumns["ProductFilters"] = JsonConvert.SerializeObject(objProduct.ListProductFilters);
                lock (_objLock)
                {
                    // Leaving out downloaded, ProductPath and modified_date is what keeps an
                    // existing row's download state when metadata is refreshed.
                    Dictionary<string, object> objUpdate = objColumns.Where(c => c.Key != "downloaded" && c.Key != "ProductPath" && c.Key != "modified_date")
                        .ToDictionary(c => c.Key, c => c.Value);
                    // Only a zero-row update on an insert-allowed path creates the row. A stored
                    // product, or a missing one with bInsertMissing false, stops here.
                    if (Execute(UpdateSql(objUpdate), Values(objProduct.ID, objUpdate)) == 0 && bInsertMissing)
                    {
                        // A new row starts as not downloaded, with downloaded encoded as 0 and an
                        // empty path; modified_date keeps the product's value.
                        objColumns["downloaded"] = Encode(0);
                        objColumns["ProductPath"] = Encode("");
                        Execute(InsertSql(objColumns), Values(objProduct.ID, objColumns));
                    }
                }
            }
            catch (Exception ex)
            {
                Log(strMethod, ex);
            }
        }

        private static string UpdateSql(Dictionary<string, object> objColumns)
        {
            // For keys Title and Author this gives "UPDATE Products SET Title = @p1, Author = @p2
            // WHERE PRODUCTID = @p0". Numbering starts at 1 because @p0 is the id.
            return "UPDATE Products SET " + string.Join(", ", objColumns.Keys.Select((c, i) => c + " = @p" + (i + 1))) + " WHERE PRODUCTID = @p0";
        }

        private static string InsertSql(Dictionary<string, object> objColumns)
        {
            // Same numbering as UpdateSql: PRODUCTID is @p0 and the dictionary columns follow as
            // @p1..@pN, in key order.
            return "INSERT INTO Products (PRODUCTID, " + string.Join(", ", objColumns.Keys) + ") VALUES (@p0"
                + string.Concat(objColumns.Keys.Select((c, i) => ", @p" + (i + 1))) + ")";
        }

        private static object[] Values(string strProductID, Dictionary<string, object> objColumns)
        {
            // Puts the id first and the values in the dictionary's enumeration order, the same
            // order in which UpdateSql and InsertSql numbered the keys.
            return new object[] { strProductID }.Concat(objColumns.Values).ToArray();
        }

        private string Encode(object objValue)
        {
            // Convert.ToString turns null into an empty string, so an absent value is stored (or
            // encrypted) as "".
            string strValue = Convert.ToString(objValue);
            return _objContentSecurer == null ? strValue : _objContentSecurer.EncryptString(strValue);
        }

        private SqliteCommand CreateCommand(string strSql, object[] arrArgs)
        {
            // Reopens transparently after CloseAllConnections or a failed open; callers hold
            // _objLock here, so the re-entrant lock in OpenConnection is safe.
            if (_objConnection == null || _objConnection.State != ConnectionState.Open)
                OpenConnection();

            SqliteCommand objCommand = _objConnection.CreateCommand();
            objCommand.CommandText = strSql;
            for (int i = 0; i < arrArgs.Length; i++)
                objCommand.Parameters.AddWithValue("@p" + i, arrArgs[i] ?? DBNull.Value);
            return objCommand;
        }

        /// <summary>Runs a statement; returns the rows changed. Errors go to the caller.</summary>
        private int Execute(string strSql, params object[] arrArgs)
        {
            // Locking here as well covers callers that do not already hold the lock.
            lock (_objLock)
            {
                using (SqliteCommand objCommand = CreateCommand(strSql, arrArgs))
                    return objCommand.ExecuteNonQuery();
            }
        }

        /// <summary>Runs a statement; returns the rows changed, -1 on error (logged).</summary>
        private int Run(string strMethod, string strSql, params object[] arrArgs)
        {
            try
            {
                // Used where a failed write should not stop the caller; -1 is distinct from 0,
                // which means no row matched.
                return Execute(strSql, arrArgs);
            }
            catch (Exception ex)
            {
                Log(strMethod, ex);
                return -1;
            }
        }

        /// <summary>Runs a query into a DataSet with one table named strTable (empty on error, logged).</summary>
        private DataSet Fetch(string strMethod, string strTable, string strSql, params object[] arrArgs)
        {
            // The table is added before the query runs, so the result has a table named strTable
            // even when the query fails. Callers can then read it without a null check.
            DataSet objDataSet = new DataSet();
            DataTable objTable = objDataSet.Tables.Add(strTable);
            try
            {
                lock (_objLock)
                {
                    using (SqliteCommand objCommand = CreateCommand(strSql, arrArgs))
                    using (SqliteDataReader objReader = objCommand.ExecuteReader())
                    {
                        // Columns are typed object, so each value keeps whatever type the reader
                        // returns for it.
                        for (int i = 0; i < objReader.FieldCount; i++)
                            objTable.Columns.Add(objReader.GetName(i), typeof(object));

                        // One buffer reused for every row; Rows.Add copies the values into a new
                        // DataRow.
                        object[] arrValues = new object[objReader.FieldCount];
                        while (objReader.Read())
                        {
                            objReader.GetValues(arrValues);
                            objTable.Rows.Add(arrValues);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(strMethod, ex);
            }
            return objDataSet;
        }

        private static void Log(string strMethod, Exception ex)
        {
            // Every entry carries the class and method name in front of the exception message, and
            // Config.WriteLog is passed on with it.
            HandleException.ExceptionLogging(Config.LogFile, "DatabaseManager :: " + strMethod + "() " + ex.Message, ex.StackTrace, Config.WriteLog);
        }

        #endregion
    }
}
