/*
 * Singleton view model holding the popup state that WPF views bind to: the message, splash-screen
 * and loading popups, two progress bars, a collection popup, an animation flag and a background
 * opacity. Each setter raises PropertyChanged so bound controls refresh. HidePopUpMessage closes
 * the message popup only once tenant configuration exists and several other singletons report
 * their work finished, then raises UpdateLayOut. IsPopupClosed tells callers whether no popup is
 * showing and the shelf view is loaded. The timer tick handler first detaches its timer, then does
 * the same close-and-notify work without the readiness checks.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using MvvmFoundation.Wpf;
using evranex.com.magic.commands;
using evranex.com.utils;
using evranex.com.magic.enums;
using evranex.com.magic.model;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Ionic.Zip;

namespace evranex.com.magic.vm
{
    public class PopupViewModel : ObservableObject
    {
        #region EventHandlers

        /// <summary>
        /// Raised right after the message popup is set hidden, on the thread that called
        /// HidePopUpMessage or ran the tick, not forced onto the dispatcher.
        /// </summary>
        public event EventHandler UpdateLayOut;
        #endregion

        #region Private Memebers

        /// <summary>
        /// The one shared instance; assigned by the constructor itself, so the Instance getter's
        /// assignment stores the same object.
        /// </summary>
        private static PopupViewModel _objInstance;
        private ServiceManager _objServiceManager;
        private string _strPopUpMessage;
        private string _strSplashScreenPopUpMessage;
        private bool _bDisplayMessagePopup;
        private bool _bDisplaySplashScreenMessagePopup;
        private double _dPopupBgOpacity;
        private bool _bDisplayLoadingPopup = false;
        private int _iProgressBarValue;
        private bool _bProgressBarVisibility;
        private int _iSplashScreenProgressBarValue;
        private bool _bSplashScreenProgressBarVisibility;
        private bool _bShowAnimation;
        /// <summary>
        /// The tick handler unsubscribes, stops and nulls this timer before doing its work, so one
        /// timer leads to at most one hide-and-notify.
        /// </summary>
        private DispatcherTimer _objUpdateLayOutTimer = null;
        private bool _bDisplayCollectionPopup;
        private ICommand _cmdCollection;
        #endregion
        #region Constructor
        /// <summary>
        /// Private constructor for building the single class object
        /// </summary>
        private PopupViewModel()
        {
            // A second construction throws, which keeps Instance as the only way to reach this
            // object.
            if (_objInstance != null)
            {
                throw new InvalidOperationException(
                    "ProductsViewModel can only be instantiated once");
            }
            _objServiceManager = ServiceManager.Instance;
            _objInstance = this;
        }
        #endregion
        #region Public Properties And Commands

        /// <summary>
        /// Created lazily on first access; every later access returns the same object.
        /// </summary>
        public static PopupViewModel Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new PopupViewModel();
                }
                return _objInstance;
            }
        }

        public bool DisplayMessagePopup
        {
            get
            {
                return _bDisplayMessagePopup;
            }
            set
            {
                // Only this setter skips unchanged values; the other setters raise PropertyChanged
                // even when the value is the same.
                if (_bDisplayMessagePopup != value)
                {
                    _bDisplayMessagePopup = value;
                    this.RaisePropertyChanged("DisplayMessagePopup");
                }
            }
        }

        public bool DisplaySplashScreenMessagePopup
        {
            get
            {
                return _bDisplaySplashScreenMessagePopup;
            }
            set
            {
                _bDisplaySplashScreenMessagePopup = value;
                this.RaisePropertyChanged("DisplaySplashScreenMessagePopup");
            }
            
        }

        public string PopupMessage
        {
            get
            {
                return _strPopUpMessage;
            }
            set
            {
                _strPopUpMessage = value;
                this.RaisePropertyChanged("PopupMessage");
            }
        }

        public string SplashScreenPopupMessage
        {
            get
            {
                return _strSplashScreenPopUpMessage;
            }
            set
            {
                _strSplashScreenPopUpMessage = value;
                this.RaisePropertyChanged("SplashScreenPopupMessage");
            }
        }

        /// <summary>
        /// Stored and raised as given, with no clamping to the 0 to 1 opacity range.
        /// </summary>
        public double PopupOpacity
        {
            get
            {
                return _dPopupBgOpacity;
            }
            set
            {
                _dPopupBgOpacity = value;
                this.RaisePropertyChanged("PopupOpacity");
            }
        }

        public bool DisplayLoadingPopup
        {
            get
            {
                return _bDisplayLoadingPopup;
            }
            set
            {
                _bDisplayLoadingPopup = value;
                this.RaisePropertyChanged("DisplayLoadingPopup");
            }
        }
        public bool ShowAnimation
        {
            get
            {
                return _bShowAnimation;
            }
            set
            {
                _bShowAnimation = value;
                this.RaisePropertyChanged("ShowAnimation");
            }
        }

        public bool ProgressBarVisibility
        {
            get
            {
                return _bProgressBarVisibility;
            }
            set
            {
                _bProgressBarVisibility = value;
                this.RaisePropertyChanged("ProgressBarVisibility");
            }
        }

        public int ProgressBarValue
        {
            get
            {
                return _iProgressBarValue;
            }
            set
            {
                _iProgressBarValue = value;
                this.RaisePropertyChanged("ProgressBarValue");
            }
        }

        public bool SplashScreenProgressBarVisibility
        {
            get
            {
                return _bSplashScreenProgressBarVisibility;
            }
            set
            {
                _bSplashScreenProgressBarVisibility = value;
                this.RaisePropertyChanged("SplashScreenProgressBarVisibility");
            }
        }

        public int SplashScreenProgressBarValue
        {
            get
            {
                return _iSplashScreenProgressBarValue;
            }
            set
            {
                _iSplashScreenProgressBarValue = value;
                this.RaisePropertyChanged("SplashScreenProgressBarValue");
            }
        }

        /// <summary>
        /// Built once and cached; the can-execute delegate returns true, so the bound control is
        /// always enabled.
        /// </summary>
        public ICommand CollectionClick
        {
            get
            {
                if (_cmdCollection == null)
                {
                    _cmdCollection = new DelegateCommand(this.OnCollectionClick,
                                                            () => { return true; });
                }
                return _cmdCollection;
            }
        }

        /// <summary>
        /// Only opens the collection popup; closing it goes through the ShowHideCollectionPopup
        /// setter.
        /// </summary>
        private void OnCollectionClick()
        {
            ShowHideCollectionPopup = true;
        }

        public bool ShowHideCollectionPopup
        {
            get
            {
                return _bDisplayCollectionPopup;
            }
            set
            {
                _bDisplayCollectionPopup = value;
                this.RaisePropertyChanged("ShowHideCollectionPopup");
            }
        }
        #endregion
        #region Public Functions

        public void HidePopUpMessage()
        {
            // With no tenant configuration, or one equal to that exact literal, the method returns
            // and the message popup stays as it is.
            if (string.IsNullOrEmpty(CommonUtil._strTenantConfigInfo) ||
                CommonUtil._strTenantConfigInfo.Equals("{\"code\": 0}"))
            {
                return;
            }
            // All five must hold: reader update done, bundle download done, user sync done, no
            // sync in progress, and filter view loaded. If any fails, the popup stays visible and
            // UpdateLayOut is not raised, so a caller must call again later.
            if (ReaderUpdater.Instance.ReaderUpdateProcessCompleted &&
                NucleiBundleVM.Instance.NucleiBundleDownloadProcessComplete &&
                BaseUserVM.SynchronizeComplete &&
                !SyncVM.Instance.SyncFlag && FiltersViewModel.Instance.FilterViewLoaded)
            {

                // Invoke blocks until the UI thread has run the setter, so the popup is already
                // hidden when UpdateLayOut subscribers run.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    PopupViewModel.Instance.DisplayMessagePopup = false;
                }));
                // Copying the delegate to a local means an unsubscribe between the null check and
                // the call cannot cause a null invocation.
                var handler = UpdateLayOut;
                if (handler != null)
                    handler(this, new EventArgs());
            }
        }

        public bool IsPopupClosed()
        {
            // For example, with the loading popup shown and the shelf view loaded, this returns
            // false; it returns true only when all three popups are hidden and the shelf view is
            // loaded.
            if (!DisplayMessagePopup && !DisplayLoadingPopup && !DisplaySplashScreenMessagePopup
                 && LoginVM.Instance.ShelfViewLoaded)
            {
                return true;
            }
            return false;
        }
        #endregion
        #region Private Functions
        private void UpdateLayOut_Tick(object sender, EventArgs e)
        {
            // Null check lets a repeated or late tick skip the teardown without throwing.
            if (_objUpdateLayOutTimer != null)
            {
                _objUpdateLayOutTimer.Tick -= UpdateLayOut_Tick;
                _objUpdateLayOutTimer.Stop();
                _objUpdateLayOutTimer = null;
            }

            // Unlike HidePopUpMessage, this closes the popup without checking tenant configuration
            // or the other singletons' completion flags.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                PopupViewModel.Instance.DisplayMessagePopup = false;
            }));
            var handler = UpdateLayOut;
            if (handler != null)
                handler(this, new EventArgs());
        }

        #endregion
    }
}
