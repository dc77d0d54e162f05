/*
 * Keeps one site accessor per device id and runs site work on a shared task queue. Init and Add
 * look the device id up under a lock on the accessor dictionary and either build a new accessor
 * through Create, which only handles local sites, or update the one already registered; either way
 * the caller gets an asynchronous operation that yields the accessor. A nested PluginHost hands
 * the local plugin a route back into this manager for queueing, accessor lookup, caption checks,
 * thumbnail saving and scan requests. Shutdown empties the dictionary, disposes the accessors and
 * then stops the queue.
 */
using log4net;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;

using Scene.Model.Core;
using Scene.Model.Image;
using Scene.Model.Site;
using Scene.Model.Site.Plugins;
using Scene.Model.Site.Plugins.Local;
using Scene.Model.Values;
using Scene.Model.Values.Requests;

using Scene.Resources;

namespace Scene.Model.Site {
    /// <summary>
    /// Every touch of _accessors takes a lock on the dictionary itself; the accessor Start, Create
    /// and Update calls run outside that lock and report back through their operations.
    /// </summary>
    public class SiteManager : ISiteManager {

        /// <summary>
        /// Services needed from the owning application; MaxSiteThreads sizes the queue, while
        /// ImageAccessor and RequestScan are only passed through by PluginHost.
        /// </summary>
        public interface IHost {
            int MaxSiteThreads { get; }
            ISiteImageAccessor ImageAccessor { get; }
            DelegatingAsyncOperation<T> CreateUIOperation<T>(bool alwaysAsync);
            void RequestScan(string deviceId, bool fullScan, TaskPriority priority);
        }

        #region INIT

        private readonly IDictionary<string, ISiteAccessorImpl> _accessors = new Dictionary<string, ISiteAccessorImpl>();
        private readonly ReadWriteTaskQueue _queue;
        private readonly LocalSitePlugin _localPlugin;

        protected readonly IHost Host;

        public SiteManager(IHost host) {
            this.Host = host;
            // The count passed is one less than the host's MaxSiteThreads, floored at zero: 4
            // gives 3, while 1 or 0 both give 0.
            _queue = new ReadWriteTaskQueue("site", Math.Max(host.MaxSiteThreads - 1, 0),
                ThreadPriority.Normal, ThreadPriority.Normal, false);

            // The plugin gets a PluginHost around this instance, and _queue is already built by
            // now, so the plugin can dispatch work through the host.
            _localPlugin = new LocalSitePlugin(new PluginHost(this));
        }

        /// <summary>
        /// Registers and starts an accessor for a device not yet known, or calls Update on the
        /// existing one with the new model; the returned operation succeeds with the accessor only
        /// after Start or Update succeeds.
        /// </summary>
        public IRxAsyncOperation<ISiteAccessor> Init(Scene.Model.Core.Site.ISiteModelImportSource model) {
            if (model == null) {
                throw new ArgumentNullException("model");
            }
            String deviceId = model.DeviceId;
            ISiteAccessorImpl toStart = null, toUpdate = null;

            // The new accessor is inserted before it has started, so a second Init for the same
            // device while the first is still starting takes the update branch with this same
            // instance.
            lock (_accessors) {
                if (!_accessors.TryGetValue(deviceId, out toUpdate)) {
                    toStart = Create(model);
                    _accessors.Add(deviceId, toStart);
                }
            }

            if (toStart != null) {
                var op = new DelegatingAsyncOperation<ISiteAccessor>();
                op.AttachSucceededVoid(toStart.Start(), delegate () {
                    op.Succeeded(toStart);
                });
                // Any outcome other than success (failure or cancellation) undoes the early
                // registration and disposes the half-started accessor.
                op.Completed += delegate () {
                    if (op.Status != AsyncOperationStatus.Succeeded) {
                        lock (_accessors) {
                            ISiteAccessorImpl removed;
                            // The entry is removed only if it is still this instance, because a
                            // Delete followed by another Init or Add may have put a different
                            // accessor under the same id in the meantime.
                            if (_accessors.TryGetValue(deviceId, out removed) && removed == toStart) {
                                _accessors.Remove(deviceId);
                            }
                        }
                        toStart.SafeDispose();
                    }
                };
                return op;
            } else {
                var op = new DelegatingAsyncOperation<ISiteAccessor>();
                op.AttachSucceededVoid(toUpdate.Update(model), delegate () {
                    op.Succeeded(toUpdate);
                });
                return op;
            }
        }

        /// <summary>
        /// Unlike Init, a new accessor is registered only after its own Create operation succeeds,
        /// so a failed creation never becomes visible through the indexer.
        /// </summary>
        public IRxAsyncOperation<ISiteAccessor> Add(Scene.Model.Core.Site.ISiteModelImportSource model) {
            if (model == null) {
                throw new ArgumentNullException("model");
            }
            String deviceId = model.DeviceId;
            ISiteAccessorImpl toCreate = null, toUpdate = null;

            lock (_accessors) {
                if (!_accessors.TryGetValue(deviceId, out toUpdate)) {
                    toCreate = Create(model);
                }
            }

            // Two Add calls for the same new device may both reach this branch; whichever finishes
            // second finds the first one's accessor already registered.
            if (toCreate != null) {
                var op = new DelegatingAsyncOperation<ISiteAccessor>();
                op.AttachSucceededVoid(toCreate.Create(), delegate () {
                    ISiteAccessorImpl added;
                    lock (_accessors) {
                        if (!_accessors.TryGetValue(deviceId, out added)) {
                            _accessors[deviceId] = toCreate;
                        } else {
                            // The losing accessor is disposed and toCreate takes the value
                            // SafeDispose returns, which decides below whether this instance or
                            // the registered one is handed back.
                            toCreate = toCreate.SafeDispose();
                        }
                    }
                    // When toCreate has been cleared, the caller receives the accessor that won
                    // the race, so both callers end up with the same registered instance.
                    if (toCreate != null) {
                        op.Succeeded(toCreate);
                    } else {
                        op.Succeeded(added);
                    }
                });
                return op;
            } else {
                var op = new DelegatingAsyncOperation<ISiteAccessor>();
                op.AttachSucceededVoid(toUpdate.Update(model), delegate () {
                    op.Succeeded(toUpdate);
                });
                return op;
            }
        }

        /// <summary>
        /// The accessor is taken out of the dictionary under the lock and disposed outside it; the
        /// returned operation is already succeeded, whether or not the device was registered.
        /// </summary>
        public IRxAsyncOperation Delete(string deviceId) {
            if (deviceId == null) {
                throw new ArgumentNullException("deviceId");
            }
            ISiteAccessorImpl toRemove = null;
            lock (_accessors) {
                if (_accessors.TryGetValue(deviceId, out toRemove)) {
                    _accessors.Remove(deviceId);
                }
            }
            toRemove.SafeDispose();
            return CompletedOperation<Object>.Succeeded(null);
        }

        /// <summary>
        /// A null id yields null instead of reaching Dictionary.TryGetValue, which would throw on a
        /// null key; unknown ids also yield null.
        /// </summary>
        public ISiteAccessor this[string deviceId] {
            get {
                if (deviceId == null) {
                    return null;
                }
                lock (_accessors) {
                    ISiteAccessorImpl accessor;
                    return _accessors.TryGetValue(deviceId, out accessor) ? accessor : null;
                }
            }
        }

        /// <summary>
        /// The accessors are copied and the dictionary cleared under the lock, so disposal runs
        /// without holding it; the result is whatever the queue's shutdown reports for the given
        /// wait.
        /// </summary>
        public bool Shutdown(long waitMillis) {
            ISiteAccessorImpl[] accessors;
            lock (_accessors) {
                accessors = _accessors.Values.ToArray();
                _accessors.Clear();
            }
            foreach (ISiteAccessorImpl accessor in accessors) {
                accessor.SafeDispose();
            }
            return _queue.Shutdown(waitMillis);
        }

        /// <summary>
        /// Compares against the caption of every registered accessor, ordinal and ignoring case, so
        /// "Photos" and "PHOTOS" count as the same caption; a null caption throws.
        /// </summary>
        protected virtual bool IsCaptionUsed(String caption) {
            if (caption == null) {
                throw new ArgumentNullException("caption");
            }
            lock (_accessors) {
                return _accessors.Values.Any(delegate (ISiteAccessorImpl a) {
                    return String.Equals(a.Caption, caption, StringComparison.OrdinalIgnoreCase);
                });
            }
        }

        /// <summary>
        /// Called while the caller holds the _accessors lock; any site type other than Local
        /// throws.
        /// </summary>
        protected virtual ISiteAccessorImpl Create(Scene.Model.Core.Site.ISiteModelImportSource model) {
            switch (model.SiteType) {
                case SiteType.Local: return _localPlugin.CreateAccessor(model);
                default: throw new InvalidOperationException("Unknown siteType=" + model.SiteType);
            }
        }

        #endregion INIT

        #region PLUGIN INTERFACE

        /// <summary>
        /// Forwards every plugin request to the owning manager or to its host, so the plugin never
        /// holds the SiteManager directly.
        /// </summary>
        protected class PluginHost : ISitePluginHost, LocalSitePlugin.IHost {

            private readonly SiteManager _owner;

            public PluginHost(SiteManager owner) {
                this._owner = owner;
            }

            public IRxAsyncOperation<T> Dispatch<T>(Func<T> task, string name, TaskPriority priority) {
                return _owner.Dispatch(task, name, priority);
            }

            public IRxAsyncOperation<T> Schedule<T>(Func<T> task, string name, TaskPriority priority, int delayInMillis) {
                return _owner.Schedule(task, name, priority, delayInMillis);
            }

            public ISiteAccessor GetAccessorByDeviceId(string deviceId) {
                return _owner[deviceId];
            }

            public IRxAsyncOperation SavePixnailAs(IOutputFileRef outFile, Stream image, 
                    byte orientation, PhotoImageLevel level, TaskPriority priority) {
                return _owner.Host.ImageAccessor.SavePixnailAs(outFile, image, orientation, level, priority);
            }

            public void RequestScan(string deviceId, bool fullScan, TaskPriority priority) {
                _owner.Host.RequestScan(deviceId, fullScan, priority);
            }

            public bool IsCaptionUsed(String caption) {
                return _owner.IsCaptionUsed(caption);
            }
        }

        /// <summary>
        /// Fails early, as a failed operation rather than an exception, when a ready local accessor
        /// already uses the same normalized path; otherwise the local plugin builds the create
        /// request.
        /// </summary>
        public IRxAsyncOperation<IImportSourceCreateRequest> BeginCreateLocalSite(
                string path, TaskPriority priority) {
            if (path == null) {
                throw new ArgumentNullException("path");
            }
            path = LocalSiteUtil.NormalizePath(path);
            lock (_accessors) {
                foreach (ISiteAccessorImpl accessor in _accessors.Values) {
                    LocalSiteAccessor local = accessor as LocalSiteAccessor;
                    // Path match ignores case, and only accessors in Ready status block a new
                    // site, so an accessor for the same path in any other status lets creation go
                    // ahead.
                    if (local != null && path.Equals(local.Path, StringComparison.OrdinalIgnoreCase) &&
                            local.Status == SiteStatus.Ready) {
                        return CompletedOperation<IImportSourceCreateRequest>.Failed(
                                new SiteException(RxStringUtil.SafeFormat(ModelNet40Texts.Site_Local_AlreadyCreated,
                                    "S001")));
                    }
                }
            }

            return _localPlugin.BeginCreateSite(path, priority);
        }

        public IRxAsyncOperation<IScanFolderCollection> BeginGetLocalScanFolders(TaskPriority priority) {
            return _localPlugin.BeginGetScanFolders(priority);
        }

        #endregion PLUGIN INTERFACE

        #region ISITEQUEUEDRIVER

        /// <summary>
        /// Both Dispatch and Schedule put the task on the queue's read side; Schedule also passes
        /// the delay in milliseconds.
        /// </summary>
        public IRxAsyncOperation<T> Dispatch<T>(Func<T> task, String name, TaskPriority priority) {
            return _queue.QueueRead(task, name, priority);
        }

        public IRxAsyncOperation<T> Schedule<T>(Func<T> task, String name,
                TaskPriority priority, int delayInMillis) {
            return _queue.QueueRead(task, name, priority, delayInMillis);
        }

        #endregion ISITEQUEUEDRIVER

        #region MISC

        public string GetNameByPath(SiteType type, string path) {
            if (type == SiteType.Local) {
                return LocalSiteUtil.GetNameByPath(path);
            } else {
                throw new InvalidOperationException("Unsupported SiteType=" + type);
            }
        }

        /// <summary>
        /// For local sites the relative path is the device path lowercased with invariant culture,
        /// e.g. "C:\Photos\2020" becomes "c:\photos\2020".
        /// </summary>
        public string ToRelativePath(SiteType type, string devicePath) {
            if (type == SiteType.Local) {
                return devicePath.ToLowerInvariant();
            } else {
                throw new InvalidOperationException("Unsupported SiteType=" + type);
            }
        }

        /// <summary>
        /// Agrees with Create, GetNameByPath and ToRelativePath, which all accept only
        /// SiteType.Local.
        /// </summary>
        public bool IsSupported(SiteType type) {
            return type == SiteType.Local;
        }

        #endregion MISC
    }
}
