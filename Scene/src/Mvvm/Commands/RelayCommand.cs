using System;
using System.Windows.Input;

namespace Scene.Mvvm.Commands
{
    /// <summary>
    /// Provides relay funcitonality for Commands that don't accept an execution argument within the Commands
    /// execution method...
    /// </summary>
    public class RelayCommand : RelayCommandBase, ICommand
    {
        //
        // Fields...
        //

        private Action _execute;
        private Func<bool> _canExecute;

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        public RelayCommand(Action execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Creates a new command.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute)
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
            // With no predicate the command is always enabled, unless its execute target is later
            // found invalid in Execute.
            if (_canExecute == null)
            {
                return true;
            }

            // A canExecute belonging to a disposed or input-blocked target disables the command.
            if (!IsValid(_canExecute))
            {
                return false;
            }

            return _canExecute();
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // The guard is checked again here because Execute may be called directly, not only by
            // a bound control.
            if (CanExecute(parameter) && IsValid(_execute))
            {
                _execute();
            }
        }

        #endregion
    }
}
