/*
 * Base class for model logic that puts its work on the host's read, write or dispatch queues and
 * gathers warning messages. Every queue helper forwards to the matching host method and registers
 * the returned operation through SetCurrentOperation before returning it. The Void variants wrap
 * an Action in a function that returns null, so they share the generic path. Warnings are kept in
 * a list guarded by one lock, with a hash set that AddWarningIfAbsent uses to skip repeats.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Image;

namespace Scene.Model.Core.Logic
{
    /// <summary>
    /// モデル操作ロジックの基底クラス
    /// </summary>
    public abstract class ModelLogicBase<TResult, THost> : AsyncCompositeLogicBase<TResult, THost>, ISupportWarnings
        where THost : IBasicLogicHost
    {
        /// <summary>
        /// Created on the first warning; until then it stays null, and Warnings returns null.
        /// </summary>
        private IList<string> _warnings;
        /// <summary>
        /// Messages added without format arguments, consulted by AddWarningIfAbsent to detect
        /// duplicates.
        /// </summary>
        private HashSet<string> _warningsCheck;
        /// <summary>
        /// One lock covers both warning collections, so their lazy creation and the adds happen
        /// together.
        /// </summary>
        private readonly object _warningsLock = new object();

        public ModelLogicBase(THost host, TaskPriority priority)
            : base(host, priority)
        {
        }

        /// <summary>
        /// 自分のアカウント
        /// </summary>
        protected CAccount CurrentAccount
        {
            get
            {
                // Read from the host on every access; nothing is cached here.
                return Host.Current;
            }
        }

        /// <summary>
        /// トランザクション開始.
        /// 開始と終了は同じスレッドから呼ぶ必要がある.
        /// </summary>
        protected ITransaction BeginTransaction()
        {
            return Host.BeginTransaction();
        }

        #region Queue

        protected IRxAsyncOperation QueueReadVoid(Action task, string name, TaskPriority priority)
        {
            // The lambda returns null only so the Action fits the generic QueueRead; the caller
            // gets no value from it.
            return QueueRead(() => { task(); return (object)null; }, name, priority);
        }

        protected IRxAsyncOperation QueueReadVoid(Action task, string name, TaskPriority priority, int delayInMillis)
        {
            return QueueRead(() => { task(); return (object)null; }, name, priority, delayInMillis);
        }

        protected IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority)
        {
            // The op is registered as this logic's current operation before it is returned, so the
            // caller and the logic hold the same op.
            var op = Host.QueueRead(task, name, priority);
            SetCurrentOperation(op);
            return op;
        }

        protected IRxAsyncOperation<T> QueueRead<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
        {
            // Same as the overload above, with the delay in milliseconds passed through to the
            // host queue.
            var op = Host.QueueRead(task, name, priority, delayInMillis);
            SetCurrentOperation(op);
            return op;
        }

        protected IRxAsyncOperation QueueWriteVoid(Action task, string name, TaskPriority priority)
        {
            return QueueWrite(() => { task(); return (object)null; }, name, priority);
        }

        protected IRxAsyncOperation QueueWriteVoid(Action task, string name, TaskPriority priority, int delayInMillis)
        {
            return QueueWrite(() => { task(); return (object)null; }, name, priority, delayInMillis);
        }

        protected IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority)
        {
            // Writes go through the host's write queue; as with reads, the op becomes the current
            // operation before it is returned.
            var op = Host.QueueWrite(task, name, priority);
            SetCurrentOperation(op);
            return op;
        }

        protected IRxAsyncOperation<T> QueueWrite<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
        {
            var op = Host.QueueWrite(task, name, priority, delayInMillis);
            SetCurrentOperation(op);
            return op;
        }

        /// <summary>
        /// リクエスタでタスクを実行.
        /// </summary>
        protected IRxAsyncOperation DispatchVoid(Action task, string name, TaskPriority priority)
        {
            return Dispatch(() => { task(); return (object)null; }, name, priority);
        }

        /// <summary>
        /// リクエスタでタスクを実行.
        /// </summary>
        protected IRxAsyncOperation<T> Dispatch<T>(Func<T> task, string name, TaskPriority priority)
        {
            // Runs on the host's dispatcher rather than on the read or write queue, and is
            // registered as the current operation in the same way.
            var op = Host.Dispatch(task, name, priority);
            SetCurrentOperation(op);
            return op;
        }
        #endregion

        /// <summary>
        /// 警告を追加する
        /// </summary>
        protected void AddWarning(string message, params object[] args)
        {
            // With no arguments the message is stored as given and also put in the duplicate set,
            // so AddWarning("disk full") followed by AddWarningIfAbsent("disk full") leaves it in
            // the list once.
            if (RxTypeUtil.IsNullOrEmpty(args))
            {
                var lk = _warningsLock;
                lock (lk)
                {
                    if (_warnings == null)
                    {
                        _warnings = new List<string>();
                    }
                    if (_warningsCheck == null)
                    {
                        _warningsCheck = new HashSet<string>();
                    }
                    _warnings.Add(message);
                    _warningsCheck.Add(message);
                }
            }
            else
            {
                // With arguments the message is formatted first, and the formatted text is what
                // goes into the list.
                string msg = RxStringUtil.SafeFormat(message, args);
                var lk = _warningsLock;
                lock (lk)
                {
                    if (_warnings == null)
                    {
                        _warnings = new List<string>();
                    }
                    _warnings.Add(msg);
                }
            }
        }

        /// <summary>
        /// 警告を追加する。既に同じ内容の警告がある場合は追加しない
        /// </summary>
        protected void AddWarningIfAbsent(string message)
        {
            lock (_warningsLock)
            {
                // First warning: both collections are created and the message is stored in each,
                // with no duplicate check needed.
                if (_warnings == null)
                {
                    _warnings = new List<string>();
                    _warnings.Add(message);
                    if (_warningsCheck == null)
                    {
                        _warningsCheck = new HashSet<string>();
                    }
                    _warningsCheck.Add(message);
                    return;
                }

                if (_warningsCheck != null)
                {
                    // HashSet.Add returns false for a message already present, which ends the call
                    // without touching the list.
                    if (!_warningsCheck.Add(message))
                    {
                        return;
                    }
                }
                else
                {
                    _warningsCheck = new HashSet<string>();
                    _warningsCheck.Add(message);
                }

                _warnings.Add(message);
            }
        }
        #region ISupportWarnings member

        /// <summary>
        /// 警告メッセージ一覧
        /// </summary>
        public IList<string> Warnings
        {
            // Returns the live list rather than a copy, and reads it without taking the lock.
            get { return _warnings; }
        }
        #endregion
    }
}
