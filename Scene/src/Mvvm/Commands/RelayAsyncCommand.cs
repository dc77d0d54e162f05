using System;
using System.Threading;
using System.Windows.Input;
using Zalritia.Common;

namespace Scene.Mvvm.Commands
{
    /// <summary>
    /// Provides relay funcitonality for asynchronous commands that don't return any Data item after performing the
    /// Command.
    ///
    /// This differs from the <see cref="RelayAsyncCommandP"/> class in that the delegate executed within the ExecuteAsync
    /// method doesn't accept an execution argument and returns an <see cref="IRxAsyncOperation"/>.
    /// This allows the binding of an IRxAsyncOperation to a command, allowing removal of views with common
    /// asynchronous cancel logic...
    /// </summary>
    public class RelayAsyncCommand : RelayCommandBase, IAsyncCommand
    {
        //
        // Fields...
        //

        private Func<IRxAsyncOperation> _execute;
        private Func<bool> _canExecute;

        /// <summary>
        /// > 0 if the command is already executing...
        /// </summary>
        private int _executing;

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        public RelayAsyncCommand(Func<IRxAsyncOperation> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Creates a new command.
        /// </summary>
        public RelayAsyncCommand(Func<IRxAsyncOperation> execute, Func<bool> canExecute)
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

            return _canExecute();
        }

        /// <summary>
        /// Buttons are requeried through the global CommandManager, so RaiseCanExecuteChanged or
        /// any requery refreshes this command too.
        /// </summary>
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
        /// Returns null when blocked, when the target is disposed or input-blocked, or when the
        /// delegate returns no operation; callers must handle null.
        /// </summary>
        public IRxAsyncOperation ExecuteAsync(object parameter)
        {
            if (!CanExecute(parameter))
            {
                return null;
            }

            // Copied to a local so the validity check and the call use the same delegate.
            var execute = _execute;
            if (!IsValid(execute))
            {
                return null;
            }

            IRxAsyncOperation op = execute();
            if (op == null)
            {
                return null;
            }

            // The counter rises only after the delegate returned a live operation, so a null
            // result never leaves the command blocked; only the 0-to-1 step asks WPF to requery
            // buttons.
            if (Interlocked.Increment(ref _executing) == 1)
            {
                CommandManager.InvalidateRequerySuggested();
            }

            // Handlers see the operation before the completion hook is attached, so they can
            // attach their own cancel or progress logic first.
            var he = BeginExecute;
            if (he != null)
            {
                he(op);
            }

            // The counter drops only when the operation completes; an operation that never
            // completes keeps this command disabled for good.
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
    /// Provides relay funcitonality for asynchronous commands that return a <typeparamref name="T"/> after performing 
    /// the Command.
    ///
    /// This differs from the <see cref="RelayAsyncCommandP{T}"/> class in that the delegate executed within the ExecuteAsync
    /// method doesn't accept an execution argument and returns an <see cref="IRxAsyncOperation{TItem}"/>.
    /// This allows the binding of an IRxAsyncOperation to a command, allowing removal of views with common
    /// asynchronous cancel logic...
    /// </summary>
    public class RelayAsyncCommand<T> : RelayCommandBase, IAsyncCommand
    {
        //
        // Fields...
        //

        private Func<IRxAsyncOperation<T>> _execute;
        private Func<bool> _canExecute;

        /// <summary>
        /// > 0 if the command is already executing...
        /// </summary>
        private int _executing;

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        public RelayAsyncCommand(Func<IRxAsyncOperation<T>> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Creates a new command.
        /// </summary>
        public RelayAsyncCommand(Func<IRxAsyncOperation<T>> execute, Func<bool> canExecute)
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

            return _canExecute();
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
        /// Returns null when the command cannot run, the target is disposed or blocked, or the
        /// delegate returns no operation.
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

            IRxAsyncOperation<T> op = execute();
            if (op == null)
            {
                return null;
            }

            // Same counting as the non-generic command: only the first start and the last
            // completion trigger a requery.
            if (Interlocked.Increment(ref _executing) == 1)
            {
                CommandManager.InvalidateRequerySuggested();
            }

            // Handlers run before the completion hook is attached.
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
