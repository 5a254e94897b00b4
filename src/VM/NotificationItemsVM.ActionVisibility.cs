/*
 * Decides whether one notification item shows its action control by matching its category, then
 * its type, against fixed lowercase string lists. The action is hidden first, and only listed
 * category and type pairs turn it on. Collaboration pairs that show the action also set
 * MessageVisibility from whether the item has message text. The result is written onto the item in
 * place, and nothing is returned.
 */
using MvvmFoundation.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using evranex.com.magic.vm;
using Newtonsoft.Json;

namespace evranex.com.magic.vm
{
    public partial class NotificationItemsVM : ObservableObject
    {
        /// <summary>
        /// Both strings are lowered before matching, so the caller must pass an item whose
        /// NotificationCategory is not null, or ToLower throws NullReferenceException.
        /// NotificationType must also be non-null whenever the category has an inner switch.
        /// </summary>
        private void DecideActionVisibility(NotificationItemVM item)
        {
            // Resetting first means any type with no inner case keeps the action hidden, for
            // example category "assessment" with type "create-assignment", instead of keeping a
            // value from an earlier call.
            item.ActionVisibility = false;
            // Lowering makes the match case-insensitive, so "Assessment" and "ASSESSMENT" both
            // reach the "assessment" case.
            switch (item.NotificationCategory.ToLower())
            {
                // Assessment actions
                case "assessment":
                    switch (item.NotificationType.ToLower())
                    {
                        // All three assessment types show the action.
                        case "assign-assessment":
                            item.ActionVisibility = true;
                            break;
                        case "evaluate-assessment":
                            item.ActionVisibility = true;
                            break;
                        case "feedback-assessment":
                            item.ActionVisibility = true;
                            break;
                    }
                    break;

                // Assignment actions
                case "assignment":
                    switch (item.NotificationType.ToLower())
                    {
                        // "create-assignment" and "edit-assignment" also appear under
                        // "assignmentquestion", but the evaluate and feedback types show the
                        // action only under this category.
                        case "create-assignment":
                            item.ActionVisibility = true;
                            break;
                        case "edit-assignment":
                            item.ActionVisibility = true;
                            break;
                        case "evaluate-assignment":
                            item.ActionVisibility = true;
                            break;
                        case "feedback-assignment":
                            item.ActionVisibility = true;
                            break;
                    }
                    break;

                // Question actions
                case "question": 
                    switch (item.NotificationType.ToLower())
                    {
                        // Under the question category, only these prompt types show the action.
                        case "evaluate-prompt":
                            item.ActionVisibility = true;
                            break;
                        case "feedback-prompt":
                            item.ActionVisibility = true;
                            break;
                    }
                    break;

                // Product actions
                case "product":
                    switch (item.NotificationType.ToLower())
                    {
                        case "product-assign":
                            item.ActionVisibility = true;
                            break;

                        // The lowered type must match exactly, so "product-expiration" with a
                        // hyphen would not match here and would stay hidden.
                        case "productexpiration":
                            item.ActionVisibility = true;
                            break;
                    }
                    break;

                // AssignmentQuestion actions
                case "assignmentquestion":
                    switch (item.NotificationType.ToLower())
                    {
                        case "create-assignment":
                            item.ActionVisibility = true;
                            break;
                        case "edit-assignment":
                            item.ActionVisibility = true;
                            break;
                    }
                    break;

                // Class actions
                case "classes":
                    switch (item.NotificationType.ToLower())
                    {
                        // Under classes, "general" leaves the action hidden, the same as the
                        // reset.
                        case "general":
                            item.ActionVisibility = false;
                            break;
                    }
                    break;

                // Group actions
                case "group":
                    switch (item.NotificationType.ToLower())
                    {
                        // Under group, "general" is handled the same way as under classes.
                        case "general":
                            item.ActionVisibility = false;
                            break;
                    }
                    break;

                // Post actions
                case "post":
                    switch (item.NotificationType.ToLower())
                    {
                        // Post rejections and deletions keep the action hidden.
                        case "post-reject":
                            item.ActionVisibility = false;
                            break;

                        case "post-delete":
                            item.ActionVisibility = false;
                            break;
                    }
                    break;

                // Collaboration actions
                case "collaboration":
                    switch (item.NotificationType.ToLower())
                    {
                        // Eleven underscore-separated types fall through to one shared body that
                        // shows the action.
                        case "created_collaboration":
                        case "updated_collaboration":
                        case "added_comment":
                        case "updated_comment":
                        case "deleted_comment":
                        case "share_collaboration":
                        case "shared_collaboration":
                        case "added_image":
                        case "added_audio":
                        case "added_video":
                        case "added_youtube":
                            item.ActionVisibility = true;
                            // This is the only place MessageVisibility is set, and it is set only
                            // for the eleven types above. An empty or null Message gives false,
                            // and "Nice work" gives true. Every other path leaves
                            // MessageVisibility as it was.
                            item.MessageVisibility = !string.IsNullOrEmpty(item.Message);
                            break;
                        // A deleted collaboration hides the action and leaves MessageVisibility
                        // unchanged.
                        case "deleted_collaboration":
                            item.ActionVisibility = false;
                            break;
                    }
                    break;
                // Any category not listed above, such as "event", falls here and stays hidden.
                default:
                    item.ActionVisibility = false;
                    break;
            }
        }
    }
}
