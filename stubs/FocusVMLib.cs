// Stand-in for the FocusVMLib library (no package registry serves it): the interface through which a view
// model asks its view to move the keyboard focus to the control bound to a property.
using System;

namespace FocusVMLib
{
    /// <summary>
    /// Implemented by a view model that asks the view to move the focus.
    /// </summary>
    public interface IFocusMover
    {
        /// <summary>
        /// Raised when the focus should move to the control bound to a property.
        /// </summary>
        event EventHandler<MoveFocusEventArgs> MoveFocus;
    }

    /// <summary>
    /// Names the property whose control should take the focus.
    /// </summary>
    public class MoveFocusEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments for the named property.
        /// </summary>
        public MoveFocusEventArgs(string focusedProperty)
        {
            FocusedProperty = focusedProperty;
        }

        /// <summary>
        /// The name of the property whose control should take the focus.
        /// </summary>
        public string FocusedProperty { get; private set; }
    }
}
