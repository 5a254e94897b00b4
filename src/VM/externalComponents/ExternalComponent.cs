using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.vm.Analytics;
using MvvmFoundation.Wpf;
using RusticiSoftware.TinCanAPILibrary.Model;


namespace evranex.com.magic.vm.externalComponents
{
    public abstract class ExternalComponent : ObservableObject
    {
        /// <summary>
        /// - Flag that indicates if this component is visible or not
        /// </summary>
        protected bool _bVisible;

        /// <summary>
        /// Common handler for all child components and their container, to handle ComponentViewManager.ShowComponentEvent
        /// </summary>
        /// <param name="sender">Reference to the object triggering the event</param>
        /// <param name="e">Event arguments object</param>
        internal abstract void OnShowComponentEvent(object sender, ShowComponentEventArgs e);

        /// <summary>
        /// Constructor - complex component should call it too
        /// </summary>
        /// <param name="componentType">Type of the component to be instantiated</param>
        internal ExternalComponent(Component componentType)
        {
            Type = componentType;
            ComponentViewManager.ShowComponentEvent += OnShowComponentEvent;
        }

        /// <summary>
        /// Flag that indicates if this component is visible or not
        /// </summary>
        public bool Visible
        {
            get { return _bVisible; }
            set
            {
                _bVisible = value;
                RaisePropertyChanged("Visible");
            }
        }

        /// <summary>
        /// Component type - also accessible from the 'event' argument
        /// </summary>
        public Component Type
        {
            get;
            private set;
        }

        /// <summary>
        /// Current content ID - used to set analytics
        /// </summary>
        internal string ID
        {
            get;
            set;
        }

        /// <summary>
        /// Current content title - used to set analytics
        /// </summary>
        internal string Title
        {
            get;
            set;
        }

        /// <summary>
        /// Current content Analytics type - used to set analytics
        /// </summary>
        internal ProductType PType
        {
            get;
            set;
        }

        /// <summary>
        /// Set 'attempted' in this external component - ID and Title must be set previously
        /// </summary>
        internal void SetAttempted(string strFunction)
        {
            if (Config.AnalyticsEnabled && LoginVM.Instance.UserInfo.Type != UserType.Guest)
            {
                StatementGenerator objStatementGenerator = new StatementGenerator(LoginVM.Instance.UserName, Config.TeacherProductActivationURL, Config.Tenant, PType);
                string strAttemptedJSON = objStatementGenerator.CreateAttemptedJSON(ID, Title);

                AnalyticsManager.Instance.AddTransactionData(strAttemptedJSON, strFunction);
            }
        }
        internal void SetTimeSpent(string strTimeSpent, StatementVerb objVerb, string strFunction)
        {
            if (Config.AnalyticsEnabled && LoginVM.Instance.UserInfo.Type != UserType.Guest)
            {
                StatementGenerator objStatementGenerator = new StatementGenerator(LoginVM.Instance.UserName, Config.TeacherProductActivationURL, Config.Tenant, PType);
                string strTimeSpentJSON = objStatementGenerator.CreateTimeSpentJSON(ID, Title, strTimeSpent, objVerb);

                AnalyticsManager.Instance.AddTransactionData(strTimeSpentJSON, strFunction);
            }
        }
    }
}
