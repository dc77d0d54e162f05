using System;
using System.Threading;
using System.Windows.Input;
using Zalritia.Common;

namespace Scene.Mvvm.Commands
{
    /// <summary>
    /// Provides relay funcitonality for asynchronous commands with a argument within the Commands execution method
    /// and doesn't return any Data item after performing the Command.
    ///
    /// This differs from the <see cref="RelayAsyncCommand"/> class in that the delegate executed within the ExecuteAsync
    /// method accepts an <see cref="object"/> as an argument and returns an <see cref="IRxAsyncOperation"/>.
    /// This allows the binding of an IRxAsyncOperation to a command, allowing removal of views with common
    /// asynchronous cancel logic...
    /// </summary>
    public class RelayAsyncCommandP : RelayCommandBase, IAsyncCommand
    {
        //
        // Fields...
        //

        private Func<object, IRxAsyncOperation> _execute;
        private Func<object, bool> _canExecute;

        /// <summary>
        /// > 0 if the command is already executing...
        /// </summary>
        private int _executing;

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        public RelayAsyncCommandP(Func<object, IRxAsyncOperation> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Creates a new command.
        /// </summary>
        public RelayAsyncCommandP(Func<object, IRxAsyncOperation> execute, Func<object, bool> canExecute)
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
            // While executing commands, block this Command by default...
            if (_executing > 0)
            {
                return false;
            }

            if (_canExecute == null)
            {
                return true;
            }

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
            ExecuteAsync(parameter);
        }

        #endregion

        #region IAsyncCommand Members

        /// <summary>
        /// The parameter goes to both the guard and the delegate; null is returned whenever nothing
        /// was started.
        /// </summary>
        public IRxAsyncOperation ExecuteAsync(object parameter)
        {
            if (!CanExecute(parameter))
            {
                return null;
            }

            var execute = _execute;
            if (!IsValid(execute))
            {
                return null;
            }

            IRxAsyncOperation op = execute(parameter);
            if (op == null)
            {
                return null;
            }

            // Counted only once a live operation exists, so a null result leaves the command
            // enabled; only 0 to 1 triggers a requery.
            if (Interlocked.Increment(ref _executing) == 1)
            {
                CommandManager.InvalidateRequerySuggested();
            }

            // Handlers see the operation before the completion hook is attached.
            var he = BeginExecute;
            if (he != null)
            {
                he(op);
            }

            // Re-enabled only when the operation completes; one that never completes leaves the
            // command disabled.
            op.Completed += () =>
            {
                if (Interlocked.Decrement(ref _executing) == 0)
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            };
            return op;
        }

        public event Action<IRxAsyncOperation> BeginExecute;

        #endregion
    }

    /// <summary>
    /// Provides relay funcitonality for asynchronous commands with a argument within the Commands execution method
    /// that returns a <typeparamref name="T"/> after performing the Command.
    ///
    /// This differs from the <see cref="RelayAsyncCommand{T}"/> class in that the delegate executed within the ExecuteAsync
    /// method accepts an <see cref="object"/> as an argument and returns an <see cref="IRxAsyncOperation{TItem}"/>.
    /// This allows the binding of an IRxAsyncOperation to a command, allowing removal of views with common
    /// asynchronous cancel logic...
    /// </summary>
    public class RelayAsyncCommandP<T> : RelayCommandBase, IAsyncCommand
    {
        //
        // Fields...
        //

        private Func<object, IRxAsyncOperation<T>> _execute;
        private Func<object, bool> _canExecute;

        /// <summary>
        /// > 0 if the command is already executing...
        /// </summary>
        private int _executing;

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        public RelayAsyncCommandP(Func<object, IRxAsyncOperation<T>> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Creates a new command.
        /// </summary>
        public RelayAsyncCommandP(Func<object, IRxAsyncOperation<T>> execute, Func<object, bool> canExecute)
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
            // While executing commands, block this Command by default...
            if (_executing > 0)
            {
                return false;
            }

            if (_canExecute == null)
            {
                return true;
            }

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
            ExecuteAsync(parameter);
        }

        #endregion

        #region IAsyncCommand Members

        /// <summary>
        /// Returns null when nothing was started, so bound callers must check before using the
        /// result.
        /// </summary>
        public IRxAsyncOperation<T> ExecuteAsync(object parameter)
        {
            if (!CanExecute(parameter))
            {
                return null;
            }

            var execute = _execute;
            if (!IsValid(execute))
            {
                return null;
            }

            IRxAsyncOperation<T> op = execute(parameter);
            if (op == null)
            {
                return null;
            }

            // Same counting rule: first start and last completion each request one requery.
            if (Interlocked.Increment(ref _executing) == 1)
            {
                CommandManager.InvalidateRequerySuggested();
            }

            var he = BeginExecute;
            if (he != null)
            {
                he(op);
            }

            ((IRxAsyncOperation)op).Completed += () =>
            {
                if (Interlocked.Decrement(ref _executing) == 0)
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            };
            return op;
        }

        public event Action<IRxAsyncOperation> BeginExecute;

        #endregion
    }
}
