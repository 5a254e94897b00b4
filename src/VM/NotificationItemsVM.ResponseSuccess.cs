/*
 * Rebuilds the visible notification list from a dynamic server response. It first copies the
 * unread count if one is present and empties the shared _objNotifications collection, then turns
 * each notification into a NotificationItemVM and hands it to AddNotification. A notifications
 * value with no Count is read as one bare notification. Otherwise the value is walked as a
 * sequence that keeps only "external" items, calls DecideActionVisibility on each and shows a date
 * header only when the day changes from the previous kept item. Every timestamp is read as UTC,
 * moved to local time, then formatted as a display date and a 12-hour clock time.
 */
using MvvmFoundation.Wpf;
using System;
using System.Linq;
using evranex.com.magic.config;
using evranex.com.magic.view;
using Action = System.Action;
using evranex.com.magic.model;
namespace evranex.com.magic.vm
{
    public partial class NotificationItemsVM : ObservableObject
    {
        /// <summary>
        /// Replaces the list instead of appending to it, so each response leaves only its own
        /// notifications on screen; the argument must be the parsed response object with the fields
        /// read below.
        /// </summary>
        private void OnNotificationsResponseSuccess(dynamic dynObj)
        {
            // If the response carries no readUnreadCount, the unread counter keeps its previous
            // value.
            if (dynObj.readUnreadCount != null)
            {
                UnreadNotifications = dynObj.readUnreadCount;
            }
            // The list is cleared before the null check below, so a response without notifications
            // leaves the list empty.
            if (_objNotifications.Count > 0)
            {
                _objNotifications.Clear();
            }

            if (dynObj.notifications != null)
            {
                // A null Count means the value is a single object rather than a sequence. This
                // branch builds one item without the group filter, the day-header logic or
                // DecideActionVisibility.
                if (dynObj.notifications.Count == null)
                {
                    NotificationItemVM objNotificationItemVM = new NotificationItemVM();
                    objNotificationItemVM.ID = dynObj.notifications.notificationId;
                    objNotificationItemVM.Description = dynObj.notifications.description;
                    objNotificationItemVM.Message = dynObj.notifications.message;
                    objNotificationItemVM.Type = dynObj.notifications.notificationType;
                    // The dynamic cast needs isread to hold a boolean, because a null cannot be
                    // converted to bool.
                    objNotificationItemVM.Read = (bool)dynObj.notifications.isread;
                    objNotificationItemVM.CreatedBy = dynObj.notifications.creatorUserName;
                    objNotificationItemVM.NotificationCategory = dynObj.notifications.notificationCategory;
                    objNotificationItemVM.Title = dynObj.notifications.title;
                    // The comparison ignores case, so "Collaboration" and "COLLABORATION" both
                    // show the message.
                    if (objNotificationItemVM.Title.ToLower().Equals("collaboration"))
                        objNotificationItemVM.MessageVisibility = true;
                    else
                        objNotificationItemVM.MessageVisibility = false;
                    objNotificationItemVM.NotificationType = dynObj.notifications.notificationType;
                    string strDate = dynObj.notifications.createdOn.ToString();
                    DateTime date;
                    // The result of TryParse is not checked, so an unparsable string leaves date
                    // at DateTime.MinValue. Either way the value is then treated as UTC and
                    // shifted to local time.
                    DateTime.TryParse(strDate, out date);
                    date = TimeZoneInfo.ConvertTimeFromUtc(date, TimeZoneInfo.Local);
                    objNotificationItemVM.Created = date;
                    try
                    {
                        // If DisplayDate throws, the error is swallowed and the date label is left
                        // blank instead of stopping the whole list.
                        objNotificationItemVM.Date = this.DisplayDate(objNotificationItemVM.Created);
                    }
                    catch
                    {
                        objNotificationItemVM.Date = "";
                    }
                    try
                    {
                        // Maps the 24-hour clock onto 1..12, e.g. hour 0 gives (0+11)%12+1 = 12,
                        // hour 12 gives 12 and hour 13 gives 1. Hour and minute are then
                        // zero-padded, so 13:05 becomes "01:05 PM".
                        var hour = ((objNotificationItemVM.Created.Hour + 11) % 12 + 1).ToString();
                        hour = hour.Length == 1 ? "0" + hour : hour;
                        var minute = objNotificationItemVM.Created.Minute.ToString();
                        minute = minute.Length == 1 ? "0" + minute : minute;
                        var timeZone = objNotificationItemVM.Created.Hour >= 12 ? "PM" : "AM";
                        objNotificationItemVM.Time = hour + ":" + minute + " " + timeZone;
                    }
                    catch
                    {
                        objNotificationItemVM.Time = "";
                    }
                    // When entityDetail is absent or null, every entity and section field is set
                    // to an empty string and both section visibility flags come out false.
                    // ObjectID is not assigned in that case.
                    var entityDetailObj = dynObj.notifications["entityDetail"];
                    if (entityDetailObj == null)
                    {
                        objNotificationItemVM.NotificationSectionID = "";
                        objNotificationItemVM.NotificationSectionTitle = "";
                        // The flag comes from the string set just above, so on this path it is
                        // always false.
                        objNotificationItemVM.NotificationSectionTitleVisibility = string.IsNullOrEmpty(objNotificationItemVM.NotificationSectionTitle) == false;
                        objNotificationItemVM.NotificationSectionDescription = "";
                        objNotificationItemVM.EntityAuthor = "";
                        objNotificationItemVM.EntityID = "";
                        objNotificationItemVM.EntityTitle = "";
                        objNotificationItemVM.EntityDescription = "";
                        objNotificationItemVM.EntitySectionVisibility = string.IsNullOrEmpty(objNotificationItemVM.EntityID) == false;

                    }
                    else
                    {
                        objNotificationItemVM.NotificationSectionID = entityDetailObj.id;
                        objNotificationItemVM.NotificationSectionTitle = entityDetailObj.title;
                        objNotificationItemVM.NotificationSectionTitleVisibility = string.IsNullOrEmpty(objNotificationItemVM.NotificationSectionTitle) == false;
                        objNotificationItemVM.NotificationSectionDescription = entityDetailObj.description;
                        objNotificationItemVM.EntityAuthor = entityDetailObj.entityAuthor;
                        objNotificationItemVM.EntityID = entityDetailObj.entityId;
                        objNotificationItemVM.EntityTitle = entityDetailObj.entityTitle;
                        objNotificationItemVM.EntityDescription = entityDetailObj.entityDescription;
                        // The test searches the text of the whole entityDetail value for
                        // "object_id", so any field name or value containing that text counts.
                        // Without a match, ObjectID is set to an empty string.
                        if (entityDetailObj.ToString().Contains("object_id"))
                        {
                            objNotificationItemVM.ObjectID = entityDetailObj.object_id;
                        }
                        else
                        {
                            objNotificationItemVM.ObjectID = string.Empty;
                        }
                        // The entity section is shown only when entityId is non-empty. A missing
                        // entityId hides it even when a section title is present.
                        objNotificationItemVM.EntitySectionVisibility = string.IsNullOrEmpty(objNotificationItemVM.EntityID) == false;
                    }
                    // Unlike the sequence branch, this one builds the thumbnail path even when
                    // EntityID is empty, which gives GridThumbnailPath followed directly by the
                    // extension suffix.
                    objNotificationItemVM.ThumbnailPath = Config.GridThumbnailPath + objNotificationItemVM.EntityID + utils.CommonUtil.ConcatenateString(".", "png");
                    objNotificationItemVM.DateVisibility = true;
                    AddNotification(objNotificationItemVM);
                }
                else
                {
                    // Holds the last item that was actually added, so that the next one can be
                    // compared with it for the day-header decision.
                    NotificationItemVM previous = null;
                    foreach (var obj in dynObj.notifications)
                    {
                        dynamic dynNotification = obj;
                        string notificationGroup = dynNotification.notificationGroup;
                        NotificationItemVM objNotificationItemVM;
                        // Items whose group is not "external" in any letter case are skipped
                        // completely. They do not change previous, so they never affect which
                        // items show a date header.
                        if (notificationGroup.ToLower() == "external")
                        {
                            objNotificationItemVM = new NotificationItemVM();
                            objNotificationItemVM.ID = dynNotification.notificationId;
                            objNotificationItemVM.Description = dynNotification.description;
                            objNotificationItemVM.Message = dynNotification.message;
                            objNotificationItemVM.Type = dynNotification.notificationType;
                            objNotificationItemVM.Read = (bool)dynNotification.isread;
                            objNotificationItemVM.CreatedBy = dynNotification.creatorUserName;
                            objNotificationItemVM.NotificationCategory = dynNotification.notificationCategory;
                            objNotificationItemVM.Title = dynNotification.title;
                            if (objNotificationItemVM.Title.ToLower().Equals("collaboration"))
                                objNotificationItemVM.MessageVisibility = true;
                            else
                                objNotificationItemVM.MessageVisibility = false;
                            objNotificationItemVM.NotificationType = dynNotification.notificationType;
                            string strDate = dynNotification.createdOn.ToString();
                            DateTime date;
                            DateTime.TryParse(strDate, out date);
                            // Drops cached time-zone data so that TimeZoneInfo.Local reflects the
                            // current system setting before converting. Only this branch does
                            // this.
                            TimeZoneInfo.ClearCachedData();
                            date = TimeZoneInfo.ConvertTimeFromUtc(date, TimeZoneInfo.Local);
                            objNotificationItemVM.Created = date;
                            try
                            {
                                objNotificationItemVM.Date = this.DisplayDate(objNotificationItemVM.Created);
                            }
                            catch
                            {
                                objNotificationItemVM.Date = "";
                            }
                            try
                            {
                                var hour = ((objNotificationItemVM.Created.Hour + 11) % 12 + 1).ToString();
                                hour = hour.Length == 1 ? "0" + hour : hour;
                                var minute = objNotificationItemVM.Created.Minute.ToString();
                                minute = minute.Length == 1 ? "0" + minute : minute;
                                var timeZone = objNotificationItemVM.Created.Hour >= 12 ? "PM" : "AM";

                                objNotificationItemVM.Time = hour + ":" + minute + " " + timeZone;
                            }
                            catch
                            {
                                objNotificationItemVM.Time = "";
                            }
                            var entityDetailObj = dynNotification["entityDetail"];
                            if (entityDetailObj == null)
                            {
                                objNotificationItemVM.NotificationSectionID = "";
                                objNotificationItemVM.NotificationSectionTitle = "";
                                objNotificationItemVM.NotificationSectionTitleVisibility = string.IsNullOrEmpty(objNotificationItemVM.NotificationSectionTitle) == false;
                                objNotificationItemVM.NotificationSectionDescription = "";
                                objNotificationItemVM.EntityAuthor = "";
                                objNotificationItemVM.EntityID = "";
                                objNotificationItemVM.EntityTitle = "";
                                objNotificationItemVM.EntityDescription = "";
                                objNotificationItemVM.EntitySectionVisibility = string.IsNullOrEmpty(objNotificationItemVM.EntityID) == false;

                            }
                            else
                            {
                                objNotificationItemVM.NotificationSectionID = entityDetailObj.id;
                                objNotificationItemVM.NotificationSectionTitle = entityDetailObj.title;
                                objNotificationItemVM.NotificationSectionTitleVisibility = string.IsNullOrEmpty(objNotificationItemVM.NotificationSectionTitle) == false;
                                objNotificationItemVM.NotificationSectionDescription = entityDetailObj.description;
                                objNotificationItemVM.EntityAuthor = entityDetailObj.entityAuthor;
                                objNotificationItemVM.EntityID = entityDetailObj.entityId;
                                objNotificationItemVM.EntityTitle = entityDetailObj.entityTitle;
                                objNotificationItemVM.EntityDescription = entityDetailObj.entityDescription;
                                if (entityDetailObj.ToString().Contains("object_id"))
                                    objNotificationItemVM.ObjectID = entityDetailObj.object_id;
                                else
                                    objNotificationItemVM.ObjectID = string.Empty;
                                objNotificationItemVM.EntitySectionVisibility = string.IsNullOrEmpty(objNotificationItemVM.EntityID) == false;
                            }
                            // An empty EntityID gives an empty thumbnail path here, rather than a
                            // path built from the base folder alone.
                            objNotificationItemVM.ThumbnailPath = string.IsNullOrEmpty(objNotificationItemVM.EntityID) ? "" : Config.GridThumbnailPath + objNotificationItemVM.EntityID + utils.CommonUtil.ConcatenateString(".", "png");
                            objNotificationItemVM.DateVisibility = true;
                            // Hides the date header when the local calendar day matches the
                            // previous added item. For example, two items on the same day followed
                            // by one on the next day show headers on the first and third. Only
                            // adjacent items are compared, so a day that appears again later in
                            // the sequence gets a second header.
                            if (previous != null)
                            {
                                if (previous.Created.Day == objNotificationItemVM.Created.Day && previous.Created.Month == objNotificationItemVM.Created.Month && previous.Created.Year == objNotificationItemVM.Created.Year)
                                    objNotificationItemVM.DateVisibility = false;
                            }
                            previous = objNotificationItemVM;
                            // Runs once all fields are filled in, since the visibility of the
                            // actions may depend on them, and before the item is added.
                            DecideActionVisibility(objNotificationItemVM);
                            AddNotification(objNotificationItemVM);
                        }
                    }
                }
            }

        }
    }
}
