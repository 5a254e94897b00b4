/**
 * VideoManager
 * 
 * Class intercepts calls for handling component events from Magic
 * Simulates class properties and methods required by Magic to handle
 * loading and opening of videos and PDFs
 * 
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.vm.Analytics;
using evranex.com.utils;
using System.Diagnostics;
using System.IO;
using System.Windows;
using evranex.com.magic.config;

namespace evranex.com.magic.vm.externalComponents
{
    /// <summary>
    /// Plays a video product by decrypting it on a worker thread and then showing the Video
    /// component in the app.
    /// </summary>
    public class VideoManager : ExternalComponent
    {
        #region Variable Declaration

        #region Private Variables

        // object instance holds only one instance of VideoManager class
        private static VideoManager _objInstance;

        // ojb start date holds the start date
        private DateTime _objStartDateTime;

        // thread instance to open video in thread
        private Thread _objPlayVideo;        

        #endregion

        #region Public Variables

        // variable to hold the video file path location
        public string Source { get; private set; }
        
        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Creating a private constructor ensures that no other instances of this class instances
        /// can be created except internally        
        /// Assigning it our singleton instance
        /// <see cref="VideoManager"/>
        /// </summary>
        private VideoManager()
            : base(Component.Video)
        {
            // _objInstance is assigned at the end of this constructor, so any second construction
            // throws.
            if (_objInstance != null)
            {
                throw new InvalidOperationException("VideoManager can be instantiated only once");
            }
            this.PType = ProductType.Video;
            _objInstance = this;
        }

        /// <summary>
        /// Instance of the class
        /// </summary>
        public static VideoManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new VideoManager();
                }

                return _objInstance;
            }
        }

        #endregion

        #region Class Methods

        /// <summary>
        /// Play video
        /// </summary>
        public bool Open(string strProductID, string strProductTitle, string strKey)
        {
            // Set current ID and Title
            this.ID = strProductID;
            this.Title = strProductTitle;

            // construct Path string
            StringBuilder sbProductPath = new StringBuilder();
            sbProductPath.Append(config.Config.ProductLocalFilePath);
            sbProductPath.Append(strProductID);
            sbProductPath.Append("\\");
            sbProductPath.Append(strProductID);
            sbProductPath.Append(CommonUtil.ConcatenateString(".", "mp4"));

            // Only an existing <ProductLocalFilePath><id>\<id>.mp4 is accepted. If it is missing,
            // the user sees the unsupported-format message and false is returned.
            if (File.Exists(sbProductPath.ToString()))
            {
                // display please wait popup
                PopupViewModel.Instance.PopupMessage = Properties.Resources.PLEASE_WAIT_MSG;
                PopupViewModel.Instance.DisplayMessagePopup = true;

                // start a thread to create the video and load it after
                this._objPlayVideo = new Thread(() =>
                {
                    Thread.Sleep(500);

                    // The returned decrypted path becomes Source, which is deleted when the video
                    // is closed.
                    string strDecryptedFilePath = evranex.com.magic.vm.SecurityVM.Instance.CreateDecryptedFile(sbProductPath.ToString(), strKey, false);
                    this.Source = strDecryptedFilePath;

                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                    {
                        // Call Component and Product View Events to Show Component
                        _objStartDateTime = DateTime.Now;
                        SetAttempted("product");
                        // ShowComponent is raised before Visible is set and with this manager's
                        // own type. OnShowComponentEvent therefore does not treat this as a close.
                        ComponentViewManager.ShowComponent(this.Type);
                        this.Visible = true;

                        PopupViewModel.Instance.DisplayMessagePopup = false;
                    }));

                    Thread.CurrentThread.Abort();
                });

                // Hidden before decryption starts, including the admin button that the audio path
                // leaves alone; none are restored here.
                ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
                ComponentVisibilityManager.Instance.SyncVisibility = false; 
                ComponentVisibilityManager.Instance.AssignmentButtonVisibility = false;
                ComponentVisibilityManager.Instance.NotificationVisibility = false;
                ComponentVisibilityManager.Instance.TeacherNotificationVisibility = false;
                ComponentVisibilityManager.Instance.AdminButtonVisible = false;

                this._objPlayVideo.Start();

                // True means decryption was started, not that playback succeeded.
                return true;
            } 
            else
            {
                CommonUtil.ShowMessage(Properties.Resources.UNSUPPORTED_VIDEO_FORMAT);

                return false;
            }
        }

        /// <summary>
        /// Need to check that the participant have already installed the registry
        /// </summary>
        private bool IsVLCPlayerInstalled()
        {
            String VLCPlugin = @"VideoLAN.VLCPlugin";

            // Detection rests only on the class registration key existing under HKEY_CLASSES_ROOT.
            var objKey = Registry.ClassesRoot.OpenSubKey(VLCPlugin);
            if (objKey != null)
            {
                objKey.Close();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Alert User incase there is no VLC Player that was found
        /// </summary>
        private void AskForPlayerDownload()
        {
            System.Action objOnYes = new System.Action(delegate
            {
                Process.Start("http://www.videolan.org/vlc/download-windows.html");
            });

            // Construct the message to show to the user              
            string strAlertMessage = Properties.Resources.SOFTWARE_REQUIRED;
            strAlertMessage = strAlertMessage.Replace("{@missing_software}", Properties.Resources.LATEST_VERSION_OF_TXT + "VLC Media Player");
            
            // Display the message alert
            CommonUtil.ShowMessage(strAlertMessage, MessageBoxButton.YesNo, objOnYes, null, null);
        }

        #endregion

        #region Internal Events

        /// <summary>
        /// This event is dispatched when a component is shown
        /// </summary>
        internal override void OnShowComponentEvent(object sender, ShowComponentEventArgs e)
        {            
            // Process Event when Video players is visible and other component View is called
            if (e.Type != this.Type && Visible)
            {
                //Open video is closed
                TimeSpan ts = DateTime.Now.Subtract(_objStartDateTime);
                // Time spent is floored to whole seconds, e.g. 61.9 s is reported as "61".
                SetTimeSpent(Math.Floor(ts.TotalSeconds).ToString(), Verbs.Read, "product");

                // Set Status to hidden
                this.Visible = false;

                // close decrypted file
                File.Delete(Source);
            }
        }

        #endregion
    }
}
