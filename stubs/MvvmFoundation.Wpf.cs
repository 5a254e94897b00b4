// Stand-in for the MvvmFoundation.Wpf library (no package registry serves it): only the ObservableObject
// base class that the view models derive from, with the members they call.
using System.ComponentModel;

namespace MvvmFoundation.Wpf
{
    /// <summary>
    /// Base class of every bindable view model: raises PropertyChanged for a property name.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the named property.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            // Unlike MvvmFoundation, debug builds do not verify the name.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
