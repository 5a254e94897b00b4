using System;
using System.Windows.Input;

namespace evranex.com.magic.commands
{
    /// <summary>Command that runs an action; WPF re-queries whether it can run when input changes.</summary>
    public class DelegateCommand : ICommand
    {
        #region Variables

        private readonly Action _objExecute;
        private readonly Func<bool> _objCanExecute;

        #endregion

        #region Constructor

        /// <summary>Creates the command from what it does and when it may run.</summary>
        public DelegateCommand(Action objExecute, Func<bool> objCanExecute)
        {
            _objExecute = objExecute;
            _objCanExecute = objCanExecute;
        }

        #endregion

        #region ICommand

        /// <summary>Raised through WPF's CommandManager whenever it re-queries commands.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>Whether the command may run now.</summary>
        public bool CanExecute(object objParameter)
        {
            return _objCanExecute == null || _objCanExecute();
        }

        /// <summary>Runs the action.</summary>
        public void Execute(object objParameter)
        {
            _objExecute();
        }

        #endregion
    }
}
