using System;
using System.Windows.Input;

namespace Scene.Mvvm.Commands
{
    /// <summary>
    /// Provides relay funcitonality for Commands that accept an execution argument within the Commands
    /// execution method...
    /// </summary>
    public class RelayCommandP : RelayCommandBase, ICommand
    {
        //
        // Fields...
        //

        private Action<object> _execute;
        private Func<object, bool> _canExecute;

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        public RelayCommandP(Action<object> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Creates a new command.
        /// </summary>
        public RelayCommandP(Action<object> execute, Func<object, bool> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        #region ICommand Members

        ///<summary>
        ///Defines the method that determines whether the command can execute in its current state.
        ///</summary>
        ///
        ///<returns>
        ///true if this command can be executed; otherwise, false.
        ///</returns>
        ///
        ///<param name="parameter">Data used by the command.  
        ///If the command does not require data to be passed, this object can be set to null.
        ///</param>
        public bool CanExecute(object parameter)
        {
            // With no predicate the command is enabled for any parameter, including null.
            if (_canExecute == null)
            {
                return true;
            }

            // A predicate owned by a disposed or input-blocked target disables the command.
            if (!IsValid(_canExecute))
            {
                return false;
            }

            return _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // Re-checked here because Execute may be called without a preceding CanExecute.
            if (CanExecute(parameter) && IsValid(_execute))
            {
                _execute(parameter);
            }
        }

        #endregion
    }
}
