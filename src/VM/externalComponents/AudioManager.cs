/*
 * Plays a product's audio by decrypting its file on a background thread. It then opens the
 * configured audio player page in the analytics-enabled internal browser, which later records a
 * "Heard" time-spent statement. While the worker runs, a please-wait popup is shown and several
 * toolbar controls are hidden. The worker stores the decrypted file's location as a file URL in
 * AudioPath.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.Properties;

using evranex.com.utils;
using evranex.com.magic.vm.Analytics;

namespace evranex.com.magic.vm.externalComponents
{
    public class AudioManager
    {
        private static AudioManager _objInstance;
        private Thread _objPlayAudio;
        public string AudioPath;
        
        private AudioManager()
        {
            if (_objInstance != null)
            {
                throw new InvalidOperationException("AudioManager can only be instantiated once. Please use Instance property for reference.");
            }
        }

        public static AudioManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new AudioManager();
                }
                return _objInstance;
            }
        }

        public void Open(string strProductID, string strProductName, string strKey, bool bRedownloaded)
        {
            // The path is the product folder, then the ID, a slash and the ID again with an
            // extension. For ID "P7" it ends in P7/P7 plus ogg on XP and mp3 on any other Windows
            // version.
            StringBuilder sbProductPath = new StringBuilder();
            sbProductPath.Append(Config.ProductLocalFilePath);
            sbProductPath.Append(strProductID);
            sbProductPath.Append("/");
            sbProductPath.Append(strProductID);
            if (CommonUtil.GetWindowsName().ToLower() == "xp")
            {
                sbProductPath.Append(CommonUtil.ConcatenateString(".", "ogg"));
            }
            else
            {
                sbProductPath.Append(CommonUtil.ConcatenateString(".", "mp3"));
            }

            evranex.com.magic.vm.PopupViewModel.Instance.PopupMessage = Resources.PLEASE_WAIT_MSG;
            evranex.com.magic.vm.PopupViewModel.Instance.DisplayMessagePopup = true;
            _objPlayAudio = new Thread(() =>
            {
                Thread.Sleep(500);

                // The key and redownload flag go to SecurityVM, which returns the path of the
                // decrypted copy used below.
                string newSource = SecurityVM.Instance.CreateDecryptedFile(sbProductPath.ToString(), strKey, bRedownloaded);
                AudioPath = "file:///" + newSource.Replace(@"\", @"/");
                StringBuilder sbAudioPageURL = new StringBuilder();
                sbAudioPageURL.Append("file:///");
                sbAudioPageURL.Append(evranex.com.magic.config.Config.AudioPlayerPath);
                // Invoke runs this block on the application's UI thread and blocks the worker
                // until it finishes, so the browser and popup are changed from the UI thread.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    AnalyticsEnabledInternalBrowserManager.Instance.Open(sbAudioPageURL.ToString(), strProductID, strProductName, ProductType.Audio, Verbs.Heard);
                    evranex.com.magic.vm.PopupViewModel.Instance.DisplayMessagePopup = false;
                }));

                Thread.CurrentThread.Abort();
            });
            // These controls are hidden at once, before decryption finishes, and are not restored
            // here.
            ComponentVisibilityManager.Instance.AssessmentButtonVisibility = false;
            ComponentVisibilityManager.Instance.SyncVisibility = false;
            ComponentVisibilityManager.Instance.AssignmentButtonVisibility = false;
            ComponentVisibilityManager.Instance.NotificationVisibility = false;
            ComponentVisibilityManager.Instance.TeacherNotificationVisibility = false;
            _objPlayAudio.Start();
        }// Open
    }
}
