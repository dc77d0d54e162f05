/*
 * Base view model that raises property change notifications, keeps validation errors for
 * IDataErrorInfo binding, tracks disposal and a counted input block, and runs work on the thread
 * pool or the UI dispatcher. The Set overloads funnel into Set(name, ref field, value), which
 * skips equal values, raises PropertyChanging, stores the value and raises PropertyChanged.
 * IsDisposed and IsInputBlocked are what RelayCommandBase.IsValid checks, so commands whose
 * delegates target a disposed or blocked view model stop executing; unblocking invalidates the
 * requery so bound commands re-evaluate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Zalritia.Common.Validation;
using Scene.Model.UI;
using Scene.Util;

namespace Scene.Mvvm.ViewModel
{
    /// <summary>
    /// Provides base services for ViewModels...
    /// </summary>
    public class ViewModelBase : IViewModel, INotifyPropertyChanged, INotifyPropertyChanging, IDisposable, ISupportDisposed,
        ISupportErrorInfo, IDataErrorInfo, ISupportBlockInput
    {
        /// <summary>
        /// Kept as an int so it can be written with Interlocked; any value above zero means
        /// disposed.
        /// </summary>
        private int _disposed;
        private readonly MyErrorInfo _errorInfo = new MyErrorInfo();
        /// <summary>
        /// Nesting count of BlockInput calls not yet matched by UnblockInput; input is blocked
        /// while it is above zero.
        /// </summary>
        private int _inputBlocked;

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region INotifyPropertyChanging Members

        public event PropertyChangingEventHandler PropertyChanging;

        #endregion

        protected bool HasPropertyChangedHandler
        {
            get { return PropertyChanged != null; }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Resolves the property name from a lambda such as () =&gt; HasError instead of taking a
        /// string literal.
        /// </summary>
        public void NotifyPropertyChanged<T>(Expression<Func<T>> propGet)
        {
            PropertyInfo prop = UIModelUtil.EnsureProperty(propGet);
            NotifyPropertyChanged(prop.Name);
        }

        protected virtual bool OnPropertyChanging<T>(string propertyName, T orgValue, ref T newValue)
        {
            // Returning false here makes Set leave the field unchanged and raise no events.
            if (RxTypeUtil.Equals(orgValue, newValue))
            {
                return false;
            }

            var handler = PropertyChanging;
            if (handler != null)
            {
                var e = new PropertyChangingEventArgs(propertyName);
                handler(this, e);
            }

            return true;
        }

        /// <param name="propGet">The 'Property Get' method...</param>
        protected virtual bool Set<T>(Expression<Func<T>> propGet, ref T field, T newValue, IFieldValidator validator)
        {
            // Validates the incoming value and records or clears the per-property error, but
            // stores the raw value first; when the validator returned a different value, the
            // corrected one is written later on the dispatcher.
            PropertyInfo prop = UIModelUtil.EnsureProperty(propGet);

            bool corrected = false;
            T converted = newValue;
            // Validation is skipped when DifferedPropertyUpdateState.IsUpdating(true) returns
            // true; the dispatched write below brackets its SetValue with BeginUpdate and
            // EndUpdate.
            if (validator != null && !DifferedPropertyUpdateState.IsUpdating(true))
            {
                try
                {
                    converted = RxTypeUtil.Convert<T>(validator.Validate(newValue));
                    if (!Equals(converted, newValue))
                    {
                        corrected = true;
                    }

                    SetError(prop.Name, null);
                }
                catch (UserException e)
                {
                    // A failed validation keeps the error message for this property, yet the raw
                    // value is still stored below.
                    SetError(prop.Name, e.Message);
                }
            }

            bool changed = Set(prop.Name, ref field, newValue);
            if (corrected)
            {
                Dispatch(
                    delegate
                    {
                        if (IsDisposed)
                        {
                            return;
                        }

                        // Applies the correction only if the property still holds the value stored
                        // above; if something else set it in the meantime, that newer value wins.
                        // Example: a validator turning "12a" into "12" stores "12a" now and "12"
                        // on the dispatcher.
                        if (Equals(prop.GetValue(this, null), newValue))
                        {
                            DifferedPropertyUpdateState.BeginUpdate(converted);
                            try
                            {
                                prop.SetValue(this, converted, null);
                            }
                            finally
                            {
                                DifferedPropertyUpdateState.EndUpdate();
                            }
                        }
                    });
            }

            return changed;
        }

        /// <summary>
        /// Runs func on a thread pool thread and reports its result or exception through the
        /// returned operation; a cancel requested before the work starts ends the operation as
        /// canceled without calling func.
        /// </summary>
        protected IRxAsyncOperation<T> BeginAsync<T>(Func<T> func)
        {
            DelegatingAsyncOperation<T> op = UIUtil.CreateAsyncOperation<T>();
            WaitCallback w = s =>
            {
                if (op.IsCanceling)
                {
                    op.Canceled();
                    return;
                }

                try
                {
                    var r = func();
                    op.Succeeded(r);
                }
                catch (Exception e)
                {
                    op.Failed(e);
                }
            };

            try
            {
                if (ThreadPool.QueueUserWorkItem(w))
                {
                    return op;
                }
            }
            catch
            {
                // ignore..
            }

            // If the pool refuses the work or throws, it runs synchronously on the calling thread,
            // so the returned operation is already finished.
            w(null);
            return op;
        }

        public void Dispatch(Action a)
        {
            UIExecutors.Dispatch(a);
        }

        protected virtual bool Set<T>(Expression<Func<T>> propGet, ref T field, T newValue)
        {
            PropertyInfo prop = UIModelUtil.EnsureProperty(propGet);
            return Set(prop.Name, ref field, newValue);
        }

        /// <summary>
        /// Every other Set overload ends here; returns true only when the value changed and
        /// PropertyChanged was raised.
        /// </summary>
        protected virtual bool Set<T>(string name, ref T field, T newValue)
        {
            T orgValue = field;
            if (!OnPropertyChanging(name, orgValue, ref newValue))
            {
                return false;
            }

            field = newValue;
            OnPropertyChanged(name);
            return true;
        }

        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            finally
            {
                // Marked disposed even if Dispose(bool) throws, so commands bound to this instance
                // are refused afterwards.
                IsDisposed = true;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #region ISupportDisposed Members

        public bool IsDisposed
        {
            get { return _disposed > 0; }
            protected set
            {
                Interlocked.Exchange(ref _disposed, value ? 1 : 0);
            }
        }

        #endregion

        #region ISupportErrorInfo Members

        public virtual IDataErrorInfo ErrorInfo
        {
            get { return _errorInfo; }
        }

        /// <summary>
        /// General error not tied to a property; each error setter raises a HasError change so
        /// bindings on it refresh.
        /// </summary>
        public virtual void SetError(string errorMessage)
        {
            _errorInfo.Error = errorMessage;
            NotifyPropertyChanged(() => HasError);
        }

        public virtual void SetError(string name, string errorMessage)
        {
            // A null message removes the entry for that property.
            _errorInfo[name] = errorMessage;
            NotifyPropertyChanged(() => HasError);
        }

        public virtual void ClearErrors()
        {
            _errorInfo.Clear();
            NotifyPropertyChanged(() => HasError);
        }

        public virtual bool HasError
        {
            get { return _errorInfo.HasError; }
        }

        #endregion

        #region ICanHandleError Members

        string IDataErrorInfo.Error
        {
            get { return ErrorInfo.Error; }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get { return ErrorInfo[columnName]; }
        }

        #endregion

        #region IUserBlocking Members

        /// <summary>
        /// Only the first of nested calls (count going from 0 to 1) invokes OnInputBlocked.
        /// </summary>
        public void BlockInput()
        {
            if (Interlocked.Increment(ref _inputBlocked) == 1)
            {
                OnInputBlocked();
            }
        }

        protected virtual void OnInputBlocked()
        {
        }

        /// <summary>
        /// Without force, undoes one BlockInput and returns false while outer blocks remain; with
        /// force, drops all nesting at once. OnInputUnblocked runs only when a real block is
        /// released. Example: two BlockInput calls give count 2; the first UnblockInput(false)
        /// leaves 1 and returns false, and the second reaches 0, invokes OnInputUnblocked and
        /// returns true.
        /// </summary>
        public bool UnblockInput(bool force)
        {
            if (!force)
            {
                int i = Interlocked.Decrement(ref _inputBlocked);
                if (i > 0)
                {
                    return false;
                }

                // More unblocks than blocks: logs a warning, resets the count to zero and returns
                // without calling OnInputUnblocked.
                if (i < 0)
                {
                    LoggerFactory.GetLogger(GetType())
                        .Warn("Block/UnblockInput mismatch.");
                    Interlocked.Exchange(ref _inputBlocked, 0);
                    return true;
                }
            }
            else
            {
                // Force on an already unblocked instance returns true without the callback.
                if (Interlocked.Exchange(ref _inputBlocked, 0) <= 0)
                {
                    return true;
                }
            }

            OnInputUnblocked();
            return true;
        }

        protected virtual void OnInputUnblocked()
        {
            // Makes WPF query CanExecute again, so commands refused by IsValid during the block
            // become enabled.
            CommandManager.InvalidateRequerySuggested();
        }

        public bool IsInputBlocked
        {
            get { return _inputBlocked > 0; }
        }

        #endregion

        protected bool IsInDesignMode
        {
            get { return UIUtil.IsInDesignMode; }
        }

        #region Nested type: MyErrorInfo

        /// <summary>
        /// Holds one general message and a message per property name; dictionary access happens
        /// under a lock on the dictionary.
        /// </summary>
        private class MyErrorInfo : IDataErrorInfo
        {
            private readonly IDictionary<string, string> _messages = new Dictionary<string, string>();
            private string _message;

            #region IUserErrorInfo Members

            public string Error
            {
                get { return _message; }
                set
                {
                    Interlocked.Exchange(ref _message, value);
                }
            }

            public string this[string columnName]
            {
                get
                {
                    lock (_messages)
                    {
                        string s;
                        return _messages.TryGetValue(columnName, out s) ? s : null;
                    }
                }
                set
                {
                    lock (_messages)
                    {
                        if (value == null)
                        {
                            _messages.Remove(columnName);
                        }
                        else
                        {
                            _messages[columnName] = value;
                        }
                    }
                }
            }

            public void Clear()
            {
                Interlocked.Exchange(ref _message, null);
                lock (_messages)
                {
                    _messages.Clear();
                }
            }

            public bool HasError
            {
                // True when a general message is set or any property has a message.
                get
                {
                    if (_message != null)
                    {
                        return true;
                    }

                    lock (_messages)
                    {
                        return (_messages.Count > 0);
                    }
                }
            }

            #endregion
        }

        #endregion
    }
}
