using evranex.com.magic.commands;
using evranex.com.magic.model;
using evranex.com.utils;
using MvvmFoundation.Wpf;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Input;

namespace evranex.com.magic.vm
{
    /// <summary>
    /// View model for one notification row. Only Read, the visibility flags and ThumbnailPath raise
    /// PropertyChanged; the other properties are plain auto-properties, so they must be filled
    /// before the item is bound.
    /// </summary>
    public class NotificationItemVM : ObservableObject
    {
        public string ID {
            get;
            set;
        }
        public string Description
        {
            get;
            set;
        }
        public string Message
        {
            get;
            set;
        }
        public string CreatedBy
        {
            get;
            set;
        }
        public string Title
        {
            get;
            set;
        }
        public string ISBN13
        {
            get;
            set;
        }
        public string NotificationType
        {
            get;
            set;
        }
        public string NotificationSectionID
        {
            get;
            set;
        }
        public string NotificationSectionTitle
        {
            get;
            set;
        }
        public bool NotificationSectionTitleVisibility
        {
            get;
            set;
        }
        public string NotificationSectionDescription
        {
            get;
            set;
        }

        public string EntityAuthor
        {
            get;
            set;
        }
        public string EntityTitle
        {
            get;
            set;
        }
        public string EntityID
        {
            get;
            set;
        }
        public string EntityDescription
        {
            get;
            set;
        }
        public bool EntitySectionVisibility
        {
            get;
            set;
        }
        public string NotificationCategory
        {
            get;
            set;
        }
        public string Type
        {
            get;
            set;
        }
        public DateTime Created
        {
            get;
            set;
        }
        public string ObjectID
        {
            get;
            set;
        }
        public string Date
        {
            get;
            set;
        }
        public string Time
        {
            get;
            set;
        }
        private bool _bRead;
        public bool Read
        {
            get
            {
                return _bRead;
            }
            set
            {
                _bRead = value;
                this.RaisePropertyChanged("Read");
            }
        }

        private bool _dateVisibility;
        public bool DateVisibility
        {
            get
            {
                return _dateVisibility;
            }
            set
            {
                _dateVisibility = value;
                this.RaisePropertyChanged("DateVisibility");
            }
        }
        private bool _actionVisibility;
        public bool ActionVisibility
        {
            get
            {
                return _actionVisibility;
            }
            set
            {
                _actionVisibility = value;
                this.RaisePropertyChanged("ActionVisibility");
            }
        }
        private string _thumbnailPath;
        public string ThumbnailPath
        {
            get
            {
                return _thumbnailPath;
            }
            set
            {
                _thumbnailPath = value;
                this.RaisePropertyChanged("ThumbnailPath");
            }
        }
        private bool _titleVisibility;
        public bool TitleVisibility
        {
            get
            {
                return _titleVisibility;
            }
            set
            {
                _titleVisibility = value;
                this.RaisePropertyChanged("TitleVisibility");
            }
        }
        private bool _messageVisibility;
        public bool MessageVisibility
        {
            get
            {
                return _messageVisibility;
            }
            set
            {
                _messageVisibility = value;
                this.RaisePropertyChanged("MessageVisibility");
            }
        }
        ICommand _cmdClick;
        ICommand _cmdMarkAllClick;

        public ICommand Clicked
        {
            get
            {
                // The command is built on first access and then cached, and it can always execute.
                // Dispose clears the cache, so the next access builds a new command.
                return _cmdClick ?? (_cmdClick = new DelegateCommand(() => OnClick(), () => { return true; }));
            }
        }

        public ICommand MarkAllClicked
        {
            get
            {
                return _cmdMarkAllClick ?? (_cmdMarkAllClick = new DelegateCommand(() => OnReadAllClick(), () => { return true; }));
            }
        }
        /// <summary>
        /// This event is static, so every item shares one subscriber list. It is raised with a null
        /// sender and null args, so handlers cannot tell which item fired it.
        /// </summary>
        public static event EventHandler DisableMarkAllAsRead;

        private void OnClick()
        {
            // Capture the old state before setting Read, so the counter drops only on an
            // unread-to-read change. Clicking an item that is already read leaves the count alone,
            // and the > 0 check keeps the count from going negative.
            bool bWasRead = Read;
            Read = true;
            if (!bWasRead && NotificationItemsVM.Instance.UnreadNotifications > 0)
                NotificationItemsVM.Instance.UnreadNotifications--;

            if (DisableMarkAllAsRead != null)
                DisableMarkAllAsRead(null, null);

            // Read is always true by this point.
            ServiceManager.Instance.UpdateNotificationItemReadStatus(LoginVM.Instance.UserName, LoginVM.Instance.Token, ID, Read);

            //Update data in persistant file
            UpdatePersistentData();
        }

        /// <summary>
        /// Notifies the server and raises the event only. It changes no local Read flag and no
        /// counter; UpdatePersistentDataInOfflineMode does the local part.
        /// </summary>
        private void OnReadAllClick()
        {
            if (DisableMarkAllAsRead != null)
                DisableMarkAllAsRead(null, null);

            ServiceManager.Instance.UpdateNotificationMarkasAllReadStatus(LoginVM.Instance.UserName, LoginVM.Instance.Token);
        }

        /// <summary>
        /// Rewrites the cached response string so that the saved copy matches the UI. It must run
        /// after the counter is decremented, because it stores the current count.
        /// </summary>
        private void UpdatePersistentData()
        {
            // Deserialize string json to dynamic
            dynamic json = JsonConvert.DeserializeObject(CommonUtil._strNotificationsResponse);

            // Set isread variable value true in notification json object
            foreach (var subjson in json.notifications)
            {
                // Compares the string form of notificationId with ID. With no match nothing
                // changes; with duplicate IDs every match is marked read.
                if (subjson.notificationId.ToString().Equals(this.ID))
                {
                    subjson.isread = true;
                }
            }

            // The count is stored as a string, as the response carries it.
            json.readUnreadCount = NotificationItemsVM.Instance.UnreadNotifications.ToString();
            CommonUtil._strNotificationsResponse = JsonConvert.SerializeObject(json);

            //Save updated persistent data
            LoginVM.Instance.SavePersistenLogInData();
        }

        /// <summary>
        /// Marks every cached notification read and stores a count of "0". It does not call the
        /// server or change UnreadNotifications.
        /// </summary>
        public void UpdatePersistentDataInOfflineMode()
        {
            // Deserialize string json to dynamic
            dynamic json = JsonConvert.DeserializeObject(CommonUtil._strNotificationsResponse);

            // Set isread variable value true in notification json object
            foreach (var subjson in json.notifications)
            {
                if (subjson.isread == false)
                {
                    subjson.isread = true;
                }
            }

            json.readUnreadCount = "0";
            CommonUtil._strNotificationsResponse = JsonConvert.SerializeObject(json);

            //Save updated persistent data
            LoginVM.Instance.SavePersistenLogInData();
        }

        /// <summary>
        /// Resets values to empty strings and false rather than null, so bindings still receive
        /// usable values. The properties that notify push the reset to the view.
        /// </summary>
        public void Dispose()
        {
            ID = "";
            Description = "";
            ISBN13 = "";
            CreatedBy = "";
            Message = "";
            Title = "";
            NotificationSectionTitleVisibility = false;
            NotificationSectionTitle = "";
            NotificationSectionID = "";
            NotificationSectionDescription = "";
            NotificationType = "";
            EntityTitle = "";
            EntityAuthor = "";
            EntityID = "";
            EntityDescription = "";
            EntitySectionVisibility = false;
            NotificationCategory = "";
            Type = "";
            ObjectID = "";
            Date = "";
            Time = "";
            Read = false;
            DateVisibility = false;
            MessageVisibility = false;
            ActionVisibility = false;
            ThumbnailPath = "";

            _cmdClick = null;
            _cmdMarkAllClick = null;
        }
    }
}
