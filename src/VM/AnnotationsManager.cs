/*
 * Keeps product annotation records in a local database and moves them to and from a server. JSON
 * strings from the script side are turned into ProductData records by ConvertToProductData, then
 * saved, updated or looked up through DatabaseManager, and save and fetch results go back out
 * through the SendData event with the caller's response function name. Dirty rows are joined into
 * a JSON array and posted through ServiceManager, whose two response handlers pass confirmed
 * transaction IDs to UpdateDirtyData or replace a product's synced rows with the server copy.
 * StartAutoSyncAnnotations creates a two-minute DispatcherTimer that runs AnnotationsSynchronizer
 * while the network is up and is restarted once a run reports back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Threading;
using evranex.com.magic.backgroundTasks;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.utils;
using Newtonsoft.Json;

namespace evranex.com.magic.vm {
	public class AnnotationsManager {
		/// <summary>
		/// Raised by SendAnnoReponse with either a transaction ID or fetched JSON, plus the
		/// response function name taken from the request.
		/// </summary>
		public event EventHandler<AnnotationResponseEventArgs> SendData;

		private ServiceManager _objServiceManager;
		private static AnnotationsManager _objInstance;
		private DatabaseManager _objDatabaseManager;
		/// <summary>
		/// Set by SyncProductDataWithServer and read only when the sync response arrives, so the
		/// handler acts on whichever product ID was set last.
		/// </summary>
		private string _strProductToSync;
		private DispatcherTimer _objTaskRepeater;
		/// <summary>
		/// Becomes true once StartAutoSyncAnnotations has created the timer and stays true.
		/// </summary>
		private bool _bProcessStarted;
		/// <summary>
		/// True from the start of an AnnotationsSynchronizer run until OnCallBack receives a string
		/// result; while true StartAutoSyncAnnotations does not start another run.
		/// </summary>
		private bool _bSynchronizeInProgress;

		private AnnotationsManager() {
			_objServiceManager = ServiceManager.Instance;
			_objDatabaseManager = DatabaseManager.Instance;
			_objServiceManager.UpdateProductDataResponseRecieved += OnUpdateProductDataResponseReceived;
			_objServiceManager.SyncProductDataWithServerResponseRecieved += OnSyncProductDataWithServerResponseReceived;
		}

		/// <summary>
		/// Built on first access; Dispose clears the field, so the next access builds a new
		/// instance that subscribes to the service events again.
		/// </summary>
		public static AnnotationsManager Instance {
			get {
				if (_objInstance == null) {
					_objInstance = new AnnotationsManager();
				}
				return _objInstance;
			}
		}

		/// <summary>
		/// Expects an array of per-record results; only entries with code 200 and dirty true
		/// contribute, e.g. [{code:200,dirty:true,transactionId:"a"},{code:500,...}] yields ["a"].
		/// </summary>
		private void OnUpdateProductDataResponseReceived(object sender, RestServiceResponseEventArgs e) {
			try {
				dynamic objResponse = e.Response;
				List<string> lstIDs = new List<string>();
				// Proceeds only when the response exposes a non-null Count, as a JSON array does.
				if (objResponse.Count != null) {
					for (int iIndex = 0; iIndex < objResponse.Count; iIndex++) {
						dynamic vo = objResponse[iIndex];
						if (vo.code == 200 && vo.dirty == true) {
							lstIDs.Add(vo.transactionId.ToString());
						}
					}

					if (lstIDs.Count > 0) {
						_objDatabaseManager.UpdateDirtyData(lstIDs);
					}
				}
			} catch (Exception err) {
				HandleException.ExceptionLogging(Config.LogFile, "OnUpdateProductDataResponseReceived() " + err.Message, err.StackTrace, Config.WriteLog);
			} finally {
				// Runs in finally so the caller's continuation fires even when parsing or the
				// database update throws.
				if (e.OnCompleteHandler != null) {
					e.OnCompleteHandler.DynamicInvoke();
				}
			}
		}

		/// <summary>
		/// Expects annotations.code and annotations.object in the response; on 200 every synced row
		/// for the product and current user is deleted before the server's annotations are
		/// inserted.
		/// </summary>
		private void OnSyncProductDataWithServerResponseReceived(object sender, RestServiceResponseEventArgs e) {
			try {
				dynamic objResponse = e.Response;
				objResponse = objResponse["annotations"];
				if (objResponse.code == 200) {
					objResponse = objResponse["object"];
					_objDatabaseManager.DeleteAllSyncedDataForProduct(_strProductToSync, LoginVM.Instance.UserName);
					// A single object has no Count, so it is round-tripped through JSON inside
					// brackets to become a one-element array the loop can walk.
					if (objResponse.Count == null) {
						objResponse = JsonConvert.DeserializeObject("[" + JsonConvert.SerializeObject(objResponse) + "]");
					}
					for (int iIndex = 0; iIndex < objResponse.Count; iIndex++) {
						var objAnnotationData = objResponse[iIndex];
						string strAnnotationData = JsonConvert.SerializeObject(objAnnotationData);
						var objTempAnnotationData = ConvertToProductData(strAnnotationData);
						objTempAnnotationData.IsDirty = "true";
						_objDatabaseManager.InsertDataInProductsInfoTable(objTempAnnotationData);
					}
				}
			} catch (Exception err) {
				HandleException.ExceptionLogging(Config.LogFile, "OnSyncProductDataWithServerResponseReceived() " + err.Message, err.StackTrace, Config.WriteLog);
			} finally {
				if (e.OnCompleteHandler != null) {
					e.OnCompleteHandler.DynamicInvoke();
				}
			}
		}

		/// <summary>
		/// Maps JSON keys to record fields, e.g. content_id to ProductID, object_id to PageNum and
		/// type_id to DataType; the full JSON is kept in Data.
		/// </summary>
		private ProductData ConvertToProductData(string strData) {
			dynamic objData = JsonConvert.DeserializeObject(strData);
			ProductData vo = new ProductData() {
				TransactionID = objData.transactionId,
				LoginID = objData.userName,
				ProductID = objData.content_id,
				PageNum = objData.object_id,
				DataType = objData.type_id,
				CreatedData = objData.creationDate,
				LastModifiedDate = objData.modifyDate,
				Action = objData.action,
				IsDirty = objData.isDirty,
				ResponseFunction = objData.responseFunction
			};

			// Nulling the field makes the serializer write it as null, and the exact text that
			// follows is then cut out, e.g. {"transactionId":"t1","responseFunction":"cb"} becomes
			// {"transactionId":"t1"}; the cut only matches when a comma precedes the field.
			objData.responseFunction = null;
			vo.Data = JsonConvert.SerializeObject(objData).Replace(",\"responseFunction\":null", string.Empty);	// Removing the field after saving it to vo ResponseFunction
			return vo;
		}

		private void SendAnnoReponse(string strTransactionID, string strResponseFunction, JSPropertyType Type) {
			if (SendData != null) {
				var e = new AnnotationResponseEventArgs();
				e.Data = strTransactionID;
				e.ResponseFunction = strResponseFunction;
				e.DataType = Type;
				SendData(this, e);
			}
		}

		/// <summary>
		/// Timer tick handler, also called directly; the timer is stopped first so no tick fires
		/// during a run. When offline it is restarted to try again after the interval.
		/// </summary>
		private void Synchronize(object sender, EventArgs e) {
			if (_objTaskRepeater != null) {
				_objTaskRepeater.Stop();
			}

			if (Network.IsAvailable) {
				_bSynchronizeInProgress = true;
				AnnotationsSynchronizer.Instance.StartTask(null, OnCallBack);
			} else {
				_objTaskRepeater.Start();
			}
		}

		/// <summary>
		/// Only a string result ends the run and restarts the timer; results of other types leave
		/// the timer stopped.
		/// </summary>
		private void OnCallBack(object obj) {
			if (obj.GetType() == typeof(string)) {
				_bSynchronizeInProgress = false;
				_objTaskRepeater.Start();
			}
		}

		/// <summary>
		/// When offline reading is disabled or no dirty rows are found, the handler is invoked at
		/// once so the caller can continue; if FetchDirtyData returns null neither the service nor
		/// the handler is called.
		/// </summary>
		public void UpdateProductDataOnServer(string strProductID, Delegate OnCompleteHandler) {
			try {
				if (Config.MReadOfflineEnabled) {
					var objDataSet = _objDatabaseManager.FetchDirtyData(LoginVM.Instance.UserName, strProductID);
					if (objDataSet != null) {
						var sbData = new StringBuilder();
						var objDataRows = objDataSet.Tables["ProductInformation"].Rows;
						var iRowCount = objDataRows.Count;
						if (iRowCount > 0) {
							sbData.Append("[");
							for (int iIndex = 0; iIndex < iRowCount; iIndex++) {
								// Stored JSON is appended verbatim, so rows {"a":1} and {"b":2}
								// become [{"a":1},{"b":2}].
								sbData.Append(objDataRows[iIndex]["Product_Data"]);
								if (iIndex < iRowCount - 1) {
									sbData.Append(",");
								}
							}

							sbData.Append("]");
							_objServiceManager.UpdateProductDataOnServer(sbData.ToString(), OnCompleteHandler);
						} else {
							if (OnCompleteHandler != null) {
								OnCompleteHandler.DynamicInvoke();
							}
						}
					}
				} else {
					if (OnCompleteHandler != null) {
						OnCompleteHandler.DynamicInvoke();
					}
				}
			} catch (Exception err) {
				HandleException.ExceptionLogging(Config.LogFile, "UpdateProductDataOnServer() " + err.Message, err.StackTrace, Config.WriteLog);
			}
		}

		/// <summary>
		/// The ID must be stored before the request because the response handler reads it to know
		/// which product's rows to replace.
		/// </summary>
		public void SyncProductDataWithServer(string strID, Delegate OnCompleteHandler) {
			try {
				_strProductToSync = strID;
				_objServiceManager.SyncProductDataWithServer(LoginVM.Instance.UserName, strID, OnCompleteHandler);
			} catch (Exception err) {
				HandleException.ExceptionLogging(Config.LogFile, "SyncProductDataWithServer() " + err.Message, err.StackTrace, Config.WriteLog);
			}
		}

		/// <summary>
		/// Stores the record with IsDirty "false" and then reports its transaction ID to the script
		/// side as a saveAnnotations response.
		/// </summary>
		public void SaveDataInProductsInfoTable(string strData) {
			try {
				var vo = ConvertToProductData(strData);
				vo.IsDirty = Boolean.FalseString.ToLower();
				DatabaseManager.Instance.InsertDataInProductsInfoTable(vo);
				// JS custom emitter 
				SendAnnoReponse(vo.TransactionID, vo.ResponseFunction, JSPropertyType.saveAnnotations);
			} catch (Exception err) {
				HandleException.ExceptionLogging(Config.LogFile, "SaveDataInProductsInfoTable() ::: " + err.Message, err.StackTrace, Config.WriteLog);
			}
		}

		/// <summary>
		/// Same conversion as saving, but sends no SendData notification.
		/// </summary>
		public void UpdateDataInProductsInfoTable(string strData) {
			try {
				var vo = ConvertToProductData(strData);
				vo.IsDirty = Boolean.FalseString.ToLower();
				DatabaseManager.Instance.UpdateDataInProductsInfoTable(vo);
			} catch (Exception err) {
				HandleException.ExceptionLogging(Config.LogFile, "UpdateDataInProductsInfoTable() ::: " + err.Message, err.StackTrace, Config.WriteLog);
			}
		}

		/// <summary>
		/// The parsed request serves as the query; with zero rows an empty string is sent as the
		/// viewAnnotations response.
		/// </summary>
		public void FetchDataFromProductsInfoTable(string strData) {
			try {
				var vo = ConvertToProductData(strData);
				var objDataSet = DatabaseManager.Instance.FetchDataFromProductsInfoTable(vo);
				var objDataRows = objDataSet.Tables["ProductInformation"].Rows;
				var iRowCount = objDataRows.Count;
				var sbData = new StringBuilder();
				// Not neccessary to hae [] brackets when fetched results are shown in viewer since the result is single
				// Also in case of list of annotations , [] brackets are needed since the response is displayed in the Annotation manager
				// Any JSON parsing errors resulting out of extra bracket will be avoided since we always wrap the Result with [] bracket in JS
				if (iRowCount > 1) {
					sbData.Append("[");
				}
				for (int iIndex = 0; iIndex < iRowCount; iIndex++) {
					var objTempRow = objDataRows[iIndex];
					var strTempData = objTempRow["Product_Data"].ToString();
					// For type "1" rows with a numeric path, path "12" becomes "bookmarkStrip_12"
					// and title becomes "Page 12"; non-numeric paths are left as stored.
					if (vo.DataType == "1") {
						dynamic objTempData = JsonConvert.DeserializeObject(strTempData);
						int iPageNum;

						if (Int32.TryParse(objTempData.path.ToString(), out iPageNum)) {
							objTempData.path = "bookmarkStrip_" + iPageNum;
							objTempData.title = "Page " + iPageNum;
							strTempData = JsonConvert.SerializeObject(objTempData);
						}
					}

					sbData.Append(strTempData);
					if (iIndex < iRowCount - 1) {
						sbData.Append(",");
					}
				}

				if (iRowCount > 1) {
					sbData.Append("]");    // A Note and Bookmark will have 1 row only so need to apend brackets if multiple rows with same ProductID , PageNum and data type
										   // Also fo Frame NOte only a single result would be shown in Viewer , hence adding '[' will lead to JSON error in viewer
				}
				SendAnnoReponse(sbData.ToString(), vo.ResponseFunction, JSPropertyType.viewAnnotations);
			} catch (Exception err) {
				HandleException.ExceptionLogging(Config.LogFile, "FetchDataFromProductsInfoTable() ::: " + err.Message, err.StackTrace, Config.WriteLog);
			}
		}

		/// <summary>
		/// Returns transactionId and pageTitle of the last matching autobookmark row, since later
		/// matches overwrite earlier ones, or an empty string when none match or an error is
		/// logged.
		/// </summary>
		public string FetchAutoBookMarkInfo (string strData) {
			var strAutoBookMarkInfo = string.Empty;

			try {
				var vo = ConvertToProductData(strData);
				var objDataSet = DatabaseManager.Instance.FetchDataFromProductsInfoTable(vo);
				var objDataRows = objDataSet.Tables["ProductInformation"].Rows;
				var iRowCount = objDataRows.Count;
				for (int iIndex = 0; iIndex < iRowCount; iIndex++) {
					var objTempRow = objDataRows[iIndex];
					var strTempData = objTempRow["Product_Data"].ToString();
					if (vo.DataType == "8") {
						dynamic objTempData = JsonConvert.DeserializeObject(strTempData);
						if (HasProperty(objTempData, "type_id") && HasProperty(objTempData, "type") && HasProperty(objTempData, "pageTitle") && objTempData.type_id == 8 && objTempData.type == "autobookmark" && objTempData.pageTitle != "") {
							strAutoBookMarkInfo = "{\"transactionId\":\"" + objTempData.transactionId + "\",\"pageTitle\":\"" + objTempData.pageTitle + "\"}";
						}
					}
				}
			} catch (Exception err) {
				HandleException.ExceptionLogging(Config.LogFile, "FetchAutoBookMarkInfo() ::: " + err.Message, err.StackTrace, Config.WriteLog);
			}

			return strAutoBookMarkInfo;
		}

		/// <summary>
		/// Returns false when the indexer yields null or throws KeyNotFoundException; other
		/// exceptions propagate to the caller.
		/// </summary>
		public static Boolean HasProperty(dynamic obj, string name) {
			try {
				return obj[name] != null;
			} catch (KeyNotFoundException) {
				return false;
			}
		}

		/// <summary>
		/// Posts the dirty annotation rows with no completion handler, so only
		/// OnUpdateProductDataResponseReceived reacts to the reply.
		/// </summary>
		public void AutoSunchronizeAnnotationDataWithServer() {
			try {
				if (Network.IsAvailable) {
					var objDataSet = DatabaseManager.Instance.FetchDirtyDataOfAnnotation();
					if (objDataSet != null) {
						var sbData = new StringBuilder();
						var objDataRows = objDataSet.Tables["ProductInformation"].Rows;
						var iRowCount = objDataRows.Count;
						if (iRowCount > 0) {
							sbData.Append("[");
							for (int iIndex = 0; iIndex < iRowCount; iIndex++) {
								sbData.Append(objDataRows[iIndex]["Product_Data"]);
								if (iIndex < iRowCount - 1) {
									sbData.Append(",");
								}
							}

							sbData.Append("]");
							_objServiceManager.UpdateProductDataOnServer(sbData.ToString(), null);
						}
					}
				}

				// Repeating the task 
				if (_objTaskRepeater != null) {
					// Stopping before starting resets the timer so the next tick comes a full
					// interval from now.
					_objTaskRepeater.Stop();
					_objTaskRepeater.Start();
				}
			} catch (Exception err) {
				HandleException.ExceptionLogging(Config.LogFile, "AutoSunchronizeAnnotationDataWithServer() " + err.Message, err.StackTrace, Config.WriteLog);
			}
		}

		/// <summary>
		/// The first call creates the timer and runs at once; later calls run at once unless a run
		/// is pending, in which case the timer stays stopped until OnCallBack restarts it.
		/// </summary>
		public void StartAutoSyncAnnotations() {
			if (_objTaskRepeater != null) {
				_objTaskRepeater.Stop();
			}

			if (_bProcessStarted && !_bSynchronizeInProgress) {
				Synchronize(null, null);
			} else if (!_bProcessStarted) {
				_bProcessStarted = true;
				_objTaskRepeater = new DispatcherTimer();
				// Two minutes between attempts.
				_objTaskRepeater.Interval = new TimeSpan(0, 2, 0);
				_objTaskRepeater.Tick += Synchronize;
				Synchronize(null, null);
			}
		}

		/// <summary>
		/// Clears the singleton and detaches the tick handler so the old timer can no longer drive
		/// Synchronize.
		/// </summary>
		public void Dispose() {
			_objInstance = null;
			if (_objTaskRepeater != null) {
				_objTaskRepeater.Stop();
				_objTaskRepeater.Tick -= Synchronize;
				_objTaskRepeater = null;
			}
		}
	}
}
