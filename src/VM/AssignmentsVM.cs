/*
 * Holds one shared count of pending assignments for binding. The single instance is created on the
 * first read of Instance, and each write to UnreadAssignments notifies bound views.
 */
using System;
using MvvmFoundation.Wpf;

namespace evranex.com.magic.vm
{
    /// <summary>Assignments badge: the number of pending assignments the server reports (MainViewModel.AssignmentsManager).</summary>
    public class AssignmentsVM : ObservableObject
    {
        #region Fields

        private static AssignmentsVM _objInstance;
        private int _iUnreadAssignments;

        #endregion

        #region Constructor

        private AssignmentsVM()
        {
            // Throws if an instance already exists, so Instance stays the only one.
            if (_objInstance != null)
                throw new InvalidOperationException("AssignmentsVM can only be instantiated once");
        }

        #endregion

        #region Properties

        /// <summary>The single instance.</summary>
        public static AssignmentsVM Instance
        {
            get
            {
                // Created lazily on first access; later reads return the same object.
                if (_objInstance == null)
                    _objInstance = new AssignmentsVM();

                return _objInstance;
            }
        }

        /// <summary>Pending assignments (AssessmentManager sets it from pendingAssignmentCount).</summary>
        public int UnreadAssignments
        {
            get { return _iUnreadAssignments; }
            set
            {
                _iUnreadAssignments = value;
                // Raised on every set, even when the count did not change.
                RaisePropertyChanged("UnreadAssignments");
            }
        }

        #endregion
    }
}
