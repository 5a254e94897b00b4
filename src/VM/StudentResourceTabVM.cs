/*
 * Holds the student resource tab's state as a single shared view model: two selection flags and a
 * file string, each of whose setters raises a change notification so bound WPF controls refresh.
 * The one instance is created lazily on the first read of Instance, and the private constructor
 * refuses to run a second time.
 */
using System;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Media.Animation;

using System.Windows.Controls;
using System.Xml.Serialization;
using MvvmFoundation.Wpf;
using System.Speech.Synthesis;
using System.Speech.Recognition;

namespace evranex.com.magic.vm
{ 
    //Student Resource
    public class StudentResourceTabVM : ObservableObject
    {
        private static StudentResourceTabVM _objInstance;

        //Private Member
        private bool _bClassReourceSelected;
        private bool _bSharedResourceSelected;
        private string _classFiles;

        //Constructor
        private StudentResourceTabVM()
        {
            // A second construction throws rather than replacing the existing shared instance.
            if (_objInstance != null)
            {
                throw new System.InvalidOperationException("StudentResourceVM can be only accessed using Instance static member");
            }
            _objInstance = this;

        }

        public static StudentResourceTabVM Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    // Only the first read constructs; later reads return the same object.
                    _objInstance = new StudentResourceTabVM();

                }

                return _objInstance;
            }
        }

        public bool ClassReourceSelected
        {
            get
            {
                return this._bClassReourceSelected;
            }

            set
            {
                this._bClassReourceSelected = value;
                // Raised on every assignment, even an unchanged value; the string must match the
                // property's spelling exactly for bindings to update.
                RaisePropertyChanged("ClassReourceSelected");
            }

        }
        
        public bool SharedReourceSelected
        {
            get
            {
                return this._bSharedResourceSelected;
            }

            set
            {
                this._bSharedResourceSelected = value;
                // Must match the property name SharedReourceSelected, not the field name.
                RaisePropertyChanged("SharedReourceSelected");
            }

        }

        public string ClassFiles
        {
            get
            {
                return this._classFiles;
            }

            set
            {
                this._classFiles = value;
                // Notification fires for any value, including null.
                RaisePropertyChanged("ClassFiles");
            }
        }
    }
}
