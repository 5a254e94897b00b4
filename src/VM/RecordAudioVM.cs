/*
 * View model for an audio recorder and player panel, shared through a lazily created instance
 * whose bool properties tell the view which grids and buttons to show. OnStartRecordingAudio opens
 * a 44.1 kHz mono NAudio WaveIn and writes each captured buffer to a .wav file in the user's
 * attachments folder. OnStopRecordingAudio stops the device, and its RecordingStopped handler
 * disposes the device and writer. Playback goes through PlayAudio, which drives a WPF MediaPlayer
 * on the UI dispatcher and starts or stops a DispatcherTimer that shows the elapsed position.
 * PlayAttachedAudio plays a local path directly or, for an http(s) URL, uses a cached copy or
 * downloads the file and plays it when the download completes.
 */
using MvvmFoundation.Wpf;
using System;
using NAudio.Wave;
using System.IO;
using System.Threading;
using System.Windows.Threading;

using evranex.com.magic.events;
using evranex.com.magic.backgroundTasks;
using evranex.com.magic.config;
using evranex.com.magic.vo;
using evranex.com.utils;

using System.Diagnostics;

namespace evranex.com.magic.vm
{

    public class RecordAudioVM : ObservableObject
    {
        /// <summary>
        /// Backing delegate for AttachAudio, invoked by OnAttachAudio with the current file path.
        /// </summary>
        private EventHandler<AttachAudioEventArgs> _objAttachAudio;
        public event EventHandler<AttachAudioEventArgs> AttachAudio
        {
            // Lock-free subscribe: combine against a snapshot and publish with CompareExchange
            // only if no other thread changed the field meanwhile, retrying otherwise.
            add
            {
                var handler = _objAttachAudio;
                EventHandler<AttachAudioEventArgs> exchanged;
                do
                {
                    exchanged = handler;
                    var copy = (EventHandler<AttachAudioEventArgs>)Delegate.Combine(exchanged, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _objAttachAudio, copy, exchanged);
                } while (!ReferenceEquals(handler, exchanged));
            }
            // Mirror of add: remove from a snapshot and retry until the field was unchanged during
            // the swap.
            remove
            {
                var handler = _objAttachAudio;
                EventHandler<AttachAudioEventArgs> exchanged;
                do
                {
                    exchanged = handler;
                    var copy = (EventHandler<AttachAudioEventArgs>)Delegate.Remove(exchanged, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _objAttachAudio, copy, exchanged);
                } while (!ReferenceEquals(handler, exchanged));
            }
        }

        private bool _bShowAnimation;
        public bool ShowAnimation
        {
            get { return _bShowAnimation; }
            set
            {
                _bShowAnimation = value;
                RaisePropertyChanged("ShowAnimation");
            }
        }

        /// <summary>
        /// Name of the running operation: record while recording, play, replay or pause as
        /// lower-cased by PlayAudio, and empty after a stop.
        /// </summary>
        public string CurrentProcess
        {
            get { return _strCurrentProcess; }
            set
            {
                _strCurrentProcess = value;
                RaisePropertyChanged("CurrentProcess");
            }
        }

        /// <summary>
        /// Set by ShowRecorder and placed after ASGN- in the recorded file's name.
        /// </summary>
        private string _strAssignmentID;
        /// <summary>
        /// Attachments folder plus user name, set when recording starts or a URL is played;
        /// downloads and recordings land here.
        /// </summary>
        private string _strUserDirectory = string.Empty;
        /// <summary>
        /// File last recorded, downloaded or played through PlayAudio, and the path OnAttachAudio
        /// hands on; PlayAttachedAudio with a local path leaves it unchanged.
        /// </summary>
        private string _strAudioFile = string.Empty;
        private string _strCurrentProcess = string.Empty;

        /// <summary>
        /// One client reused for every download; StartDownload attaches its handlers and
        /// DownloadCompleted removes them.
        /// </summary>
        private DownloadFileAsyncExtended _objDownloadClient = new DownloadFileAsyncExtended();

        /// <summary>
        /// True while the audio shown is an existing attachment; stop, pause and play-end then
        /// leave AttachAudioEnability false.
        /// </summary>
        private bool _bAttachedAudio;
        /// <summary>
        /// Current player: created anew by play and PlayAttachedAudio, reused by replay, pause and
        /// stop, and read by PlayTimer on every tick.
        /// </summary>
        System.Windows.Media.MediaPlayer background;


        /// <summary>
        /// Each visibility flag below raises PropertyChanged under its own name so the bound view
        /// refreshes; the On and Show methods set them in groups.
        /// </summary>
        private bool _bStartRecordingVisibility;
        public bool StartRecordingVisibility
        {
            get { return _bStartRecordingVisibility; }
            set
            {
                _bStartRecordingVisibility = value;
                RaisePropertyChanged("StartRecordingVisibility");
            }
        }

        private bool _bRecordAudioGridVisibility;
        public bool RecordAudioGridVisibility
        {
            get { return _bRecordAudioGridVisibility; }
            set
            {
                _bRecordAudioGridVisibility = value;
                RaisePropertyChanged("RecordAudioGridVisibility");
            }
        }

        private bool _bPlayAudioGridVisibility;
        public bool PlayAudioGridVisibility
        {
            get { return _bPlayAudioGridVisibility; }
            set
            {
                _bPlayAudioGridVisibility = value;
                RaisePropertyChanged("PlayAudioGridVisibility");
            }
        }
        private bool _bPlayAudioVisibility;
        public bool PlayAudioVisibility
        {
            get { return _bPlayAudioVisibility; }
            set
            {
                _bPlayAudioVisibility = value;
                RaisePropertyChanged("PlayAudioVisibility");
            }
        }
        private bool _bStopAudioVisibility;
        public bool StopAudioVisibility
        {
            get { return _bStopAudioVisibility; }
            set
            {
                _bStopAudioVisibility = value;
                RaisePropertyChanged("StopAudioVisibility");
            }
        }
        private bool _bAttachAudioEnability;
        public bool AttachAudioEnability
        {
            get { return _bAttachAudioEnability; }
            set
            {
                _bAttachAudioEnability = value;
                RaisePropertyChanged("AttachAudioEnability");
            }
        }
        private bool _bReplayAudioVisibility;
        public bool ReplayAudioVisibility
        {
            get { return _bReplayAudioVisibility; }
            set
            {
                _bReplayAudioVisibility = value;
                RaisePropertyChanged("ReplayAudioVisibility");
            }
        }
        private bool _bRecording;
        public bool Recording
        {
            get { return _bRecording; }
            set
            {
                _bRecording = value;
                RaisePropertyChanged("Recording");
            }
        }

        /// <summary>
        /// Created on first access to Instance.
        /// </summary>
        private static RecordAudioVM _objInstance;
        public static RecordAudioVM Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new RecordAudioVM();
                }

                return _objInstance;
            }
        }

        /// <summary>
        /// Capture device and wav writer; both are non-null only from OnStartRecordingAudio until
        /// RecordingStopped disposes them.
        /// </summary>
        private WaveIn _objWaveInSource = null;
        private WaveFileWriter _objWaveFile = null;

        private string _strAudioFilePath;
        /// <summary>
        /// Path of the latest recording, set when recording starts.
        /// </summary>
        public string AudioFilePath
        {
            get { return _strAudioFilePath; }
            set
            {
                _strAudioFilePath = value;
            }
        }
        /// <summary>
        /// Only the first e.BytesRecorded bytes of the buffer hold audio; flushing after each chunk
        /// pushes it to disk while capture goes on, and the null check skips buffers arriving after
        /// the writer is gone.
        /// </summary>
        private void waveSource_DataAvailable(object sender, WaveInEventArgs e)
        {
            if (_objWaveFile != null)
            {
                _objWaveFile.Write(e.Buffer, 0, e.BytesRecorded);
                _objWaveFile.Flush();
            }
        }
        /// <summary>
        /// WaveIn raises this after StopRecording or when capture ends on an error; the UI stop
        /// logic runs first, then the device and writer are disposed, which closes the wav file,
        /// and both are nulled.
        /// </summary>
        private void waveSource_RecordingStopped(object sender, StoppedEventArgs e)
        {
            OnStopRecordingAudio();

            if (_objWaveInSource != null)
            {
                _objWaveInSource.Dispose();
                _objWaveInSource = null;
            }

            if (_objWaveFile != null)
            {
                _objWaveFile.Dispose();
                _objWaveFile = null;
            }
        }

        private Thread _objThread;
        /// <summary>
        /// Runs ThreadRecordAudio.Recording on its own thread alongside the capture; a
        /// ThreadStateException from Start is swallowed.
        /// </summary>
        private void StartAudioRecordingThread()
        {
            ThreadRecordAudio objThreadRecordAudio = new ThreadRecordAudio();
            _objThread = new Thread(new ThreadStart(objThreadRecordAudio.Recording));
            try
            {
                _objThread.Start();
            }
            catch (ThreadStateException) { }
        }

        /// <summary>
        /// Aborts the helper thread, ignores any exception and forgets the reference.
        /// </summary>
        private void StopAudioRecordingThread()
        {
            try
            {
                if (_objThread != null)
                {
                    _objThread.Abort();
                    _objThread = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Playback reached the end: show Replay, hide Stop, allow attaching unless this is an
        /// attached file, and stop the player, which also resets the time text.
        /// </summary>
        private void OnPlayComplete()
        {
            PlayAudioVisibility = false;
            ReplayAudioVisibility = true;
            StopAudioVisibility = false;
            if (!_bAttachedAudio)
            {
                AttachAudioEnability = true;
            }
            PlayAudio("stop");
        }

        /// <summary>
        /// Runs synchronously on the application dispatcher, so the MediaPlayer and the
        /// DispatcherTimer are created and used on the UI thread whichever thread calls. The action
        /// is matched case-insensitively and an unknown one does nothing. Replay, pause and stop
        /// use the existing player, so a play must have created it first.
        /// </summary>
        private void PlayAudio(string strAction)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(
                            () =>
                            {
                                switch (strAction.ToLower())
                                {
                                    case "play":
                                        {
                                            CurrentProcess = strAction.ToLower();
                                            // Each play gets a fresh player opened on
                                            // _strAudioFile, and MediaEnded is wired to it after
                                            // Play starts.
                                            background = new System.Windows.Media.MediaPlayer();
                                            background.Open(new Uri(_strAudioFile));
                                            background.Play();

                                            StopPauseAudioPlayTimer(strAction.ToLower());
                                            background.MediaEnded += new EventHandler(background_MediaEnded);
                                            break;
                                        }
                                    case "replay":
                                        {
                                            CurrentProcess = strAction.ToLower();
                                            background.Play();

                                            StopPauseAudioPlayTimer(strAction.ToLower());
                                            // Removing before adding keeps exactly one MediaEnded
                                            // subscription on the reused player, so OnPlayComplete
                                            // runs once per end.
                                            background.MediaEnded -= new EventHandler(background_MediaEnded);
                                            background.MediaEnded += new EventHandler(background_MediaEnded);
                                            break;
                                        }
                                    case "pause":
                                        {
                                            CurrentProcess = strAction.ToLower();
                                            background.Pause();
                                            StopPauseAudioPlayTimer(strAction.ToLower());
                                            break;
                                        }
                                    case "stop":
                                        {
                                            background.Stop();
                                            CurrentProcess = string.Empty;
                                            StopPauseAudioPlayTimer(strAction.ToLower());
                                            break;
                                        }
                                }

                            }
                        )
                    );
        }

        void background_MediaEnded(object sender, EventArgs e)
        {
            OnPlayComplete();
        }

        #region Download Filtered Sentences
        /// <summary>
        /// Downloads a remote attachment into _strUserDirectory, which the caller sets first, under
        /// the URL's file name; playback starts from DownloadCompleted. The DownloadParams token
        /// travels with the request and returns in the progress and completion events.
        /// </summary>
        private void StartDownload(string strServerPath, string strAudioFileName)
        {
            try
            {
                ShowAnimation = true;

                _objDownloadClient.DownloadProgressChanged += new EventHandler<FileDownloadProgressChangedEventArgs>(DownloadProgressChanged);
                _objDownloadClient.DownloadCompleted += new EventHandler<FileDownloadCompletedEventArgs>(DownloadCompleted);
                _objDownloadClient.ProgressUpdateFrequency = DownloadFileAsyncExtended.UpdateFrequency.Quick;

                //Create the user directory, if it doesn't exist
                if (!Directory.Exists(_strUserDirectory))
                {
                    CommonUtil.createDirectory(_strUserDirectory);
                }

                _strAudioFile = _strUserDirectory + "\\" + strAudioFileName;
                DownloadParams objParams = new DownloadParams()
                {
                    Uri = new Uri(strServerPath),
                    Path = _strAudioFile,
                    ExtraInfo = strAudioFileName
                };

                _objDownloadClient.DowloadFileAsync(strServerPath, _strAudioFile, objParams, false);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "StartDownload() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Copies the byte counts from the event onto the request's token.
        /// </summary>
        private void DownloadProgressChanged(object sender, FileDownloadProgressChangedEventArgs e)
        {
            try
            {
                DownloadParams objToken = ((DownloadParams)(e.userToken));
                objToken.TotalByte = e.TotalBytesToReceive;
                objToken.ReceivedByte = e.BytesReceived;
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "DownloadProgressChanged() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Detaches both handlers so the next StartDownload does not subscribe twice, clears the
        /// busy animation and plays the downloaded file.
        /// </summary>
        private void DownloadCompleted(object sender, FileDownloadCompletedEventArgs e)
        {
            DownloadParams objParameters = (DownloadParams)(e.userToken);
            try
            {
                System.Threading.Thread.Sleep(100);
                _objDownloadClient.DownloadProgressChanged -= new EventHandler<FileDownloadProgressChangedEventArgs>(DownloadProgressChanged);
                _objDownloadClient.DownloadCompleted -= new EventHandler<FileDownloadCompletedEventArgs>(DownloadCompleted);
                ShowAnimation = false;

                PlayAudio("play");
                
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "DownloadCompleted() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }
        #endregion

        private int _iTimeElapsedInRecording;
        /// <summary>
        /// Reset to 0 when recording starts, when a stop fails and when the view is reset.
        /// </summary>
        public int TimeElapsedInRecording
        {
            get { return _iTimeElapsedInRecording; }
            set
            {
                _iTimeElapsedInRecording = value;
                RaisePropertyChanged("TimeElapsedInRecording");
            }
        }

        private string _strTimeElapsedInPlaying;
        public string TimeElapsedInPlaying
        {
            get { return _strTimeElapsedInPlaying; }
            set
            {
                _strTimeElapsedInPlaying = value;
                RaisePropertyChanged("TimeElapsedInPlaying");
            }
        }

        /// <summary>
        /// Refreshes TimeElapsedInPlaying while audio plays; StopPauseAudioPlayTimer creates,
        /// restarts or drops it.
        /// </summary>
        private DispatcherTimer _dtPlayAudioTimer;
        /// <summary>
        /// Formats the player position as two-digit hours, minutes and seconds joined by " : "; 1
        /// minute 5 seconds gives "00 : 01 : 05". Hours is the TimeSpan hour component, so whole
        /// days are not shown.
        /// </summary>
        private void PlayTimer(object sender, EventArgs e)
        {
            string strHour = (background.Position.Hours <= 9 ? "0" + background.Position.Hours.ToString() : background.Position.Hours.ToString());
            string strMins = (background.Position.Minutes <= 9 ? "0" + background.Position.Minutes.ToString() : background.Position.Minutes.ToString());
            string strSecs = (background.Position.Seconds <= 9 ? "0" + background.Position.Seconds.ToString() : background.Position.Seconds.ToString());

            TimeElapsedInPlaying = strHour + " : " + strMins + " : " + strSecs;
        }

        /// <summary>
        /// Play and replay create the timer or reuse and restart it. Pause stops and drops it and
        /// keeps the last time text. Stop and any other action also reset the text to 00 : 00 : 00.
        /// </summary>
        private void StopPauseAudioPlayTimer(string strAction)
        {
            switch (strAction.ToLower())
            {
                case "play":
                case "replay":
                    if (_dtPlayAudioTimer == null)
                    {
                        _dtPlayAudioTimer = new DispatcherTimer();
                    }
                    else
                    {
                        _dtPlayAudioTimer.Stop();  // restart time if play again
                    }

                    _dtPlayAudioTimer.Interval = new TimeSpan(0, 0, 0);
                    _dtPlayAudioTimer.Tick += new EventHandler(PlayTimer);
                    _dtPlayAudioTimer.Start();

                    break;
                case "pause":
                    if (_dtPlayAudioTimer != null)
                    {
                        _dtPlayAudioTimer.Stop();
                    }
                    _dtPlayAudioTimer = null;
                    break;
                case "stop":
                default:
                    if (_dtPlayAudioTimer != null)
                    {
                        _dtPlayAudioTimer.Stop();
                    }

                    _dtPlayAudioTimer = null;
                    TimeElapsedInPlaying = "00 : 00 : 00";
                    break;
            }
        }

        /// <summary>
        /// Plays _strAudioFile from the start with a new player: Play and Replay hidden, Stop
        /// shown, attaching disabled while it plays.
        /// </summary>
        public void OnPlayAudio()
        {
            try
            {
                PlayAudioVisibility = false;
                ReplayAudioVisibility = false;
                StopAudioVisibility = true;
                AttachAudioEnability = false;
                ShowAnimation = false;
                
                PlayAudio("play");

            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "OnPlayAudio() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Shows Replay, hides Stop and re-enables attaching only for a fresh recording, then stops
        /// the player and resets the timer.
        /// </summary>
        public void OnStopAudio()
        {
            try
            {
                ReplayAudioVisibility = true;
                StopAudioVisibility = false;
                ShowAnimation = false;
                if (!_bAttachedAudio)
                {
                    AttachAudioEnability = true;
                }

                PlayAudio("stop");
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "OnStopAudio() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }
        /// <summary>
        /// Same buttons as stop, but the player is paused, so a later replay continues from the
        /// paused position and the time text stays as it was.
        /// </summary>
        public void OnPauseAudio()
        {
            try
            {
                ReplayAudioVisibility = true;
                StopAudioVisibility = false;
                ShowAnimation = false;
                if (!_bAttachedAudio)
                {
                    AttachAudioEnability = true;
                }

                PlayAudio("pause");
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "OnPauseAudio() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Calls Play on the existing player, which continues from its current position, and
        /// restarts the timer.
        /// </summary>
        public void OnReplayAudio()
        {
            try
            {
                ReplayAudioVisibility = false;
                StopAudioVisibility = true;
                AttachAudioEnability = false;
                ShowAnimation = false;

                PlayAudio("replay");

            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "OnReplayAudio() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Sets up a 44,100 Hz mono WaveIn, wires its events, makes sure the user folder exists and
        /// names the file from the assignment ID and user name with a .wav extension. It opens the
        /// writer before StartRecording, so the first DataAvailable already finds a writer.
        /// </summary>
        public void OnStartRecordingAudio()
        {
            try
            {
                CurrentProcess = "record";
                TimeElapsedInRecording = 0;
                _objWaveInSource = new WaveIn();
                _objWaveInSource.WaveFormat = new WaveFormat(44100, 1);

                _objWaveInSource.DataAvailable += new EventHandler<WaveInEventArgs>(waveSource_DataAvailable);
                _objWaveInSource.RecordingStopped += new EventHandler<StoppedEventArgs>(waveSource_RecordingStopped);

                _strUserDirectory = Config.AttachmentsFolder + LoginVM.Instance.UserName;
                //Create the user directory, if it doesn't exist
                if (!Directory.Exists(_strUserDirectory))
                {
                    CommonUtil.createDirectory(_strUserDirectory);
                }

                string strAttachmentFile = CommonUtil.CreateFileName("ASGN-" + _strAssignmentID, LoginVM.Instance.UserName, CommonUtil.ConcatenateString(".", "wav"));
                _strAudioFile = _strUserDirectory + "\\" + strAttachmentFile;
                _objWaveFile = new WaveFileWriter(_strAudioFile, _objWaveInSource.WaveFormat);
                _objWaveInSource.StartRecording();

                RecordAudioGridVisibility = true;
                PlayAudioGridVisibility = false;
                StartRecordingVisibility = true;
                AudioFilePath = _strAudioFile;

                // The helper thread starts only after capture started; an exception before this
                // point leaves it unstarted.
                StartAudioRecordingThread();

            }
            catch (Exception ex)
            {
                // The stop call switches to the player grid, so the grid state seen before it is
                // restored: if the recorder grid was showing, it stays shown.
                bool bRecordingState = RecordAudioGridVisibility;
                OnStopRecordingAudio();

                if (bRecordingState)
                {
                    RecordAudioGridVisibility = true;
                    PlayAudioGridVisibility = false;
                }
                else
                {
                    RecordAudioGridVisibility = false;
                    PlayAudioGridVisibility = true;
                }
                Recording = false;
                // NAudio reports a missing input device with a message whose first word is
                // BadDeviceId, and that case shows the microphone-not-detected message.
                if (ex.Message.Split(' ')[0] == "BadDeviceId")
                {
                    CommonUtil.ShowMessage(evranex.Properties.Resources.MIC_NOT_DETECTED);
                }
                HandleException.ExceptionLogging(Config.LogFile, "OnStartRecordingAudio() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Stop without the duration-ended message.
        /// </summary>
        public void OnStopRecordingAudio()
        {
            OnStopRecordingAudio(false);
        }

        /// <summary>
        /// Switches to the player with Play shown and attaching allowed, then asks the device to
        /// stop; the RecordingStopped handler does the disposal. A true argument adds a message
        /// that the allowed duration ended. If no device exists, StopRecording throws, and the
        /// catch clears the recording time and process name, keeping the view changes already made.
        /// </summary>
        public void OnStopRecordingAudio(bool bRecordingStoppedForcefully)
        {
            try
            {
                PlayAudioVisibility = true;
                ReplayAudioVisibility = false;
                StopAudioVisibility = false;
                ShowAnimation = false;
                _bAttachedAudio = false;
                AttachAudioEnability = true;
                StartRecordingVisibility = false;
                RecordAudioGridVisibility = false;
                PlayAudioGridVisibility = true;

                _objWaveInSource.StopRecording();


                if (bRecordingStoppedForcefully)
                {
                    CommonUtil.ShowMessage(evranex.Properties.Resources.ATTACHMENT_DURATION_COMPLETE);
                }
                CurrentProcess = string.Empty;

                StopAudioRecordingThread();
            }
            catch (Exception ex)
            {
                TimeElapsedInRecording = 0;
                CurrentProcess = string.Empty;

                HandleException.ExceptionLogging(Config.LogFile, "OnStopRecordingAudio() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Raises AttachAudio with the current file path only when someone has subscribed.
        /// </summary>
        public void OnAttachAudio()
        {
            try
            {
                if (_objAttachAudio != null)
                {
                    AttachAudioEventArgs e = new AttachAudioEventArgs();
                    e.AudioPath = _strAudioFile;
                    _objAttachAudio(this, e);
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "OnAttachAudio() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        public void ShowPlayer()
        {
            RecordAudioGridVisibility = false;
            PlayAudioGridVisibility = true;
            ShowAnimation = false;
        }

        /// <summary>
        /// Stores the assignment ID that OnStartRecordingAudio puts in the next file name, then
        /// shows the recorder grid.
        /// </summary>
        public void ShowRecorder(string strAssignmentID)
        {
            _strAssignmentID = strAssignmentID;
            RecordAudioGridVisibility = true;
            PlayAudioGridVisibility = false;
            ShowAnimation = false;
        }
        /// <summary>
        /// Plays an existing attachment and marks it attached, so attaching stays disabled after
        /// stop, pause or play-end. For an http(s) URL the last path segment is the local name in
        /// the user folder: a URL ending in /clips/a.wav looks for a.wav there, plays it if present
        /// and downloads it otherwise. Any other string is opened as a URI directly, and
        /// _strAudioFile is left unchanged.
        /// </summary>
        public void PlayAttachedAudio(string strAudioFilePath)
        {
            try
            {
                RecordAudioGridVisibility = false;
                PlayAudioGridVisibility = true;

                PlayAudioVisibility = false;
                ReplayAudioVisibility = false;
                StopAudioVisibility = true;
                AttachAudioEnability = false;
                ShowAnimation = false;
                _bAttachedAudio = true;

                if (strAudioFilePath.Contains("http://") || strAudioFilePath.Contains("https://"))
                {
                    String[] arrPathUrl = strAudioFilePath.Split('/');
                    string strAudioFileName = arrPathUrl[arrPathUrl.Length - 1];
                    arrPathUrl = strAudioFileName.Split('.');
                    string strFileExtention = arrPathUrl[arrPathUrl.Length - 1];

                    _strUserDirectory = Config.AttachmentsFolder + LoginVM.Instance.UserName;
                    _strAudioFile = _strUserDirectory + "\\" + strAudioFileName;


                    if (File.Exists(_strAudioFile))
                    {
                        CurrentProcess = "play";
                        background = new System.Windows.Media.MediaPlayer();
                        background.Open(new Uri(_strAudioFile));
                        background.Play();
                        background.MediaEnded += new EventHandler(background_MediaEnded);
                        StopPauseAudioPlayTimer("play");
                    }
                    else
                    {
                        StartDownload(strAudioFilePath, strAudioFileName);
                    }
                }
                else
                {
                    CurrentProcess = "play";
                    background = new System.Windows.Media.MediaPlayer();
                    background.Open(new Uri(strAudioFilePath));
                    background.Play();
                    background.MediaEnded += new EventHandler(background_MediaEnded);
                    StopPauseAudioPlayTimer("play");
                }


            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "PlayAttachedAudio() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        /// <summary>
        /// Hides both grids and resets the buttons, attach state and recording time; detaching
        /// MediaEnded keeps a player that is still running from calling OnPlayComplete after the
        /// reset.
        /// </summary>
        public void ResetRecorderView()
        {
            try
            {
                RecordAudioGridVisibility = false;
                PlayAudioGridVisibility = false;
                PlayAudioVisibility = false;
                ReplayAudioVisibility = false;
                StopAudioVisibility = true;
                AttachAudioEnability = false;
                _bAttachedAudio = false;
                ShowAnimation = false;
                TimeElapsedInRecording = 0;

                if (background != null)
                {
                    background.MediaEnded -= new EventHandler(background_MediaEnded);
                }

            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "ResetRecorderView() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

    }
}
