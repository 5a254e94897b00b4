/*
 * Manages the signed-in user's profile image: uploading a local PNG, asking the service for the
 * current image, and telling the view when to reload it. Uploads go through FileUploader objects
 * kept in _objUploaders until they report completion or error. Either outcome unhooks the
 * handlers, drops the uploader and clears the local profile-image folder, and success also
 * re-fetches the image and raises LoadProfileImage. The shared ServiceManager's fetch and download
 * events feed the ProfileImageFlag and ProfileImageDownloadComplete properties. One lazily created
 * instance is shared, and its constructor wires the ServiceManager handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Data.Linq;
using System.Windows;
using evranex.com.magic.config;
using evranex.com.magic.model;
using evranex.com.magic.events;
using evranex.com.magic.commands;
using System.IO;
using evranex.com.utils;
using MvvmFoundation.Wpf;
using FocusVMLib;

namespace evranex.com.magic.vm
{
    public class WebCamManager : ObservableObject
    {
        private bool _bDisplayWebCam;
        private static WebCamManager _objInstance;

        private ServiceManager _objServiceManager;

        private bool _bProfileImageFlag;

        /// <summary>
        /// Holds each in-flight uploader so it stays referenced until its completion or error
        /// handler removes it.
        /// </summary>
        private List<FileUploader> _objUploaders;

        public event EventHandler LoadProfileImage;
        private ICommand _objUploadProfileImage;

        private bool _bProfileImageDownloadComplete;

        public WebCamManager()
        {
            _objServiceManager = ServiceManager.Instance;
            _objServiceManager.FetchProfileImageResponseReceived += new EventHandler<RestServiceResponseEventArgs>(OnFetchProfileImageResponseReceived);
            _objServiceManager.ProfileImageDownloadComplete += new EventHandler(OnProfileImageDownloadComplete);
            _objUploaders = new List<FileUploader>();
        }

        #region Methods

        public ICommand UploadProfileImage
        {
            get
            {
                if (_objUploadProfileImage == null)
                {
                    // The command can always execute; it is created once and reused on later
                    // reads.
                    _objUploadProfileImage = new DelegateCommand(OnUploadProfileImageButtonClick, () => { return true; });
                }
                return _objUploadProfileImage;
            }
        }

        public static WebCamManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new WebCamManager();
                }
                return _objInstance;
            }
        }

        public bool DisplayWebCam
        {
            get
            {
                return _bDisplayWebCam;
            }
            set
            {
                _bDisplayWebCam = value;
                RaisePropertyChanged("DisplayWebCam");
            }
        }

        /// <summary>
        /// Raises a change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool ProfileImageFlag
        {
            get
            {
                return _bProfileImageFlag;
            }
            set
            {
                _bProfileImageFlag = value;
                RaisePropertyChanged("ProfileImageFlag");
            }
        }
        public bool ProfileImageDownloadComplete
        {
            get
            {
                return _bProfileImageDownloadComplete;
            }
            set
            {
                _bProfileImageDownloadComplete = value;
                RaisePropertyChanged("ProfileImageDownloadComplete");
            }
        }

        /// <summary>
        /// A finished download sets both properties, marking the image as available.
        /// </summary>
        private void OnProfileImageDownloadComplete(object sender, EventArgs e)
        {
            ProfileImageDownloadComplete = true;
            ProfileImageFlag = true;
        }

        /// <summary>
        /// The configured URL is a template. For example, with user alice and tenant t1, [USERNAME]
        /// becomes alice and [TENANT] becomes t1 wherever they appear. The file is sent with
        /// content type image/png.
        /// </summary>
        private void UploadFile(string strUserName, string strTenant, string strFilePath)
        {
            StringBuilder url = new StringBuilder(Config.UploadProfileImageURL);
            url.Replace("[USERNAME]", strUserName);
            url.Replace("[TENANT]", strTenant);

            FileUploader uploader = new FileUploader(url.ToString(), strFilePath, "image/png", null, string.Empty);
            uploader.UploadComplete += new EventHandler(OnUploadComplete);
            uploader.UploadError += new EventHandler(OnUploadError);
            uploader.Upload();

            _objUploaders.Add(uploader);
        }

        private void OnUploadComplete(object sender, EventArgs e)
        {
            FileUploader uploader = (FileUploader)sender;
            // Removing a freshly built delegate works because delegates compare equal when they
            // share target and method, so this detaches the handler added in UploadFile.
            uploader.UploadComplete -= new EventHandler(OnUploadComplete);
            uploader.UploadError -= new EventHandler(OnUploadError);
            _objUploaders.Remove(uploader);

            // After a successful upload the server copy is requested again and listeners are told
            // to reload. The local upload file is then removed with the rest of the folder.
            FetchProfileImage();

            if (LoadProfileImage != null)
            {
                LoadProfileImage(this, new EventArgs());
            }

            if (Directory.Exists(Config.UserProfileImage))
            {
                RemoveProfileImages();
            }
        }

        private void OnUploadError(object sender, EventArgs e)
        {
            FileUploader uploader = (FileUploader)sender;
            uploader.UploadComplete -= new EventHandler(OnUploadComplete);
            uploader.UploadError -= new EventHandler(OnUploadError);
            _objUploaders.Remove(uploader);
            if (Directory.Exists(Config.UserProfileImage))
            {
                RemoveProfileImages();
            }
        }

        /// <summary>
        /// The choice depends only on whether the response's string form is empty: a non-empty
        /// response clears ProfileImageFlag, and an empty one sets it.
        /// </summary>
        private void OnFetchProfileImageResponseReceived(object sender, RestServiceResponseEventArgs e)
        {
            try
            {
                var response = e.Response;
                int iStatus = 0;
                if (response.ToString() != string.Empty)
                {
                    int.TryParse(response.code.ToString(), out iStatus);
                    ProfileImageFlag = false;
                }
                else
                {
                   
                        ProfileImageFlag = true;
                 

                }


            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "OnFetchProfileImageResponseReceived() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Builds the image address from configuration and the logged-in user, for example
        /// ProfileURL?tenant=t1&amp;wd=150&amp;ht=150&amp;userName=alice, requesting a 150 by 150
        /// image.
        /// </summary>
        private BitmapImage ConvertToImage(Binary binary)
        {
            StringBuilder strUri = new StringBuilder();
            strUri.Append(Config.ProfileURL);
            strUri.Append("?tenant=");
            strUri.Append(Config.Tenant);
            strUri.Append("&wd=150&ht=150&userName=");
            strUri.Append(LoginVM.Instance.UserName);

            return new BitmapImage(new Uri(strUri.ToString()));
        }

        /// <summary>
        /// Reads the whole file into one byte array sized from the stream length.
        /// </summary>
        private static byte[] ImageToBinary(string imagePath)
        {
            FileStream fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[fs.Length];
            fs.Read(buffer, 0, (int)fs.Length);
            fs.Close();
            return buffer;
        }

        public void OnUploadProfileImageButtonClick()
        {
            // Uploads a fixed file name, UserProfileImageToUpload with the png extension, from the
            // profile-image folder under the current user name and tenant.
            UploadFile(LoginVM.Instance.UserName, Config.Tenant, Config.UserProfileImage + "\\UserProfileImageToUpload" + CommonUtil.ConcatenateString(".", "png"));

        }

        public void FetchProfileImage()
        {
            try
            {
                // Width and height are passed as strings, matching the 150 by 150 size used in
                // ConvertToImage. Exceptions raised while starting the request are logged rather
                // than thrown.
                _objServiceManager.FetchProfileImage(Config.Tenant, "150", "150", LoginVM.Instance.UserName);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "FetchProfileImage() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Deletes only the files directly inside the folder and leaves subfolders. A file that
        /// cannot be deleted is logged, and the loop moves on to the rest.
        /// </summary>
        public void RemoveProfileImages()
        {
            if (!Directory.Exists(Config.UserProfileImage))
            {
                return;
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(Config.UserProfileImage);
            FileInfo[] fileList = directoryInfo.GetFiles();
            foreach (FileInfo file in fileList)
            {
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {
                    HandleException.ExceptionLogging(Config.LogFile, "RemoveProfileImages() " + ex.Message, ex.StackTrace, Config.WriteLog);
                }
            }
        }

        /// <summary>
        /// Raises LoadProfileImage without fetching, for an image that is already downloaded, as
        /// the persistent-login path uses it.
        /// </summary>
        public void LoadDownloadedProfileImage()
        {
            if (LoadProfileImage != null)
            {
                LoadProfileImage(this, new EventArgs());
            }
        }

        #endregion
    }
}
