/*
 * Announces through static events which component the main view should show, and records the last
 * type announced. ShowComponent first adjusts shared visibility flags, then tells listeners to
 * switch components, and finally asks them to refresh the view icons. Listeners receive a null
 * sender and, for the plain events, null arguments.
 */
#region Using directives

using evranex.com.magic.enums;
using System;

#endregion // Using directives

namespace evranex.com.magic.events
{
    public class ComponentViewManager
    {
        #region Variables

        private static Component _componentType;

        #endregion // Variables

        #region Events

        public static event EventHandler<ShowComponentEventArgs> ShowComponentEvent;
        public static event EventHandler SelectDeselectViewIcon;
        public static event EventHandler DeselectLibraryIcon;
        public static event EventHandler HidePrivacyPolicy;

        #endregion // Events

        #region ViewComponentProperty

        public static Component ComponentType
        {
            get { return _componentType; }
            private set { _componentType = value; }
        }

        /// <summary>
        /// Shows the component as per passed [Component] type
        /// </summary>
        /// <param name="Type"></param>
        public static void ShowComponent(Component Type)
        {
            // Any component other than the library turns off synced visibility and tells listeners
            // to deselect the library icon.
            if(Type != Component.Library)
            {
                evranex.com.magic.config.ComponentVisibilityManager.Instance.SyncVisibility = false;
                if (DeselectLibraryIcon != null)
                {
                    DeselectLibraryIcon(null, null);
                }
            }

            // Both account components hide the user info area before the switch is announced.
            if(Type == Component.MyAccount || Type == Component.MyAccountRegistration )
            {
                evranex.com.magic.config.ComponentVisibilityManager.Instance.UserInfoVisibility = false;
            }
            
            // ComponentType changes only when a listener is attached, so without subscribers it
            // keeps its previous value.
            if (ShowComponentEvent != null)
            {
                ShowComponentEventArgs args = new ShowComponentEventArgs();
                args.Type = Type;
                ComponentType = Type;
                ShowComponentEvent(null, args);
            }
            // Icons are refreshed after the switch whether or not any listener handled it.
            SelectDeselectViewIcons();
        }

        private static void SelectDeselectViewIcons()
        {
            if (SelectDeselectViewIcon != null)
            {
                SelectDeselectViewIcon(null,null);
            }
        }

        private static void OnHidePrivacyPolicy()
        {
            if (HidePrivacyPolicy != null)
            {
                HidePrivacyPolicy(null, null);
            }
        }
        #endregion // ViewComponentProperty
    }
}
