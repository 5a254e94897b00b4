/*
 * Maps names to IActionableObject handlers and routes action requests to them by name and action
 * type. Register appends name and handler pairs to a shared static list. PerformAction takes the
 * first pair whose name matches and calls Open or HandleUniqueCase on its handler, depending on
 * the lowercased action type. Register must run at least once before PerformAction, because the
 * list is created only by Register.
 */
using System;
using System.Collections.Generic;
using evranex.com.magic.interfaces;
using evranex.com.utils;
using evranex.com.magic.config;

namespace evranex.com.magic.vm
{
    public class ActionableObjectManager
    {
        /// <summary>
        /// Holds the one instance that the Instance getter returns.
        /// </summary>
        private static ActionableObjectManager _objInstance;

        //singleton class constructor
        private ActionableObjectManager()
        {
            if (_objInstance != null)
            {
                throw new InvalidOperationException("ActionableObjectManager can be instantiated only once. Please use Instance getter for reference.");
            }
            // Stores itself so that the guard above and the Instance getter see the same object.
            _objInstance = this;
        }

        //Instance property of this class
        public static ActionableObjectManager Instance
        {
            get
            {
                if (_objInstance == null)
                    _objInstance = new ActionableObjectManager();

                return _objInstance;
            }
        }

        /// <summary>
        /// Static list created by the first Register call; a name registered twice keeps both
        /// entries, but lookups reach only the first.
        /// </summary>
        private static List<KeyValuePair<string, IActionableObject>> _lstActionableObjectMapping;

        /// <summary>
        /// used to register specified IActionableObject
        /// </summary>
        public void Register(string strMappingName, IActionableObject objAO)
        {
            if (_lstActionableObjectMapping == null)
                _lstActionableObjectMapping = new List<KeyValuePair<string, IActionableObject>>();

            _lstActionableObjectMapping.Add(new KeyValuePair<string, IActionableObject>(strMappingName, objAO));
        }

        /// <summary>
        /// used to perform action on actionable object accroding to type
        /// </summary>
        public void PerformAction(string strMappingName, string strActionType, string strID, string strEntityID, string strTitle, string strObjectID)
        {
            // Find on a list of KeyValuePair structs returns the default pair when nothing
            // matches, and its Key is null; the next check relies on this to skip unknown names.
            KeyValuePair<string, IActionableObject> objMapping = _lstActionableObjectMapping.Find(objEntry => objEntry.Key == strMappingName);
            if (objMapping.Key != null)
            {
                IActionableObject objAO = objMapping.Value;
                // Action types are compared in lower case, so "Edit-Assignment" and
                // "edit-assignment" select the same branch.
                switch (strActionType.ToLower())
                {
                    case "edit-assignment":
                    case "create-assignment":
                    case "evaluate-assignment":
                    case "feedback-assignment":
                        objAO.Open(strID, strTitle, strObjectID);
                        break;

                    case "evaluate-prompt":
                    case "feedback-prompt":
                        // Prompt actions go to HandleUniqueCase with the fixed "inkpad" string and
                        // the entity ID in place of the object ID; ToLower leaves that lowercase
                        // literal unchanged.
                        objAO.HandleUniqueCase(strID, "inkpad".ToLower(), strEntityID, strTitle);
                        break;

                    case "product-assign":
                    case "productexpiration":
                        objAO.Open(strID, strTitle, strObjectID);
                        break;

                    case "assign-assessment":
                    case "evaluate-assessment":
                    case "feedback-assessment":
                        objAO.Open(strID, strTitle, strObjectID);
                        break;

                    // Comment, collaboration and media events open the object with the same
                    // arguments as assignments and products.
                    case "added_comment":
                    case "updated_comment":
                    case "deleted_comment":
                    case "created_collaboration":
                    case "updated_collaboration":
                    case "share_collaboration":
                    case "shared_collaboration":
                    case "added_image":
                    case "added_audio":
                    case "added_video":
                    case "added_youtube":
                        objAO.Open(strID, strTitle, strObjectID);
                        break;

                    // Any other action type is ignored, and no error is raised.
                    default:
                        break;
                }
            }
        }
    }
}
