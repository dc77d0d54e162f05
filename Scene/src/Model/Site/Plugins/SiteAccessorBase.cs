/*
 * Serves as the shared base for site accessors. It holds the current import-source model, a status
 * and an error detail stored as ints so they can be swapped atomically, and a read-only flag.
 * Status refreshes go through a nested single-operation executor that calls the subclass's
 * DoRefreshStatus, and Dispose cancels that executor. Dispatching, scheduling, scan requests and
 * pixnail saving are forwarded to the owning plugin. Start and Update both end in Configure, so
 * Configure is where a subclass applies the current model.
 */
using System;
using System.IO;
using System.Threading;
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.Core.Site;
using Scene.Model.Values;

namespace Scene.Model.Site.Plugins
{
    public abstract class SiteAccessorBase<TPlugin> : ISiteAccessorImpl
        where TPlugin : SitePluginBase
    {
        #region Constructor/Destructor
        protected readonly TPlugin Owner;
        private ISiteModelImportSource _model;
        /// <summary>
        /// Status starts as LastTry and is held as an int so SetStatus can replace it with
        /// Interlocked.Exchange.
        /// </summary>
        private int _status = (int)SiteStatus.LastTry;
        /// <summary>
        /// Kept as an int for the same reason, so the ErrorDetail setter can swap it atomically.
        /// </summary>
        private int _errorDetail = (int)SiteErrorDetail.None;

        public SiteAccessorBase(TPlugin owner, ISiteModelImportSource model)
        {
            Owner = owner;
            _model = model;
            // The executor keeps a reference back to this accessor so it can call DoRefreshStatus
            // when a refresh begins.
            _refreshStatus = new RefreshStatusExecutor<TPlugin>(this);
        }

        protected ISiteModelImportSource Model { get { return _model; } }

        /// <summary>
        /// Runs only if Dispose() was never called, because Dispose suppresses finalization; it
        /// still cancels the refresh executor.
        /// </summary>
        ~SiteAccessorBase()
        {
            Dispose(false);
        }

        #endregion
        #region Property


        public String DeviceId { get { return Model.DeviceId; } }

        public String Caption { get { return Model.Caption; } }

        public SiteStatus Status { get { return (SiteStatus)_status; } }

        public SiteErrorDetail ErrorDetail
        {
            get { return (SiteErrorDetail)_errorDetail; }
            protected set { Interlocked.Exchange(ref _errorDetail, (int)value); }
        }
        /// <summary>
        /// The old value comes back from the same atomic exchange, so setting the same status twice
        /// raises at most one event, and the event carries exactly the pair that was swapped.
        /// </summary>
        protected void SetStatus(SiteStatus newStatus, bool raiseEvent)
        {
            var v = (int)newStatus;
            var oldStatus = Interlocked.Exchange(ref _status, v);
            if (raiseEvent && v != oldStatus)
            {
                OnStatusChanged((SiteStatus)v, (SiteStatus)oldStatus);
            }
        }

        /// <summary>
        /// The default tells the current model that status changed; an override that skips the base
        /// call stops that notification.
        /// </summary>
        protected virtual void OnStatusChanged(SiteStatus newStatus, SiteStatus oldStatus)
        {
            Model.OnStatusChanged();
        }

        #endregion
        #region Method

        // Must Implements

        public abstract IRxAsyncOperation Create();

        public abstract IRxAsyncOperation Configure();

        // Could Override

        public virtual IRxAsyncOperation Start()
        {
            // By default starting an accessor is just configuring it.
            return Configure();
        }

        #region Dispose Support

        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The new model must carry the same DeviceId as the current one; otherwise the old model
        /// stays in place and InvalidOperationException is thrown. After the swap the accessor is
        /// reconfigured against the new model.
        /// </summary>
        public IRxAsyncOperation Update(ISiteModelImportSource model)
        {
            if (null == model) throw new ArgumentNullException("model");
            if (!_model.DeviceId.Equals(model.DeviceId)) throw new InvalidOperationException("DeviceId updated??");
            Interlocked.Exchange(ref _model, model);
            return Configure();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Both explicit disposal and finalization cancel any pending status refresh; the
            // disposing flag is not used here.
            _refreshStatus.Cancel();
        }

        #endregion

        #region RefreshStatus,For Plugin
        private class RefreshStatusExecutor<TTPlugin> : SingleAsyncExecutor<SiteStatus>
          where TTPlugin : SitePluginBase
        {
            private readonly SiteAccessorBase<TTPlugin> _owner;
            public RefreshStatusExecutor(SiteAccessorBase<TTPlugin> owner)
                : base(false)
            {
                _owner = owner;
            }
            /// <summary>
            /// No per-operation state is needed, so state is null and the requested priority is
            /// passed straight to the accessor.
            /// </summary>
            protected override IRxAsyncOperation<SiteStatus> DoBegin(TaskPriority priority, out object state)
            {
                state = null;
                return _owner.DoRefreshStatus(priority);
            }
        }
        private readonly RefreshStatusExecutor<TPlugin> _refreshStatus;
        

        protected abstract IRxAsyncOperation<SiteStatus> DoRefreshStatus(TaskPriority priority);



        // Implement ISiteAccessor

        public IRxAsyncOperation<SiteStatus> RefreshStatus(TaskPriority priority)
        {
            // Goes through the executor rather than calling DoRefreshStatus directly.
            return _refreshStatus.Begin(priority);
        }

        #endregion

        public abstract IRxAsyncOperation<ISiteFolderTree> GetFolder(string devicePath, bool recursive, TaskPriority priority);

        #region Watch Support

        public abstract IRxAsyncOperation StartWatch(TaskPriority priority);
        public abstract void EndWatch();
        public abstract bool IsWatching { get; }

        #endregion

        // Must Forward

        protected internal IRxAsyncOperation<T> Dispatch<T>(Func<T> task, string name, TaskPriority priority)
        {
            return Owner.Dispatch(task, name, priority);
        }

        protected internal IRxAsyncOperation DispatchVoid(Action task, string name, TaskPriority priority)
        {
            // Wraps the action in a function returning null so the void form reuses the generic
            // dispatch path.
            return Dispatch<object>(() => { task(); return null; }, name, priority);
        }

        protected internal IRxAsyncOperation<T> Schedule<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis)
        {
            return Owner.Schedule(task, name, priority, delayInMillis);
        }

        protected internal IRxAsyncOperation ScheduleVoid(Action task, string name, TaskPriority priority, int delayInMillis)
        {
            // Same wrapping as DispatchVoid, with the delay passed through to the plugin's
            // scheduler.
            return Schedule<object>(() => { task(); return null; }, name, priority, delayInMillis);
        }

        protected internal void RequestScan(string deviceId, bool fullScan,TaskPriority priority)
        {
            Owner.RequestScan(deviceId, fullScan, priority);
        }
       
        protected internal IRxAsyncOperation SavePixnailAs(IOutputFileRef outFile, Stream image, byte orientation, PhotoImageLevel level, TaskPriority priority)
        {
            return Owner.SavePixnailAs(outFile, image, orientation, level, priority);
        }

        #endregion

        #region ReadOnlyMethod
        /// <summary>
        /// 0 means writable and 1 read-only; an int is used so the setter can write it with
        /// Interlocked.Exchange.
        /// </summary>
        private int _readOnly = 0;
        public virtual bool IsReadOnly { 
            get
            {
                return _readOnly > 0;
            }
            set
            {
                Interlocked.Exchange(ref _readOnly, value ? 1 : 0);
            }
        }
        #endregion
    }
}
