/*
 * Holds the login screen's state as one lazily created shared instance. The private constructor
 * refuses a second instance, starts with an empty User and login allowed, and subscribes its
 * handlers to ServiceManager and ReaderUpdater events. Properties raise change notifications by
 * name so the view can follow error flags, visibility and text. Each login command is built on
 * first read, and each command's can-execute check reads the same AllowLogin flag. Typed
 * credentials go into the shared UserInfo object rather than separate fields.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MvvmFoundation.Wpf;
using System.Windows;
using System.Windows.Input;
using evranex.com.magic.commands;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using System.Windows.Threading;
using evranex.com.magic.events;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NAudio.Dmo;
using FocusVMLib;
using System.Timers;
using System.Linq.Expressions;
using System.Net.Http;
using Ionic.Zip;
using System.Management;
using System.Security.Principal;
using System.Net.Http.Headers;
namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {

        public ICommand _cmdRegisterUser;
        public ICommand _cmdSubmitForgotPassword;

        #region Events

        public event EventHandler<RestServiceResponseEventArgs> GetCampionCheckResponseReceived;
        public event EventHandler<MoveFocusEventArgs> MoveFocus;
        public event EventHandler LoginSuccess;
        public event EventHandler OnLogout;
        /// <summary>
        /// Declared as a plain delegate field rather than an event, so any code holding the
        /// instance can assign, replace or invoke it directly, not only add or remove handlers.
        /// </summary>
        public EventHandler ExitApplicationEvent;
        public event EventHandler OnCleverLogInButtonClick;
        public event EventHandler OnClassLinkLogInButtonClick;
        public event EventHandler OnClearHistory;
        public event EventHandler OnTokenValidated;
        /// <summary>
        /// The static events are raised and subscribed without an instance reference, and a
        /// subscriber stays attached until it unsubscribes itself.
        /// </summary>
        public static event EventHandler Focusmanagaerlogin;
        public static event EventHandler CompanyRedirection;
        public static event EventHandler Errfocus;
        public static event EventHandler ForgotErrfocus;
        public static event EventHandler Animationfocus;
        public static event EventHandler campioncodefour;
        public static event EventHandler InvalidCompanyName;
        public static event EventHandler campioncodefour1;
        public static event EventHandler campionusererror;
        public event EventHandler LoadLanguages;
        public static event EventHandler _usererr;
        #endregion
        #region Fields

        public bool checkCampionUser;
        private string _module = string.Empty;
        /// <summary>
        /// Backing field for Instance; the constructor sets it itself, so the guard below sees it
        /// from the first construction onward.
        /// </summary>
        private static LoginVM _objInstance;
        /// <summary>
        /// All of these stay null until the matching command property is first read, which creates
        /// and caches the command.
        /// </summary>
        private ICommand _cmdLogin, _cmdSkipLogin, _cmdCleverLogin,_cmdClassLinkLogIn,_cmdCampionLogin,_cmdCompanyLogin,_cmdGoogleClassroomLogin;
        private ICommand _cmdSalesForceSSOLogin;
        private ICommand _cmdTCMCleverLogIn;
        private ServiceManager _objServiceManager;
        private Visibility _objFormVisibility;
        private Visibility _objScreenVisibility;
        private bool _objCampionErrorvsibility;
        private bool _bUserErrorVisibililty;
        private bool _bUserErrorCompany;
        private bool _bUserErrorCampionVisibililty;
        private bool _bPasswordErrorVisibility;
        private bool _bLogInErrorVisibililty;
        private string _strLogInErrorMsg;
        private string _strErrorCode;
        private string _strLogingInText;
        private bool _bAllowLogin;
        private bool _bSessionExpired;
        private bool _bForgotPasswordVisibility;
        private bool _bForgotPasswordErrorVisibility;
        private string _strForgotPasswordErrorMsg;
        private bool _bForgotPasswordSuccessVisibility;
        private string _strForgotPasswordSuccessMsg;
        private string _strUserNameEmailId;
        private string _strCampionUserName;
        private string _strCompanyName;
        private bool _bReLogInVisibility;
        private string _responseFunction;
        /// <summary>
        /// Public fields like these raise no change notification, so assigning them does not tell a
        /// bound view anything, unlike the properties further down.
        /// </summary>
        public string UserTypeInJSON;
        public bool AssessmentVisibility;
        public bool AssignmentVisibility;
        public bool NotificationVisibility;
        public bool AdminVisibility;
        public string SortByVisibility;
        public string ScreenType;
        public bool ProcessingCleverLogIn;
        public bool ProcessingClassLinkLogIn;
        public bool ProcessingGoogleLogIn;
        public bool processingCampionSSO;
        public bool ProcessingSalesForceSSOLogIn;
        public bool ProcessingTallySSOLogIn;
        public bool ShelfViewLoaded;
        public bool DisplayDomainConfigError;
        #endregion


        #region Constructor
        /// <summary>
        /// Private so that Instance is the usual way in; the constructor wires every service
        /// callback the login flow reacts to, so responses reach this object only after it has been
        /// created.
        /// </summary>
        private LoginVM()
        {

            // A second construction, for example through reflection, throws instead of replacing
            // the stored instance and subscribing a second set of handlers.
            if (_objInstance != null)
                throw new InvalidOperationException("LoginVM can only be instantiated once");
            // Stored before the subscriptions below, so the static field already points at this
            // object when handlers are added.
            _objInstance = this;
            UserInfo = new User();
            // Goes through the property so the view is notified and every command's can-execute
            // check starts out true.
            AllowLogin = true;
            _objServiceManager = ServiceManager.Instance;
            // The handlers added here reference this object, and the static field keeps it alive,
            // so these subscriptions last as long as that field holds it.
            _objServiceManager.OnGetTokenResponseReceived += OnGetTokenResponseReceived;
            ReaderUpdater.Instance.ReadersUpdated += OnReaderUpdateProcessComplete;
            _objServiceManager.LogOut += OnSyncErrorLogOut;
            _objServiceManager.HideLogInScreenEvent += _objServiceManager_HideLogInScreenEvent;
            _objServiceManager.ForgetPasswordResponseReceived += OnForgetPasswordResponseReceived;
            _objServiceManager.OnValidateTokenResponseReceived += OnValidateTokenResponseReceived;
            _objServiceManager.OnExternalLinkResponseReceived += OnExternalLinkResponseReceived;
            _objServiceManager.OnTenantDomainConfigInfoReceived += OnTenantDomainConfigInfoReceived;
            _objServiceManager.OnTenantModuleConfigInfoReceived += OnTenantModuleConfigInfoReceived;
            // The service's Campion check response is routed to OnGarletixLoginReceived; the event
            // of the same name declared on this class is a separate event.
            _objServiceManager.GetCampionCheckResponseReceived += OnGarletixLoginReceived;
            _objServiceManager.GetCompanyResponseReceived += OnCompanyDetailsReceived;
        }

        /// <summary>
        /// Creates the instance on the first read and returns the same one afterward.
        /// </summary>
        public static LoginVM Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new LoginVM();
                }
                return _objInstance;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// These access codes can only be assigned from inside LoginVM; outside code can read them
        /// but not set them.
        /// </summary>
        public string CleverAccessCode { get; private set; }
        public string ClassLinkAccessCode { get; private set; }
        public string CampionAccessCode { get; private set; }
        public string GoogleClassroomAccessCode { get; private set; }
        public string TallyAccessCode { get; private set; }

        
        public bool ReLogInVisibility
        {
            get
            {
                return _bReLogInVisibility;
            }
            set
            {
                _bReLogInVisibility = value;
                RaisePropertyChanged("ReLogInVisibility");
            }
        }
        /// <summary>
        /// Bindings must use this exact spelling, since the name passed to RaisePropertyChanged is
        /// the one the view listens for.
        /// </summary>
        public bool UserErrorVisibililty
        {
            get
            {
                return _bUserErrorVisibililty;
            }
            set
            {
                _bUserErrorVisibililty = value;
                // The string must match the property name exactly; renaming the property without
                // this literal leaves bound controls without updates.
                RaisePropertyChanged("UserErrorVisibililty");
            }
        }
        public bool UserErrorCompany
        {
            get
            {
                return _bUserErrorCompany;
            }
            set
            {
                _bUserErrorCompany = value;
                RaisePropertyChanged("UserErrorCompany");
            }
        }
        public bool UserErrorCampionVisibililty
        {
            get
            {
                return _bUserErrorCampionVisibililty;
            }
            set
            {
                _bUserErrorCampionVisibililty = value;
                RaisePropertyChanged("UserErrorCampionVisibililty");
            }
        }
        /// <summary>
        /// The backing field is spelled differently from the property, but the name raised below
        /// matches the property, which is what the binding uses.
        /// </summary>
        public bool PasswordErrorVisibililty
        {
            get
            {
                return _bPasswordErrorVisibility;
            }
            set
            {
                _bPasswordErrorVisibility = value;               
                RaisePropertyChanged("PasswordErrorVisibililty");
            }
        }
        public bool LogInErrorVisibililty
        {
            get
            {
                return _bLogInErrorVisibililty;
            }
            set
            {
                _bLogInErrorVisibililty = value;
                RaisePropertyChanged("LogInErrorVisibililty");
            }
        }
        public string LogInErrorMsg
        {
            get
            {
                return _strLogInErrorMsg;
            }
            set
            {
                _strLogInErrorMsg = value;
                RaisePropertyChanged("LogInErrorMsg");
            }
        }

        /// <summary>
        /// The can-execute lambda reads _bAllowLogin each time it is queried, so the command
        /// follows the current value of AllowLogin rather than the value at creation.
        /// </summary>
        public ICommand Submit
        {
            get
            {
                if (_cmdLogin == null)
                    _cmdLogin = new evranex.com.magic.commands.DelegateCommand(
                    new Action(OnSubmit), () => _bAllowLogin);
                return _cmdLogin;
            }
        }
        public ICommand SkipLogin
        {
            get
            {
                if (_cmdSkipLogin == null)
                    _cmdSkipLogin = new evranex.com.magic.commands.DelegateCommand
                    (new Action(SkipLoginProcess), () => _bAllowLogin);
                return _cmdSkipLogin;
            }
        }
    
        public ICommand CleverLogin
        {
            get
            {
                if (_cmdCleverLogin == null)
                    _cmdCleverLogin = new evranex.com.magic.commands.DelegateCommand
                    (new Action(OnCleverLogin), () => _bAllowLogin);
                return _cmdCleverLogin;    
            }
        }
        #region ClassLink Button and Command
        public ICommand ClassLinkLogIn
        {
            get
            {
                if (_cmdClassLinkLogIn == null)
                    _cmdClassLinkLogIn = new evranex.com.magic.commands.DelegateCommand
                    (new Action(OnClassLinkLogIn), () => _bAllowLogin);
                return _cmdClassLinkLogIn;
            }
        }
        #endregion

        #region Campion Button and Command
        /// <summary>
        /// Bound as CampionLogin but runs OnGarletixLogin; the view binds to the property name, not
        /// the handler's.
        /// </summary>
        public ICommand CampionLogin
        {
            get
            {
                if (_cmdCampionLogin == null)
                    _cmdCampionLogin = new evranex.com.magic.commands.DelegateCommand
                    (new Action(OnGarletixLogin), () => _bAllowLogin);
                return _cmdCampionLogin;
            }
        }
        #endregion

        #region Company Button and Command
        public ICommand CompanyLogin
        {
            get
            {
                if (_cmdCompanyLogin == null)
                    _cmdCompanyLogin = new evranex.com.magic.commands.DelegateCommand
                    (new Action(OnCompanyLogin), () => _bAllowLogin);
                return _cmdCompanyLogin;
            }
        }
        #endregion
        public ICommand GoogleClassroomLogin
        {
            get
            {
                if (_cmdGoogleClassroomLogin == null)
                    _cmdGoogleClassroomLogin = new evranex.com.magic.commands.DelegateCommand
                    (new Action(OnGoogleLogin), () => _bAllowLogin);
                return _cmdGoogleClassroomLogin;
            }
        }    
        /// <summary>
        /// Exposed as TCMCleverLogIn and runs OnDRAROVOCleverLogIn.
        /// </summary>
        public ICommand TCMCleverLogIn
        {
            get
            {
                if (_cmdTCMCleverLogIn == null)
                    _cmdTCMCleverLogIn = new evranex.com.magic.commands.DelegateCommand
                    (new Action(OnDRAROVOCleverLogIn), () => _bAllowLogin);
                return _cmdTCMCleverLogIn;
            }
        }
        public ICommand SalesForceSSOLogin
        {
            get
            {
                if (_cmdSalesForceSSOLogin == null)
                    _cmdSalesForceSSOLogin = new evranex.com.magic.commands.DelegateCommand
                    (new Action(OnSalesForceSSOLogin), () => _bAllowLogin);
                return _cmdSalesForceSSOLogin;
            }
        }

        /// <summary>
        /// The same User object created in the constructor holds the login ID and password that
        /// UserName and Password read and write.
        /// </summary>
        public User UserInfo { get; private set; }
        public string UserNameEmailId
        {
            get
            {
                return _strUserNameEmailId;
            }
            set
            {
                _strUserNameEmailId = value.Trim();
                RaisePropertyChanged("UserNameEmailId");
            }
        }
        public string CampionUserName
        {
            get
            {
                return _strCampionUserName;
            }
            set
            {
                _strCampionUserName = value.Trim();
                RaisePropertyChanged("CampionUserName");
            }
        }
        public string CompanyName
        {
            get
            {
                return _strCompanyName;
            }
            set
            {
                _strCompanyName = value.Trim();
                RaisePropertyChanged("CompanyName");
            }
        }
        /// <summary>
        /// Has no field of its own; it reads and writes UserInfo.LoginID and trims the value the
        /// same way as the other text fields.
        /// </summary>
        public string UserName
        {
            get
            {
                return UserInfo.LoginID;
            }
            set
            {
                UserInfo.LoginID = value.Trim();
                RaisePropertyChanged("UserName");
            }
        }
        public string Password
        {
            get
            {
                return UserInfo.Password;
            }
            set
            {
                // Cleared first so that every path below leaves a defined value, including the
                // empty-input case.
                UserInfo.Password = string.Empty;
                if (value != string.Empty)
                {
                    // One leading asterisk is dropped: "*abc" is stored as "abc", while "**abc"
                    // becomes "*abc". Unlike the other text fields, the value is not trimmed.
                    if (value.ElementAt(0) == '*')
                        UserInfo.Password = value.Substring(1);
                    else
                        UserInfo.Password = value;
                }
                // Notification is raised only when the password is set to empty, so clearing it
                // from code resets the bound box, while typed values are not echoed back to the
                // view.
                if (value == string.Empty)
                {
                    RaisePropertyChanged("Password");
                }
            }
        }
        /// <summary>
        /// Assigned only from inside this class; outside code can read it.
        /// </summary>
        public string Token { get; private set; }
        /// <summary>
        /// No value is set in the constructor, so this starts as Visibility.Visible, the enum's
        /// zero value, until something assigns it.
        /// </summary>
        public Visibility ScreenVisibility
        {
            get
            {
                return _objScreenVisibility;
            }
            set
            {
                _objScreenVisibility = value;
                RaisePropertyChanged("ScreenVisibility");
            }
        }
        public bool CampionErrorvsibility
        {
            get
            {
                return _objCampionErrorvsibility;
            }
            set
            {
                _objCampionErrorvsibility = value;
                RaisePropertyChanged("CampionErrorvsibility");
            }
        }
        /// <summary>
        /// Like ScreenVisibility, this starts as Visibility.Visible because it is never set during
        /// construction.
        /// </summary>
        public Visibility FormVisibility
        {
            get
            {
                return _objFormVisibility;
            }
            set
            {
                _objFormVisibility = value;
                RaisePropertyChanged("FormVisibility");
            }
        }

        /// <summary>
        /// Gates every login command: Submit, SkipLogin and all the single sign-on commands read
        /// the backing field in their can-execute check.
        /// </summary>
        public bool AllowLogin
        {
            get
            {
                return _bAllowLogin;
            }
            set
            {
                _bAllowLogin = value;
                RaisePropertyChanged("AllowLogin");
            }
        }
        
        /// <summary>
        /// Status text bound by the view while a sign-in is in progress; setting it raises a
        /// LogingInText change so the label refreshes.
        /// </summary>
        public string LogingInText
        {
            get
            {
                return _strLogingInText;
            }
            set
            {
                _strLogingInText = value;
                RaisePropertyChanged("LogingInText");
            }
        }
        
        /// <summary>
        /// Setting it raises ForgotPasswordVisibility so a bound view can show or hide the
        /// forgot-password form.
        /// </summary>
        public bool ForgotPasswordVisibility
        {
            get
            {
                return _bForgotPasswordVisibility;
            }
            set
            {
                _bForgotPasswordVisibility = value;
                RaisePropertyChanged("ForgotPasswordVisibility");
            }
        }
        #endregion

    }
}
