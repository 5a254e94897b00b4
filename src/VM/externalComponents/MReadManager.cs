using evranex.com.magic.enums;
using System;

namespace evranex.com.magic.vm.externalComponents
{
    /// <summary>
    /// Manager to handle the MRead application
    /// </summary>
    public class MReadManager : BaseReaderManager
    {
        #region Fields

        #region Private
        /// <summary>
        /// Lazily created single instance, assigned in the constructor.
        /// </summary>
        private static MReadManager _objInstance;
        #endregion

        #region Event References

        /// <summary>
        /// Event to block the reader screen
        /// </summary>
        public event EventHandler DisplayBorderToLockSapphireScreen;

        /// <summary>
        /// Event to unblock the reader screen
        /// </summary>
        public event EventHandler HideBorderToLockSapphireScreen;

        #endregion

        #endregion

        #region Constructor
        /// <summary>
        /// Class constructor is private to ensure only one instance of the class is created
        /// </summary>
        private MReadManager()
            : base(Component.MedhyaReader)
        {
            // Guards the private constructor so a second instance can never replace the one held
            // in _objInstance.
            if (_objInstance != null)
            {
                throw new InvalidOperationException("MReadManager can be instantiated only once");
            }
            _objInstance = this;
        }
        #endregion

        #region Method


        /// <summary>
        /// Returns the singleton instance of the class
        /// </summary>
        public static MReadManager Instance
        {
            get
            {
                if (_objInstance == null)
                {
                    _objInstance = new MReadManager();
                }
                return _objInstance;
            }
        }

        /// <summary>
        /// Raises DisplayBorderToLockSapphireScreen. With no subscribers the call does nothing.
        /// </summary>
        public void BlockReaderUI()
        {
            // A local copy keeps the delegate from becoming null if a handler unsubscribes between
            // the check and the call.
            EventHandler objHandler = DisplayBorderToLockSapphireScreen;
            if (objHandler != null)
            {
                objHandler(this, new EventArgs());
            }
        }

        /// <summary>
        /// Raises HideBorderToLockSapphireScreen. With no subscribers the call does nothing.
        /// </summary>
        public void UnblockReaderUI()
        {
            EventHandler objHandler = HideBorderToLockSapphireScreen;
            if (objHandler != null)
            {
                objHandler(this, new EventArgs());
            }
        }
        #endregion
    }
}
