using evranex.com.magic.enums;
using evranex.com.magic.events;
using System;

namespace evranex.com.magic.vm.externalComponents
{
    public class BaseReaderManager : ExternalComponent
    {
        /// <summary>
        /// Event to hide saveData button in master page
        /// </summary>
        public event EventHandler SaveDataEvent;
        public event EventHandler CheckForProblematicProcessesEvent;
        public event EventHandler<LaunchBookEventArgs> LaunchBookEvent;
        public event EventHandler<DataSavedForceFullyEventArgs> DataForcefullySavedEvent;
        public event EventHandler<ProblematicProcessesEventArgs> ProblematicProcessesDataReceived;
        public bool AllowDataSavingForcefully;
        public bool CheckForProblematicProcesses;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="objType">Type of the book reader</param>
        internal BaseReaderManager(Component objType)
            : base(objType)
        {
        }

        /// <summary>
        /// Function to open a book
        /// </summary>
        public void Open(string strID, string strTitle, string strKey, string strType, string strReaderThemeID)
        {
            Open(strID, strTitle, strType, strKey, false, strReaderThemeID);
        }

        /// <summary>
        /// Function to open a book - with flag for reading or not the session data saved for that book
        /// </summary>
        public void Open(string strID, string strTitle, string strType, string strKey, bool bReadSessionData, string strReaderThemeID)
        {
            ComponentViewManager.ShowComponent(Type);
            DispatchLaunchBookEvent(strID, strTitle, strType, strKey, bReadSessionData, strReaderThemeID);
            Visible = true;
        }

        /// <summary>
        /// Get all the bookmarks, notes and searchtext boxes data
        /// </summary>
        public void SaveDataForcefully()
        {
            EventHandler objHandler = SaveDataEvent;
            if (objHandler != null)
            {
                objHandler(this, new EventArgs());
            }
        }

        public void SendDataForcefullySavedEvent(DataSavedForceFullyEventArgs e)
        {
            EventHandler<DataSavedForceFullyEventArgs> objHandler = DataForcefullySavedEvent;
            if (objHandler != null)
            {
                objHandler(this, e);
            }
        }

        public void GetProblematicProcesses()
        {
            EventHandler objHandler = CheckForProblematicProcessesEvent;
            if (objHandler != null)
            {
                objHandler(this, new EventArgs());
            }
        }

        public void SendGetProblematicProcessesList(ProblematicProcessesEventArgs e)
        {
            EventHandler<ProblematicProcessesEventArgs> objHandler = ProblematicProcessesDataReceived;
            if (objHandler != null)
            {
                objHandler(this, e);
            }
        }

        /// <summary>
        /// Function used to dispatch LaunchBookEvent asking for opening a book
        /// </summary>
        private void DispatchLaunchBookEvent(string strID, string strTitle, string strType, string strKey, bool bReadSessionData, string strReaderThemeID)
        {
            EventHandler<LaunchBookEventArgs> objHandler = LaunchBookEvent;
            if (objHandler != null)
            {
                LaunchBookEventArgs objEventArgs = new LaunchBookEventArgs();
                objEventArgs.ID = strID;
                objEventArgs.Title = strTitle;
                objEventArgs.Type = strType;
                objEventArgs.Key = strKey;
                objEventArgs.ReadSessionData = bReadSessionData;
                objEventArgs.strReaderThemeID = strReaderThemeID;
                objHandler(this, objEventArgs);
            }
        }// DispatchLaunchBookEvent

        /// <summary>
        /// Used by ComponentViewManager to hide the reader ensuring only one component is visible at a time
        /// </summary>
        /// <param name="objSender"> Component Manager who called this method</param>
        /// <param name="objArgs">  Event argument containing type of component</param>
        internal override void OnShowComponentEvent(object objSender, ShowComponentEventArgs objArgs)
        {
            if (objArgs.Type != Type && Visible == true)
            {
                Visible = false;
            }
        }// OnShowComponentEvent
    }
}
