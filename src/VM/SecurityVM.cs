/*
 * Holds the application's single SecurityManager, hands it to ServiceManager and DatabaseManager,
 * and keeps its master key in step with the server. GetMasterKey either loads the key row from the
 * database or asks the server, whose answer arrives in OnMasterKeyReceived on the UI dispatcher.
 * When the server key differs, ResetData switches the key and rewrites every product row through
 * DatabaseManager inside a file backup, which RestoreOriginalAndRemoveBackupDatabase rolls back on
 * failure. Two flags track whether a sync is pending or finished, and sync paths end by raising
 * KeySyncProcessComplete. CreateDecryptedFile separately decrypts content files into numbered temp
 * copies.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Collections.Generic;

using evranex.com.magic.model;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.utils;
using evranex.com.magic.vo;
using csecure.com.security;
using System.Windows.Threading;

using Microsoft.CSharp.RuntimeBinder;

using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

    namespace evranex.com.magic.vm
    {
        public class SecurityVM
        {
            /// <summary>
            /// _bKeySynched turns true when a sync finishes and is not cleared afterwards, so later
            /// online GetMasterKey calls re-raise the event without another server request;
            /// _bKeySynching is true only between sending the request and
            /// RaiseKeySyncProcessCompleteEvent.
            /// </summary>
            private bool _bKeySynched =false;
            private bool _bKeySynching = false;
    
            /// <summary>
            /// Raised once the master key is settled, whether from the server reply, the database
            /// or an earlier finished sync; for server replies it is raised on the UI dispatcher
            /// thread.
            /// </summary>
            public event EventHandler KeySyncProcessComplete;
    
            private static SecurityVM _objInstance;
    
            /// <summary>
            /// Created once in Init, and the same object is handed to ServiceManager and
            /// DatabaseManager, so master key changes made here are seen by any code holding that
            /// reference.
            /// </summary>
            private SecurityManager _objContentSecurer;
    
            // Constructor
            private SecurityVM()
            {
                // Creation goes through Instance, which assigns _objInstance after this
                // constructor returns; from then on this check rejects any further construction.
                if (_objInstance != null)
                    throw new System.InvalidOperationException("SecurityVM can be instantiated only once. Please use Instance getter for reference.");
    
                Init();
            }
    
            // Singleton accessor
            public static SecurityVM Instance
            {
                get
                {
                    // Built lazily on first access; Init runs inside that first construction, so
                    // the manager wiring and the reply subscription happen then.
                    if (_objInstance == null)
                    {
                        _objInstance = new SecurityVM();
                    }
    
                    return _objInstance;
                }
            }
    
            public SecurityManager ContentSecurer
            {
                get { return _objContentSecurer; }
            }
    
            /// <summary>
            /// Online, the first call sends the server request and returns; calls while it is
            /// pending do nothing, and calls after completion raise the event at once. In
            /// read-only, debug read-only or persistent-login mode the stored key is loaded and the
            /// event is raised before returning.
            /// </summary>
            public void GetMasterKey()
            {
                if (!Config.ReadOnlyMode && !CommonUtil._bPersistentLogIn && !Config.ReadOnlyModeDebug)
                {
                    // Look up for a new key provided by the server
                    if (!_bKeySynched && !_bKeySynching)
                    {
                        _bKeySynched = false;
                        _bKeySynching = true;
    
                        // The reply comes back through OnMasterKeyReceived, which raises the
                        // completion event; until then _bKeySynching blocks repeat requests.
                        ServiceManager.Instance.GetMasterKey(); // The very first request goes to fetch a new master key      
                    }
                    else if (_bKeySynched)
                    {
                        RaiseKeySyncProcessCompleteEvent();
                    }
                }
                else
                {
                    // Use the stored master key
                    GetAndSetStoredKey();

                    RaiseKeySyncProcessCompleteEvent();
                }
            }
    
            // decrypt the file  to a temporay location and return the file path
            public string CreateDecryptedFile(string strInputPath, string strKey, bool bRedownloaded = false)
            {      
                // To ensure  that the tempfile is created always when redownloaded ex: if the  product is suspended and unsuspended again
                string strInputfile = CommonUtil.GetTempFilePath(strInputPath);
                // Without redownload the highest existing numbered copy is reused, so an already
                // decrypted file is found below and not decrypted again; with redownload a fresh
                // number forces a new decryption.
                string strTempFile = CreateTempFileName(strInputfile, bRedownloaded);
                try
                {
                    // An existing file at the chosen path is returned as is, whatever its content.
                    if (!File.Exists(strTempFile))
                        _objContentSecurer.DeccryptFile(strInputPath, strTempFile, strKey); 
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "SecurityVM :: CreateDecryptedFile() " + ex.Message, ex.StackTrace, Config.WriteLog);
                    // Removes partly written output so a later call with the same name decrypts
                    // again; the path is still returned, now pointing at no file.
                    File.Delete(strTempFile);
                }
                return strTempFile;
            }

            /// <summary>
            /// Scans the file's directory for names containing filename_TempFile_ and takes the
            /// highest number between that marker and the extension. Example: doc_TempFile_0.pdf
            /// and doc_TempFile_2.pdf give 2, so bRedownloaded yields doc_TempFile_3.pdf and
            /// otherwise doc_TempFile_2.pdf; with no copies the results are doc_TempFile_1.pdf and
            /// doc_TempFile_0.pdf.
            /// </summary>
            private string CreateTempFileName(string strFile,bool bRedownloaded)
            {
                int filecount = 0;
                string tempfile= String.Empty;
                string strFileNameWithExtension=String.Empty;
                string strDirectory=String.Empty;
                string extension= System.IO.Path.GetExtension(strFile);
                string filename= String.Empty;

                try
                {
                    
                    strFileNameWithExtension = Path.GetFileName(strFile);
                    // Removing the file name text from the full path leaves the directory with its
                    // trailing separator, onto which the final name is built.
                    strDirectory = strFile.Replace(strFileNameWithExtension, "");
                    filename = Path.GetFileNameWithoutExtension(strFile);
                    DirectoryInfo d = new System.IO.DirectoryInfo(strDirectory);

                    System.IO.FileInfo[] Files = d.GetFiles();
                    foreach (FileInfo file in Files)
                    {                  
                        if (file.FullName.Contains(filename + "_TempFile_"))
                        {
                            // Stripping directory, base name with marker and extension leaves the
                            // number; a remainder that is not an integer throws, ending the scan
                            // with the highest number seen so far.
                            filecount=Math.Max(filecount, Convert.ToInt32( file.FullName.Replace(strDirectory, "").Replace(Path.GetFileNameWithoutExtension(strFile) + "_TempFile_", "").Replace(extension,"")));
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                   // Runs even when the scan failed, so a name is produced from whatever count was
                   // reached; ++filecount-1 keeps the highest existing number.
                   if(bRedownloaded)
                     tempfile = strDirectory + filename + "_TempFile_" + (++filecount) + extension;
                   else
                     tempfile = strDirectory + filename + "_TempFile_" +(++filecount-1) + extension;
                }

                return tempfile;
            }

            /// <summary>
            /// The shared SecurityManager is wired into both managers before the reply handler is
            /// attached, so it is in place when any master key reply is handled.
            /// </summary>
            private void Init()
            {
                _objContentSecurer = new SecurityManager(Config.ApplicationSecurityType);
                ServiceManager.Instance.SetContentSecurer(_objContentSecurer);
                DatabaseManager.Instance.SetContentSecurer(_objContentSecurer);
    
                ServiceManager.Instance.OnMasterKeyReceived += OnMasterKeyReceived;
            }

            /// <summary>
            /// The body runs synchronously on the UI dispatcher, so the database swap and the
            /// completion event happen on the UI thread.
            /// </summary>
            private void OnMasterKeyReceived(object sender, RestServiceResponseEventArgs e)
            {
                Application.Current.Dispatcher.Invoke((DispatcherPriority.Normal), (Action)(() =>
                {
                    bool bErrorOccured = false;
                    string strServerKey = null;
                    string strEncodedKeyPlain = null;

                    try
                    {
                        dynamic objResult = e.Response;
                        int nCode;

                        // Code 200 takes publicKey and 7004 gives an empty key; any other code, or
                        // one that fails to parse (nCode stays 0), leaves the key null, which
                        // skips the reset below.
                        Int32.TryParse(objResult.code.ToString(), out nCode);
                        if (nCode == 200)
                        {
                            strServerKey = objResult.publicKey.ToString();
                        }
                        else if (nCode == 7004)
                        {
                            strServerKey = "";
                        }
                    }
                    catch (Exception excp)
                    {
                        // A malformed reply is logged and marks the round as failed, which also
                        // blocks the reset.
                        bErrorOccured = true;

                        HandleException.ExceptionLogging(Config.LogFile, @"OnMasterKeyReceived:: " + excp.Message, excp.StackTrace, Config.WriteLog);
                    }


    
                    // Restore database to original and remove backup database file if server is uptodate
                    RestoreOriginalAndRemoveBackupDatabase();
    
                    // Stored master key
                    try
                    {
                        // A backup left by an interrupted earlier reset has just been restored, so
                        // the key row read here matches the restored database; it also becomes the
                        // current master key before the comparison.
                        strEncodedKeyPlain = GetAndSetStoredKey();

                        string strEncodedKeyFromServer = _objContentSecurer.EncryptKey(strServerKey);

                        // A reset happens only for a non-null server key that differs from the
                        // current master key and only when the reply was read without error;
                        // bUpdateKey chooses updating the existing key row over inserting one.
                        if (strServerKey != null && !_objContentSecurer.IsKeySameAsMasterKey(strServerKey) && !bErrorOccured)
                        {
                            bool bUpdateKey = false;

                            if (strEncodedKeyPlain != null)
                                bUpdateKey = true;

                            bool bResetSucceeds = ResetData(strEncodedKeyFromServer, bUpdateKey);

                            // ResetData has already rolled the database back; this puts the
                            // previous key back in memory so it matches the restored rows.
                            if (!bResetSucceeds)
                                _objContentSecurer.SetMasterKey(strEncodedKeyPlain, true);
                        }
                    }
                    catch (Exception excp)
                    {
                        HandleException.ExceptionLogging(Config.LogFile, @"SecurityVM OnMasterKeyReceived():: " + excp.Message, excp.StackTrace, Config.WriteLog);
                    }

                    // Reached also after logged failures in either block, so callers waiting on
                    // the event are released.
                    RaiseKeySyncProcessCompleteEvent();
                }));
            }
    
            // Fetches master key from DB; returns master key in plain text
            private string GetAndSetStoredKey()
            {
                string strMasterKeyStored = null;
                DataSet objKeySet = DatabaseManager.Instance.GetMasterKey();
                // Reads the first row of the Crypto table; with no dataset or no rows the result
                // is null, and SetMasterKey is still called with null. Callers treat a non-null
                // result as proof that a key row exists.
                DataRowCollection objDataRows = objKeySet?.Tables["Crypto"].Rows;
    
                if (objKeySet != null && objDataRows.Count > 0)
                {
                    DataRow objKeyRow = objDataRows[0];
                    strMasterKeyStored = objKeyRow["key"].ToString();
                }
    
                _objContentSecurer.SetMasterKey(strMasterKeyStored, true); // Storing master key
    
                return strMasterKeyStored;
            }

            /// <summary>
            /// Rolls back an unfinished reset: when DatabasePath + bckup exists, connections are
            /// closed so the live file can be deleted, the backup copied over it and removed, and
            /// connections reopened. Without a backup it does nothing. Any failure ends with
            /// OpenConnection, and a backup that still exists is tried again on the next call.
            /// </summary>
            private void RestoreOriginalAndRemoveBackupDatabase()
            {
                try
                {
                    if (File.Exists(Config.DatabasePath + @"bckup"))
                    {
                        DatabaseManager.Instance.CloseAllConnections();

                        System.Threading.Thread.Sleep(50);

                        File.Delete(Config.DatabasePath);

                        File.Copy(Config.DatabasePath + @"bckup", Config.DatabasePath);

                        File.Delete(Config.DatabasePath + @"bckup");

                        DatabaseManager.Instance.OpenConnection();
                    }
                }
                catch
                {
                    DatabaseManager.Instance.OpenConnection();
                }
            }
    
            /// <summary>
            /// Returns true only when every product row and the key row were written; otherwise the
            /// database is restored from the backup, the error logged and false returned, leaving
            /// the caller to restore the in-memory key.
            /// </summary>
            private bool ResetData(string strEncodedMasterKeyFromServer, bool bUpdateKey)
            {
                bool bResetSucceeds = false;
    
                try
                {
                    // Must run before SetMasterKey: DecodeData decrypts with the current key, so
                    // rows are read under the old key. A row that fails to convert throws here,
                    // before the key changes or a backup exists.
                    List<Product> objProducts = GetProductsMetadata();
    
                    _objContentSecurer.SetMasterKey(strEncodedMasterKeyFromServer, true);
    
                    // File.Copy does not overwrite, so a leftover backup would throw here;
                    // OnMasterKeyReceived restores and removes any backup first.
                    File.Copy(Config.DatabasePath, Config.DatabasePath + @"bckup");
    
                    foreach (Product product in objProducts)
                    {
                        DatabaseManager.Instance.UpdateSecureProductMetaData(product);
    
                    }
                    // bUpdateKey is true when a key row was found, so that row is updated; with
                    // none, the key is saved as a new row.
                    if (!bUpdateKey)
                    {
                        DatabaseManager.Instance.SaveMasterKey(strEncodedMasterKeyFromServer);
                    }
                    else
                    {
                        DatabaseManager.Instance.UpdateMasterKey(strEncodedMasterKeyFromServer);
                    }

                    // Removing the backup marks the reset complete; while it exists, the next
                    // restore call treats the database as unfinished and rolls it back.
                    File.Delete(Config.DatabasePath + @"bckup");
    
                    bResetSucceeds = true;
                }
                catch (Exception excp)
                {
                    RestoreOriginalAndRemoveBackupDatabase();
    
                    HandleException.ExceptionLogging(Config.LogFile, @"SecurityVM ResetData():: " + excp.Message, excp.StackTrace, Config.WriteLog);
                }
    
                return bResetSucceeds;
            }
    
            /// <summary>
            /// Builds a Product for each row of the Products table, decrypting each column with the
            /// current master key. Numeric columns go through Convert, so a value that does not
            /// decrypt to a number throws out of the method.
            /// </summary>
            private List<Product> GetProductsMetadata()
            {
                List<Product> objProductsMetaData = new List<Product>();
    
                DataSet objDataSet = DatabaseManager.Instance.FetchAllProducts();
                DataRowCollection objDataRows = objDataSet.Tables["Products"].Rows;
    
                foreach (DataRow objDataRow in objDataRows)
                {
                    Product objProduct;
                    if (objDataRow["PRODUCTID"] != null)
                    {
                        objProduct = new Product();
                        objProduct.ID = objDataRow["PRODUCTID"].ToString();
                        // Doubled single quotes in stored text are turned back into single ones
                        // for title, author, description and reading level.
                        objProduct.Name = DecodeData(objDataRow["Title"].ToString()).Replace("''", "'");
                        objProduct.Author = DecodeData(objDataRow["Author"].ToString()).Replace("''", "'");
                        objProduct.ListImagePath = DecodeData(objDataRow["ListThumbnailPath"].ToString());
                        objProduct.GridImagePath = DecodeData(objDataRow["GridThumbnailPath"].ToString());
                        objProduct.ThumbnailHeight = Convert.ToInt32(DecodeData(objDataRow["ThumbnailHeight"].ToString()));
                        objProduct.ThumbnailWidth = Convert.ToInt32(DecodeData(objDataRow["ThumbnailWidth"].ToString())); 
                        objProduct.Description = DecodeData(objDataRow["MetaData"].ToString()).Replace("''", "'");
                        objProduct.ISBN10 = DecodeData(objDataRow["ISBN10"].ToString());
                        objProduct.ISBN13 = DecodeData(objDataRow["ISBN13"].ToString());
                        objProduct.ReadingLevel = DecodeData(objDataRow["ReadingLevel"].ToString()).Replace("''", "'");
                        objProduct.UDID = DecodeData(objDataRow["UDID"].ToString());
                        objProduct.ProductServerPath = DecodeData(objDataRow["ProductServerPath"].ToString());
                        objProduct.RenderMetadata = DecodeData(objDataRow["RenderMetadata"].ToString());
                        objProduct.DownloadedSize = Convert.ToDouble(DecodeData(objDataRow["downloaded"].ToString()));
                        objProduct.Type = (ProductType)Convert.ToInt32(DecodeData(objDataRow["ProductType"].ToString()));
                        // Reading a missing column throws; both launch tool fields then fall back
                        // to "0".
                        try
                        {
                            objProduct.LaunchToolId = DecodeData(objDataRow["LaunchToolId"].ToString());
                            objProduct.LaunchToolType = DecodeData(objDataRow["LaunchToolType"].ToString());
                        }
                        catch
                        {
                            objProduct.LaunchToolId = "0";
                            objProduct.LaunchToolType = "0";
                        }
                      
                        // True only for LAUNCH_EXECUTABLE products whose tool type is not sso tile
                        // in any letter case; the "0" fallback counts as not sso tile.
                        objProduct.PssUpdatePswdVisibility = (objProduct.Type.Equals(ProductType.LAUNCH_EXECUTABLE) && !objProduct.LaunchToolType.ToLower().Equals("sso tile"));
                        objProduct.ModifiedDate = DecodeData(objDataRow["modified_date"].ToString());
                        objProduct.Key = DecodeData(objDataRow["ProductAuth"].ToString());
                        objProduct.SysDate = DecodeData(objDataRow["SysDate"].ToString());
                        objProduct.SubStartDate = DecodeData(objDataRow["SubStartDate"].ToString());
                        objProduct.SubExpiryDate = DecodeData(objDataRow["SubExpiryDate"].ToString());
                        objProduct.ProductPath = DecodeData(objDataRow["ProductPath"].ToString());
                        // Set only when the decoded text is true in any letter case and
                        // Config.ContentUpdateNotification is on; ForceUpdate follows the same
                        // rule.
                        objProduct.OptionalUpdate = DecodeData(objDataRow["OptionalUpdate"].ToString()).ToLower() == "true"
                                                                            && Config.ContentUpdateNotification;
                        objProduct.ForceUpdate = DecodeData(objDataRow["ForceUpdate"].ToString()).ToLower() == "true"
                                                                            && Config.ContentUpdateNotification;
                        objProduct.KeyWords = DecodeData(objDataRow["KeyWords"].ToString());
                        // Matched against the enum names; a value matching none of the three
                        // leaves ResourceType unassigned.
                        if (DecodeData(objDataRow["ResourceType"].ToString()).Equals(ResourceType.RESOURCE_INFORMATIONAL.ToString()))
                        {
                            objProduct.ResourceType = ResourceType.RESOURCE_INFORMATIONAL;
                        }
                        else
                            if (DecodeData(objDataRow["ResourceType"].ToString()).Equals(ResourceType.RESOURCE_PRACTICE.ToString()))
                            {
                                objProduct.ResourceType = ResourceType.RESOURCE_PRACTICE;
                            }
                            else if (DecodeData(objDataRow["ResourceType"].ToString()).Equals(ResourceType.RESOURCE_NON_IRS.ToString()))
                            {
                                objProduct.ResourceType = ResourceType.RESOURCE_NON_IRS;
                            }     
       
                        objProductsMetaData.Add(objProduct);
                    }
                }
    
                return objProductsMetaData;
            }
    
            private string DecodeData(string strData)
            {
                // Uses whatever master key _objContentSecurer holds at the moment, which is why
                // ResetData reads products before calling SetMasterKey.
                return _objContentSecurer.DecryptString(strData);
            }
    
            // Raise key synchronization event
            private void RaiseKeySyncProcessCompleteEvent()
            {
                // Flags are updated before handlers run, so a GetMasterKey call from a handler
                // sees the sync as finished.
                _bKeySynching = false;
                _bKeySynched = true;
    
                // The local copy keeps a handler that unsubscribes in between from leaving a null
                // delegate to call.
                EventHandler objEventHandler = KeySyncProcessComplete;
    
                if (objEventHandler != null)
                    objEventHandler(this, new EventArgs());
            }
        }
    }
