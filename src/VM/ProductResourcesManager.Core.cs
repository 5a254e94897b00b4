/*
 * Keeps one shared object that tracks product resource uploads and deletions, then asks the
 * service for resource data and reacts to its replies. The two handlers read a status code from
 * each reply. On code 200 they pass the reply's audio list on to be turned into a resource list;
 * otherwise they move on to the teacher-submission request or to DownloadResources. The completion
 * counter decides, once every expected upload or deletion has finished, whether to fetch resource
 * info, fetch teacher-submission info, build JSON offline, or clean up and unblock the reader.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Media;

using evranex.com.utils;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.vo;

using NAudio.Wave;
using Newtonsoft.Json;

#endregion

namespace evranex.com.magic.vm
{
	public partial class ProductResourcesManager
	{
		#region Constant declarations
		private const string STR_STATUS_SUBMIT = "SUBMIT";
		private const string STR_STATUS_NOT_SUBMIT = "NOTSUBMIT";
		#endregion


		#region private variables - primitve data types
		private int _iPlayAudioResourceType;
		private int _iTakeNumber;
		private int _iTotalProductResourcesUploaded;
		/// <summary>
		/// Target count for _iTotalProductResourcesUploaded; the completion branches run only when
		/// the two are equal.
		/// </summary>
		private int _iTotalProductResourcesToUpload;
		private int _iTotalFilesDownloaded;
		#endregion


		#region private variables - others
		private MediaPlayer objMediaPlayer = null;


		private Hashtable _objHashtableToUploadResources = null;

		private string _strProductID = string.Empty;
		private string _strProductResourcesData = string.Empty;
		private string _strProductResourcesTecherSubmissionData = string.Empty;
		private string _strGetProductResourcesDataResponseMethod = string.Empty;
		private string _strGetProductResourcesTeacherSubmissionDataResponseMethod = string.Empty;

		private bool _bProductResourcesDataSent = false;

		private List<DownloadFileAsyncExtended> _objWebClients = new List<DownloadFileAsyncExtended>();
		private List<KeyValuePair<string, ProductResource>> _objResourcesToDownload = new List<KeyValuePair<string, ProductResource>>();
		private List<KeyValuePair<string, ProductResource>> _objProductResourcesList = new List<KeyValuePair<string, ProductResource>>();
		private List<KeyValuePair<string, ProductResource>> _objProductResourcesTeacherSubmissionList = new List<KeyValuePair<string, ProductResource>>();

		private WaveIn _objWaveInSource = null;
		private WaveFileWriter _objWaveFile = null;
		private DataRowCollection _objDataRowCollection = null;
		/// <summary>
		/// Backing field for Instance; the constructor refuses to run once it is set.
		/// </summary>
		private static ProductResourcesManager _objProductResourceManager = null;
		private ProductViewModel _objProductViewModel;
		#endregion


		#region Custom events
		public event EventHandler<ReaderResponseEventArgs> InvokeReaderMethodWithProductResourceData;
		public event EventHandler<MReadBrowserEventArgs> UnblockUI;
		#endregion


		private ProductResourcesManager()
		{
			// Instance assigns the field only after the constructor returns, so this guard stops
			// only a constructor call made after the instance already exists.
			if (_objProductResourceManager != null) throw new InvalidOperationException("ProductResourcesManager can be instantiated only once. Please use Instance getter for reference.");
			init();
		}


		public static ProductResourcesManager Instance
		{
			get
			{
				// The object is created on the first read, and every later read returns the same
				// object.
				if (_objProductResourceManager == null)
				{
					_objProductResourceManager = new ProductResourcesManager();
				}
				return _objProductResourceManager;
			}
		}

		#region Setters and Getters
		public string ProductResourcesDataResponseMethod
		{
			get { return _strGetProductResourcesDataResponseMethod; }
			private set { _strGetProductResourcesDataResponseMethod = value; }
		}

		public string ProductResourcesTeacherSubmissionDataResponseMethod
		{
			get { return _strGetProductResourcesTeacherSubmissionDataResponseMethod; }
			set { _strGetProductResourcesTeacherSubmissionDataResponseMethod = value; }
		}
		#endregion

		
		#region Custom methods - initialisation and callbacks
		private void init()
		{
			// These subscriptions deliver replies to GetProductResourcesInfo and
			// GetProductResourcesSubmitToTeacherInfo to the two handlers below. Without them, no
			// reply reaches this class.
			ServiceManager.Instance.OnProductResourcesInfoReceived += new System.EventHandler<evranex.com.magic.events.RestServiceResponseEventArgs>(OnProductResourcesInfoReceived);
			ServiceManager.Instance.OnProductResourcesSubmitToTeacherInfoReceived += new System.EventHandler<evranex.com.magic.events.RestServiceResponseEventArgs>(OnProductResourcesTeacherSubmitionInfoReceived);
		}


		private void OnProductResourcesInfoReceived(object sender, RestServiceResponseEventArgs e)
		{
			// The reply is dynamic, so a missing member such as audio or code throws at run time
			// and lands in the catch block.
			dynamic objProductResourcesResponse = e.Response;

			try
			{
				Int32 iCode = 0;

				// If parsing fails, iCode stays 0 and the default branch is taken.
				Int32.TryParse(objProductResourcesResponse.audio.code.ToString(), out iCode);

				switch (iCode)
				{
					case 200:
						CreateProductResourceList(objProductResourcesResponse.pageLevelResponseSOList.audio);
						break;

					default:
						// For a non-200 reply, the teacher-submission fetch comes before the
						// download when that sync is enabled; otherwise the download starts at
						// once.
						if (Config.SyncProductResourcesTeacherSubmission)
						{
							ServiceManager.Instance.GetProductResourcesSubmitToTeacherInfo(_objProductViewModel.ID, LoginVM.Instance.Token, LoginVM.Instance.UserName);
						}

						else
						{
							DownloadResources();
						}
						break;
				}
			}
			catch (Exception)
			{
				// An unreadable reply takes the same fallback as a non-200 code.
				if (Config.SyncProductResourcesTeacherSubmission)
				{
					ServiceManager.Instance.GetProductResourcesSubmitToTeacherInfo(_objProductViewModel.ID, LoginVM.Instance.Token, LoginVM.Instance.UserName);
				}

				else
				{
					DownloadResources();
				}

				ServiceManager.Instance.GetProductResourcesSubmitToTeacherInfo(_objProductViewModel.ID, LoginVM.Instance.Token, LoginVM.Instance.UserName);
			}
		}


		private void OnProductResourcesTeacherSubmitionInfoReceived(object sender, RestServiceResponseEventArgs e)
		{
			dynamic objProductResourcesResponse = e.Response;

			try
			{
				Int32 iCode = 0;

				Int32.TryParse(objProductResourcesResponse.audio.code.ToString(), out iCode);

				switch (iCode)
				{
					case 200:
						CreateProductResourceTeacherSubmissionList(objProductResourcesResponse.pageLevelResponseSOList.audio);
						break;

					default:
						// The teacher-submission step ends here, so any reply other than 200 goes
						// straight to the download.
						DownloadResources();
						break;
				}
			}
			catch (Exception)
			{
				DownloadResources();
			}
		}


		// After response is received from insert operation.
		private void OnProducteResourceDeletedOrUploaded()
		{
			// Each finished upload or deletion adds one. With _iTotalProductResourcesToUpload at
			// 3, the third call makes the counts equal and runs one of the branches below.
			_iTotalProductResourcesUploaded += 1;
			// The branches are checked in order, so resource info takes priority over
			// teacher-submission info when both sync flags are on.
			if (_iTotalProductResourcesToUpload == _iTotalProductResourcesUploaded && _objProductViewModel != null && Network.IsAvailable && Config.SyncProductResources)
			{
				ServiceManager.Instance.GetProductResourcesInfo(_objProductViewModel.ID, LoginVM.Instance.Token);
			}


			else if ((_iTotalProductResourcesToUpload == _iTotalProductResourcesUploaded) && (_objProductViewModel != null) && (Network.IsAvailable) && (Config.SyncProductResourcesTeacherSubmission))
			{
				ServiceManager.Instance.GetProductResourcesSubmitToTeacherInfo(_objProductViewModel.ID, LoginVM.Instance.Token, LoginVM.Instance.UserName);
			}

			else if (_iTotalProductResourcesToUpload == _iTotalProductResourcesUploaded && _objProductViewModel != null)
			{ // case when there is an internet connection failure
				// This branch is also reached when the network is up but neither sync flag is set.
				PrepareJSON();
			}

			else if (_iTotalProductResourcesToUpload == _iTotalProductResourcesUploaded && _objProductViewModel == null)
			{
				// With no product view model, the work ends here: temporary files for the stored
				// product ID are removed and the reader UI is released.
				DeleteTempFiles(_strProductID);
				UnblockReaderUI(true);
			}
		}
		#endregion
	}
}
