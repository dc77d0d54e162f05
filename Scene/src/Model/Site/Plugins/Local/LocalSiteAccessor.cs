/*
 * Binds a site record to a folder on the local disk. It validates and stores the folder path,
 * matches the site's device id against a hidden ".scene" property file in the folder root, reports
 * a status, lists folder trees and watches the folder for changes. Blocking work runs through the
 * base class's Dispatch and Schedule calls. Watcher callbacks merge file events into one pending
 * FileEvents batch under _eventsLock. Each new event reschedules delivery, and only the most
 * recently scheduled dispatch, identified by a token, hands the batch to the model. Watching and
 * status both read Path, so SetPath stops the watchers before it swaps the path.
 */
namespace Scene.Model.Site.Plugins.Local
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Zalritia.Common;
    using Zalritia.Common.Async;
    using Zalritia.Common.Logging;
    using Zalritia.Common.Util;
    using Scene.Model.Core.Site;
    using Scene.Model.Site.Plugins.Util;
    using Scene.Model.Util;

    /// <summary>
    /// Accessor for one local folder site. DeviceId, Model, Owner, Status, Dispatch and Schedule
    /// come from SiteAccessorBase and are used throughout without being declared here.
    /// </summary>
    public class LocalSiteAccessor : SiteAccessorBase<LocalSitePlugin>
    {
        /// <summary>
        /// Quiet period passed to Schedule. Every added event cancels the pending dispatch and
        /// schedules a new one with this delay, so a burst of events from one file operation is
        /// delivered as a single batch.
        /// </summary>
        private const int EventDelayInMillis = 500; //500ms
        /// <summary>
        /// Add checks the count before inserting. A batch already holding 101 distinct paths turns
        /// into a reset on the next Add, and the model is then told to rescan instead of applying
        /// per-file events.
        /// </summary>
        private const int EventResetThreshold = 100; //100

        /// <summary>
        /// Serialises creating and tearing down both watchers, so that StartWatch, StartWatchCore
        /// and EndWatch cannot interleave.
        /// </summary>
        private readonly object _watchLock = new object();
        /// <summary>
        /// Guards _events, _eventsOp and _eventToken. Watcher threads and the scheduled dispatch
        /// both touch these fields.
        /// </summary>
        private readonly object _eventsLock = new object();

        private FileSystemWatcher _watcher; // watch target folder & sub folders
        private FileSystemWatcher _directoryWatcher; // watch parent folder
        /// <summary>
        /// Written through Interlocked.Exchange and read without a lock. Readers such as
        /// toDevicePath and getStatus therefore see either the old path or the new one in full.
        /// </summary>
        private string _path;

        /// <summary>
        /// Kept as an int holding 0 or 1 so that Interlocked.Exchange can set it. Any positive
        /// value reads as confirmed.
        /// </summary>
        private int _tempConfirmed;

        /// <summary>
        /// The pending batch. It is null until the first event after a dispatch, and dispatchEvents
        /// or CancelEvents set it back to null.
        /// </summary>
        private FileEvents _events;
        private IRxAsyncOperation _eventsOp;
        /// <summary>
        /// Identity of the most recently scheduled dispatch. A scheduled callback whose token no
        /// longer matches this field returns without raising anything.
        /// </summary>
        private object _eventToken;

        private static ILogger _log;

        public LocalSiteAccessor(LocalSitePlugin owner, ISiteModelImportSource model)
            : base(owner, model)
        {
        }

        /// <summary>
        /// The watchers are stopped before the pending batch is dropped, so no callback can start a
        /// new batch after CancelEvents has cleared it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            EndWatch();
            CancelEvents();
            base.Dispose(disposing);
        }

        public string Path
        {
            get
            {
                return this._path;
            }
            protected set
            {
                Interlocked.Exchange(ref this._path, value);
            }
        }

        public bool IsTempConfirmed
        {
            get
            {
                return this._tempConfirmed > 0;
            }
            private set
            {
                Interlocked.Exchange(ref this._tempConfirmed, value ? 1 : 0);
            }
        }

        /// <summary>
        /// Chains three steps, and any failure fails retOp. First, SetPathSite validates on the
        /// dispatcher and yields the normalized path. Second, the model stores that path and a name
        /// derived from it. Only after the model update succeeds are the watchers ended, the
        /// in-memory path replaced, confirmation latched and status refreshed. A failure in
        /// validation or in the model update therefore leaves Path and the watchers as they were.
        /// </summary>
        public IRxAsyncOperation SetPath(string path, bool force, TaskPriority priority)
        {
            var retOp = new DelegatingAsyncOperation<object>();

            // Normalize, validate and create device-id.
            retOp.AttachSucceeded(
                Dispatch(() => SetPathSite(path, force), "SetPath", priority),
                normalizedPath =>
                {
                    // Update path in model
                    retOp.AttachSucceededVoid(
                        this.Model.UpdatePath(normalizedPath, LocalSiteUtil.GetNameByPath(normalizedPath), priority),
                        () =>
                        {
                            // Update path in memory after successfully update model.
                            this.EndWatch();
                            // EndWatch has already run at this point, so no watcher is still
                            // reporting paths under the old root when Path changes.
                            this.Path = normalizedPath;
                            // This is set for both kinds of id. Only getStatus's temp-id branch
                            // reads it.
                            this.IsTempConfirmed = true;
                            retOp.AttachVoid(this.RefreshStatus(priority));
                        });
                });

            // Scan site after success.
            retOp.Completed += () =>
            {
                // Completed fires on failure too. The status check means a scan is requested only
                // after the whole chain, including the status refresh, has succeeded.
                if (retOp.Status == AsyncOperationStatus.Succeeded)
                {
                    this.Owner.RequestScan(this.DeviceId, true, TaskPriority.High);
                }
            };

            return retOp;
        }

        /// <summary>
        /// Returns the normalized path, or throws. A folder that does not exist or is excluded as a
        /// system folder is refused. For a file-kind id, a folder whose .scene id differs (an
        /// absent or unreadable file counts as different) needs force, is refused if another
        /// accessor owns the folder's id, and otherwise has its .scene overwritten with this id.
        /// For a temp id, any folder that carries an id needs force and must not belong to another
        /// accessor, and nothing is written. Any other id kind throws InvalidOperationException.
        /// </summary>
        protected string SetPathSite(string path, bool force)
        {
            // Normalize
            path = LocalSiteUtil.NormalizePath(path);
            if (!Directory.Exists(path))
            {
                throw new SiteException(Scene.Resources.ModelNet40Texts.Site_Create_NoFolder);
            }

            // Avoid to create system folder (Windows)
            if (LocalSitePlugin.IsDirectoryExcluded(path, true))
            {
                throw new SiteException(Scene.Resources.ModelNet40Texts.Site_Create_SystemFolder);
            }

            // Validate SiteDeviceId
            string fileDeviceId = LocalSiteAccessor.LoadDeviceId(path, true);
            if (SiteConstants.LocalFolder.DeviceId.IsFile(this.DeviceId))
            {
                // file:[file-deviceId]  ~~ file=[file-deviceId]
                if (!String.Equals(this.DeviceId, fileDeviceId, StringComparison.Ordinal))
                {
                    Log.Info("DeviceId doesn't match. model={0}, file={1}, path={2}", this.DeviceId, fileDeviceId, path);

                    // Not force
                    if (!force)
                    {
                        throw new SiteRequiresConfirmationException(Scene.Resources.ModelNet40Texts.Site_SetPath_Invalid);
                    }

                    // If device id exists, throw error.
                    if (this.Owner.GetAccessorByDeviceId(fileDeviceId) != null)
                    {
                        throw new SiteException(RxStringUtil.SafeFormat(Scene.Resources.ModelNet40Texts.Site_Local_AlreadyCreated, "S002"));
                    }

                    // Save file to adjust model info.
                    saveDeviceId(path, this.DeviceId);
                }
            }
            else if (SiteConstants.LocalFolder.DeviceId.IsTemp(this.DeviceId))
            {
                // temp:[temp-deviceId]
                if (fileDeviceId != null)
                {
                    Log.Info("DeviceId doesn't match. model={0}, file={1}, path={2}", this.DeviceId, fileDeviceId, path);

                    // Not force
                    if (!force)
                    {
                        throw new SiteRequiresConfirmationException(Scene.Resources.ModelNet40Texts.Site_SetPath_Invalid);
                    }

                    // If device id exists, throw error.
                    if (this.Owner.GetAccessorByDeviceId(fileDeviceId) != null)
                    {
                        throw new SiteException(RxStringUtil.SafeFormat(Scene.Resources.ModelNet40Texts.Site_Local_AlreadyCreated, "S002"));
                    }
                }
            }
            else
            {
                Log.Warn("Invalid deviceId {0}", this.DeviceId);
                throw new InvalidOperationException("Invalid deviceId=" + this.DeviceId);
            }

            // The caller stores this normalized form, not the string it passed in, in both the
            // model and Path.
            return path;
        }

        public override IRxAsyncOperation Configure()
        {
            // Adopts the model's stored path and recomputes status on the dispatcher. Unlike
            // CreateCore, it never writes a .scene file.
            return this.DispatchVoid(ConfigureCore, "Configure", TaskPriority.Normal);
        }

        protected virtual void ConfigureCore()
        {
            this.Path = this.Model.Path;
            this.RefreshStatusCore();
        }

        public override IRxAsyncOperation Create()
        {
            return this.DispatchVoid(CreateCore, "Create", TaskPriority.Normal);
        }

        /// <summary>
        /// Path is set before any check so that errors and status refer to it. A missing folder
        /// sets NotFound and throws. An existing .scene id is either accepted when it equals the
        /// model id (status Ready) or refused. With no valid .scene file, a file-kind id is written
        /// into the folder, a temp id is confirmed in memory and marked read-only, and any other id
        /// leaves status Unknown without throwing.
        /// </summary>
        protected virtual void CreateCore()
        {
            string path = this.Model.Path;
            string deviceId = this.Model.DeviceId;
            this.Path = path;

            // not exists
            if (!Directory.Exists(path))
            {
                this.SetStatus(SiteStatus.NotFound, false);
                this.ErrorDetail = SiteErrorDetail.NotFound;
                throw new SiteUnavailableException(Scene.Resources.ModelTexts.Site_Deleted);
            }

            // exists
            string fileDeviceId = LoadDeviceId(path, true);
            if (fileDeviceId != null)
            {
                // file DeviceId exists but different from model
                if (!fileDeviceId.Equals(deviceId, StringComparison.Ordinal))
                {
                    throw new SiteUnavailableException(RxStringUtil.SafeFormat(Scene.Resources.ModelNet40Texts.Site_Local_AlreadyCreated, "S003"));
                }

                // Device file match.
                this.SetStatus(SiteStatus.Ready, false);
                this.ErrorDetail = SiteErrorDetail.Unknown;
                return;
            }

            // Reset before the id-kind branches so that only the temp branch leaves the site
            // read-only.
            this.IsReadOnly = false;

            if (SiteConstants.LocalFolder.DeviceId.IsFile(deviceId))
            {
                saveDeviceId(path, deviceId);
            }
            else if (SiteConstants.LocalFolder.DeviceId.IsTemp(deviceId))
            {
                this.IsTempConfirmed = true;
                // A temp-id site writes nothing into the folder, and getStatus recomputes this
                // same flag from the id kind on every status check.
                this.IsReadOnly = true;
            }
            else
            {
                Log.Warn("Unsuported deviceId. {0}", deviceId);
                this.SetStatus(SiteStatus.Unknown, false);
                this.ErrorDetail = SiteErrorDetail.Unknown;
                return;
            }

            this.SetStatus(SiteStatus.Ready, false);
            this.ErrorDetail = SiteErrorDetail.Unknown;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"),
         SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        private static void saveDeviceId(string path, string deviceId)
        {
            var file = new PropertyFile();
            file["id"] = deviceId.Substring("local.id:".Length);
            SavePropertyFile(path, file);
        }

        protected override IRxAsyncOperation<SiteStatus> DoRefreshStatus(TaskPriority priority)
        {
            // The base class's RefreshStatus reaches this method. The status computation runs on
            // the dispatcher at the requested priority.
            return Dispatch(RefreshStatusCore, "RefreshStatus", priority);
        }

        protected virtual SiteStatus RefreshStatusCore()
        {
            SiteErrorDetail errorDetail;
            // Uses the current Path, so the result reflects whichever path SetPath, Configure or
            // CreateCore stored last.
            SiteStatus status = this.getStatus(this.Path, out errorDetail);
            this.ErrorDetail = errorDetail;
            this.SetStatus(status, true);
            return status;
        }

        /// <summary>
        /// Decision order: first folder existence, then id kind. A missing folder gets a
        /// drive-dependent status. A file-kind id is Ready only when .scene holds exactly this id,
        /// and otherwise the folder is reported as if deleted. A temp id is Ready when confirmed in
        /// memory or auto-confirmed from server properties, and otherwise reported as deleted with
        /// RequiresConfirmation. Any other id kind gives Unknown.
        /// </summary>
        private SiteStatus getStatus(string rootPath, out SiteErrorDetail detail)
        {
            string deviceId = this.DeviceId;
            // Recomputed on every check, so read-only always follows the id kind rather than
            // earlier assignments.
            this.IsReadOnly = SiteConstants.LocalFolder.DeviceId.IsTemp(deviceId);

            // not exists
            if (!Directory.Exists(rootPath))
            {
                SiteStatus s = this.getDeletedStatus(rootPath);
                // For example, an ejected removable drive gives Unavailable with detail
                // Unavailable. A fixed drive gives NotFound with detail NotFound, and a network
                // Offline status also maps to detail Unavailable.
                detail = s == SiteStatus.NotFound ? SiteErrorDetail.NotFound : SiteErrorDetail.Unavailable;
                return s;
            }

            // exists and DeviceId is file
            if (SiteConstants.LocalFolder.DeviceId.IsFile(deviceId))
            {
                // exists and DeviceId is file and match
                string fileDeviceId = LocalSiteAccessor.LoadDeviceId(rootPath, false);
                if (this.DeviceId.Equals(fileDeviceId, StringComparison.Ordinal))
                {
                    detail = SiteErrorDetail.Unknown;
                    return SiteStatus.Ready;
                }

                // exists but deviceId differs
                detail = fileDeviceId == null ? SiteErrorDetail.NotFoundProperties : SiteErrorDetail.DeviceIdMismatch;
                // The folder exists, but returning a deletion-style status keeps the site out of
                // Ready. The detail tells a missing or invalid file apart from a different id.
                return this.getDeletedStatus(rootPath); // Use dummy deletion
            }

            // exists and DeviceId is temp
            if (SiteConstants.LocalFolder.DeviceId.IsTemp(deviceId))
            {
                // exists, DeviceId is temp, confirmed
                if (this.IsTempConfirmed)
                {
                    detail = SiteErrorDetail.Unknown;
                    return SiteStatus.Ready;
                }

                // exists, DeviceId is temp, confirmed via property
                if (this.isAutoConfirmed(this.Model.ServerProperties, rootPath))
                {
                    // Latched so that later checks return Ready without comparing the label and
                    // modification time again.
                    this.IsTempConfirmed = true;
                    detail = SiteErrorDetail.Unknown;
                    return SiteStatus.Ready;
                }

                // exists, DeviceId is temp, not yet confirmed
                // make it deleted status temporarily.
                detail = SiteErrorDetail.RequiresConfirmation;
                return this.getDeletedStatus(rootPath);
            }

            detail = SiteErrorDetail.Unknown;
            return SiteStatus.Unknown;
        }

        /// <summary>
        /// Confirms a temp-id site without asking the user only when all of these hold: the server
        /// "label" is non-empty and equals the drive label ignoring case, "lastModified" parses as
        /// a long, and that long equals the folder's last write time converted with ToJavaTime. Any
        /// missing property, parse failure or exception gives false.
        /// </summary>
        private bool isAutoConfirmed(IDictionary<string, string> serverProps, string rootPath)
        {
            string label;
            if (!serverProps.TryGetValue("label", out label) || String.IsNullOrEmpty(label))
            {
                return false;
            }

            if (!label.Equals(LocalSiteUtil.GetDriveLabel(rootPath), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string lastModified;
            long lastModifiedMillis;
            if (!serverProps.TryGetValue("lastModified", out lastModified) ||
                !long.TryParse(lastModified, out lastModifiedMillis))
            {
                return false;
            }

            try
            {
                // Reading folder info can throw, for example when the drive goes away between
                // checks. The empty catch turns that into false.
                if (new DirectoryInfo(rootPath).LastWriteTimeUtc.ToJavaTime() == lastModifiedMillis)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private SiteStatus getDeletedStatus(string rootPath)
        {
            string type;
            if (this.Model.ServerProperties.TryGetValue("type", out type))
            {
                switch (type.ToEnum<DriveType>(true, DriveType.Unknown))
                {
                    case DriveType.Fixed:
                        return SiteStatus.NotFound;
                    case DriveType.Removable:
                    case DriveType.CDRom:
                        return LocalSiteUtil.IsDriveReady(rootPath) ? SiteStatus.NotFound : SiteStatus.Unavailable;
                    case DriveType.Network:
                        return LocalSiteUtil.IsDriveReady(rootPath) ? SiteStatus.NotFound : SiteStatus.Offline;
                }
            }
            return SiteStatus.NotFound;
        }

        public override IRxAsyncOperation<ISiteFolderTree> GetFolder(string devicePath, bool recursive, TaskPriority priority)
        {
            // Fails immediately, without dispatching, when the status is anything but Ready, so
            // callers get SiteUnavailableException.
            if (this.Status != SiteStatus.Ready)
            {
                return CompletedOperation<ISiteFolderTree>.Failed(new SiteUnavailableException());
            }

            return Dispatch(() => GetFolderCore(devicePath, recursive), "GetFolder", priority);
        }

        /// <summary>
        /// Null, empty or "/" lists the root. Any other device path must start with '/' and is
        /// appended to Path and then normalized. For example, Path C:\Photos with "/trips" becomes
        /// the normalized form of "C:\Photos/trips". A missing target throws
        /// SiteUnavailableException when its drive is not ready, and SiteFolderDeletedException
        /// otherwise.
        /// </summary>
        protected virtual ISiteFolderTree GetFolderCore(string devicePath, bool recursive)
        {
            LocalSiteFolderTree tree;
            if (string.IsNullOrEmpty(devicePath) || "/".Equals(devicePath, StringComparison.Ordinal))
            {
                tree = new LocalSiteFolderTree(this, this.Path);
            }
            else
            {
                if (devicePath[0] != '/')
                {
                    Log.Info("Invalid device path. {0}. path={1}", this, devicePath);
                    throw new ArgumentException("Invalid devicePath=" + devicePath);
                }
                string normalized = LocalSiteUtil.NormalizePath(this.Path + devicePath);
                if (!Directory.Exists(normalized))
                {
                    if (!LocalSiteUtil.IsDriveReady(normalized))
                    {
                        throw new SiteUnavailableException();
                    }
                    throw new SiteFolderDeletedException();
                }
                tree = new LocalSiteFolderTree(this, normalized, devicePath);
            }
            // Children are filled in before the tree is returned, so callers get a populated tree.
            tree.PopulateChildren();
            return tree;
        }

        /// <summary>
        /// Start watching. If already watching, do nothing.
        /// </summary>
        /// <param name="priority"></param>
        public override IRxAsyncOperation StartWatch(TaskPriority priority)
        {
            // This is only a fast path. StartWatchCore runs later on the dispatcher and checks
            // again under the same lock, because another start may have finished in between.
            lock (this._watchLock)
            {
                if (this._watcher != null) // If already watching, do nothing.
                {
                    return CompletedOperation<object>.Succeeded(null);
                }
                return DispatchVoid(StartWatchCore, "StartWatch", priority);
            }
        }

        /// <summary>
        /// Creates two watchers. The first is recursive on Path and reports file and folder changes
        /// into the event batch. The second, on the parent directory, only notices the root folder
        /// itself being deleted or renamed, and then refreshes status. A failure of the first is
        /// mapped through HandleError and thrown. A failure of the second is only logged and leaves
        /// _directoryWatcher null.
        /// </summary>
        protected virtual void StartWatchCore()
        {
            lock (this._watchLock)
            {
                if (this._watcher != null) // If already watching, do nothing.
                {
                    return;
                }

                FileSystemWatcher watcher = null;
                try
                {
                    watcher = new FileSystemWatcher(this.Path)
                        {
                            NotifyFilter =
                                NotifyFilters.FileName |
                                NotifyFilters.DirectoryName |
                                NotifyFilters.Size |
                                NotifyFilters.LastWrite |
                                NotifyFilters.CreationTime
                        };
                    watcher.Created += this.OnFileCreated;
                    watcher.Changed += this.OnFileChanged;
                    watcher.Deleted += this.OnFileDeleted;
                    watcher.Renamed += this.OnFileRenamed;
                    watcher.Error += this.OnWatchError;
                    watcher.IncludeSubdirectories = true;
                    // Raising is enabled last, after the handlers and the subdirectory setting are
                    // in place.
                    watcher.EnableRaisingEvents = true;
                }
                catch (Exception e)
                {
                    watcher.SafeDispose();
                    throw this.HandleError(e, "StartWatch");
                }
                // Published only after the watcher is fully configured, so IsWatching turns true
                // only once events can flow.
                Interlocked.Exchange(ref this._watcher, watcher);

                FileSystemWatcher watcherC = null;
                try
                {
                    // GetDirectoryName returns null for a drive root such as "D:\", and no parent
                    // watcher is created in that case.
                    string parentDir = System.IO.Path.GetDirectoryName(this.Path);
                    if (parentDir != null)
                    {
                        watcherC = new FileSystemWatcher(parentDir)
                            {
                                NotifyFilter = NotifyFilters.DirectoryName
                            };
                        watcherC.Deleted += (s, e) =>
                            {
                                if (string.Equals(e.FullPath, this.Path, StringComparison.OrdinalIgnoreCase))
                                {
                                    this.RefreshStatus(TaskPriority.High);
                                }
                            };
                        watcherC.Renamed += (s, e) =>
                            {
                                // Either name may match: the root being renamed away, or some
                                // folder being renamed into the root's name. Both can change
                                // whether the root exists.
                                if (string.Equals(e.OldFullPath, this.Path, StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(e.FullPath, this.Path, StringComparison.OrdinalIgnoreCase))
                                {
                                    this.RefreshStatus(TaskPriority.High);
                                }
                            };
                        watcherC.IncludeSubdirectories = false;
                        watcherC.EnableRaisingEvents = true;
                    }
                }
                catch (Exception e)
                {
                    watcherC.SafeDispose();
                    LogUtil.Info(Log, e, "StartWatch(Self).");
                }
                Interlocked.Exchange(ref this._directoryWatcher, watcherC);
            }
        }

        /// <summary>
        /// Must be called with _eventsLock held. Each call cancels the pending dispatch and
        /// schedules a new one under a fresh token. With events at 0, 300 and 600 ms, the first two
        /// dispatches are cancelled and superseded, and only the one scheduled at 600 ms delivers
        /// the batch.
        /// </summary>
        private FileEvents unsafeGetEvents()
        {
            if (_events == null)
            {
                _events = new FileEvents();
            }
            // A cancelled operation might still run its callback. The token check in
            // dispatchEvents makes that late run a no-op.
            this._eventsOp = this._eventsOp.SafeCancel();
            var token = new object();
            this._eventToken = token;
            this._eventsOp = Schedule(() => this.dispatchEvents(token), "RaiseEvents", TaskPriority.High,
                                      EventDelayInMillis);
            return this._events;
        }

        /// <summary>
        /// Detaches the batch under the lock only when the token is still current, then raises
        /// events outside the lock so that watcher threads can start a new batch meanwhile. The
        /// batch is dropped if watching has stopped.
        /// </summary>
        private bool dispatchEvents(object token)
        {
            FileEvents events;
            lock (this._eventsLock)
            {
                if (token != this._eventToken)
                {
                    return false;
                }
                events = this._events;
                this._eventToken = null;
                this._eventsOp = null;
                this._events = null;
            }
            if (events == null || !this.IsWatching)
            {
                return false;
            }
            this.RaiseEvents(events);
            return true;
        }

        protected void CancelEvents()
        {
            lock (this._eventsLock)
            {
                // Clearing the token as well as cancelling means a dispatch that still slips
                // through finds a mismatch and raises nothing.
                this._eventsOp = this._eventsOp.SafeCancel();
                this._eventToken = null;
                this._events = null;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"),
         SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        protected virtual void RaiseEvents(FileEvents events)
        {
            if (events.IsReset)
            {
                this.Model.OnSiteReset();
            }
            else
            {
                foreach (FileEvent e in events.Events)
                {
                    try
                    {
                        switch (e.Type)
                        {
                            case FileEventType.Created:
                                if (e.IsFolder)
                                {
                                    // TryCreateFolderRef returns null for paths outside the root,
                                    // and those events are skipped.
                                    SiteFolderRef @ref = TryCreateFolderRef(e.FullPath);
                                    if (@ref != null)
                                    {
                                        this.Model.OnFolderAdded(@ref);
                                    }
                                }
                                else
                                {
                                    PhotoFileRef @ref = TryCreateFileRef(e.FullPath);
                                    if (@ref != null)
                                    {
                                        this.Model.OnFileAdded(@ref);
                                    }
                                }
                                break;
                            case FileEventType.Changed:
                                // Changes reported on folders are ignored. Only file content
                                // changes reach the model.
                                if (!e.IsFolder)
                                {
                                    PhotoFileRef @ref = TryCreateFileRef(e.FullPath);
                                    if (@ref != null)
                                    {
                                        this.Model.OnFileModified(@ref);
                                    }
                                }
                                break;
                            case FileEventType.Deleted:
                                {
                                    // Deleted events never know whether the path was a folder,
                                    // since the path is gone. The model's folder table decides,
                                    // and otherwise only supported image extensions are reported
                                    // as file deletions.
                                    SiteFolderRef folderRef = TryCreateFolderRef(e.FullPath);
                                    if (this.Model.GetFolderByRelativePath(folderRef.RelativePath) != null)
                                    {
                                        // Directory delete.
                                        this.Model.OnFolderDeleted(folderRef);
                                    }
                                    else if (SiteUtil.IsSupportedImageByExtension(e.FullPath))
                                    {
                                        // File delete
                                        PhotoFileRef @ref = TryCreateFileRef(e.FullPath);
                                        if (@ref != null)
                                        {
                                            this.Model.OnFileDeleted(@ref);
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Warn(Log, ex, "File event failed.Path={0}.{1}", this.Path, e);
                    }
                }
            }
        }

        /// <summary>
        /// Example with Path C:\Photos: the full path C:\Photos\a\B.JPG gives device path
        /// "/a/B.JPG", folder "/a", FileName "B.JPG" and QueryName "b.jpg". A file directly in the
        /// root, "/x.jpg", has its last '/' at position 0, so its folder is "/". It returns null
        /// outside the root or for a path ending in '/'.
        /// </summary>
        protected PhotoFileRef TryCreateFileRef(string fullPath)
        {
            string devicePath = this.toDevicePath(fullPath);
            if (devicePath == null)
            {
                return null;
            }
            if (devicePath[devicePath.Length - 1] == '/') // If target is folder
            {
                return null;
            }
            int pos = devicePath.LastIndexOf('/');
            string folder = pos == 0 ? "/" : devicePath.Substring(0, pos);
            string file = devicePath.Substring(pos + 1);
            return new PhotoFileRef
                {
                    FileName = file,
                    QueryName = file.ToLowerInvariant(),
                    FolderDevicePath = folder,
                    FolderRelativePath = folder.ToLowerInvariant()
                };
        }

        protected SiteFolderRef TryCreateFolderRef(string fullPath)
        {
            string devicePath = this.toDevicePath(fullPath);
            if (devicePath == null)
            {
                return null;
            }
            // The lower-cased RelativePath is the key that RaiseEvents uses when asking the model
            // for a known folder.
            return new SiteFolderRef
                {
                    DevicePath = devicePath,
                    RelativePath = devicePath.ToLowerInvariant()
                };
        }

        /// <summary>
        /// The prefix match ignores case and the remainder must start with a separator. The root
        /// itself maps to "/". With Path C:\Photos, C:\Photos\a\b maps to "/a/b", while the sibling
        /// C:\Photos2\x leaves "2\x", which has no leading '/' and so gives null.
        /// </summary>
        private string toDevicePath(string fullPath)
        {
            if (fullPath == null || !fullPath.StartsWith(this.Path, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string relative = fullPath.Substring(this.Path.Length);
            if (relative.Length == 0)
            {
                return "/"; // Path is root directory
            }
            relative = relative.Replace('\\', '/');
            if (relative[0] != '/') // \abc\def (UNC) ...
            {
                return null;
            }
            return relative;
        }

        protected void AddEvent(FileEvent e)
        {
            lock (this._eventsLock)
            {
                // Every added event pushes delivery back by the full delay, through the
                // rescheduling in unsafeGetEvents.
                this.unsafeGetEvents().Add(e);
            }
        }

        /// <summary>
        /// A watcher error, such as an internal buffer overflow, means events may have been lost.
        /// The batch is turned into a reset so the model rescans instead of trusting partial
        /// events.
        /// </summary>
        protected virtual void OnWatchError(object sender, ErrorEventArgs e)
        {
            lock (this._eventsLock)
            {
                this.unsafeGetEvents().Reset();
            }
        }

        /// <summary>
        /// A rename becomes Created for the new path plus Deleted for the old one, judged by what
        /// is on disk when the callback runs. For folders, Deleted is added only if the old path is
        /// gone. For files, both sides apply only when the new name has a supported image
        /// extension.
        /// </summary>
        protected virtual void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            string path = e.FullPath;
            if (Directory.Exists(path))
            {
                this.AddEvent(new FileEvent(FileEventType.Created, e.FullPath, true));
                if (!Directory.Exists(e.OldFullPath))
                {
                    this.AddEvent(new FileEvent(FileEventType.Deleted, e.OldFullPath, true));
                }
            }
            else if (SiteUtil.IsSupportedImageByExtension(path))
            {
                if (File.Exists(path))
                {
                    this.AddEvent(new FileEvent(FileEventType.Created, e.FullPath, false));
                }
                if (!File.Exists(e.OldFullPath))
                {
                    this.AddEvent(new FileEvent(FileEventType.Deleted, e.OldFullPath, false));
                }
            }
        }

        protected virtual void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            // Recorded as a non-folder because the path can no longer be inspected. RaiseEvents
            // settles whether it was a folder.
            this.AddEvent(new FileEvent(FileEventType.Deleted, e.FullPath, false));
        }

        protected virtual void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            this.onFileCreateOrChanged(e, FileEventType.Created);
        }

        protected virtual void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            this.onFileCreateOrChanged(e, FileEventType.Changed);
        }

        /// <summary>
        /// Checks the disk when the callback runs. Folders are always recorded. Files are recorded
        /// only with a supported image extension and only if they already exist, and other files
        /// are ignored.
        /// </summary>
        private void onFileCreateOrChanged(FileSystemEventArgs e, FileEventType type)
        {
            string path = e.FullPath;
            if (Directory.Exists(path))
            {
                this.AddEvent(new FileEvent(type, e.FullPath, true));
            }
            else if (SiteUtil.IsSupportedImageByExtension(path))
            {
                if (File.Exists(path))
                {
                    this.AddEvent(new FileEvent(type, e.FullPath, false)); // changed() may not create yet.
                }
            }
        }

        public override bool IsWatching
        {
            // Tracks only the main watcher. The parent-folder watcher can be null while watching.
            get { return this._watcher != null; }
        }

        /// <summary>
        /// Both watchers are swapped out under the lock and disposed outside it. A pending batch is
        /// not cancelled here, but dispatchEvents drops it because IsWatching is then false.
        /// </summary>
        public override void EndWatch()
        {
            FileSystemWatcher watcher;
            FileSystemWatcher watcherC;
            lock (this._watchLock)
            {
                watcher = Interlocked.Exchange(ref this._watcher, null);
                watcherC = Interlocked.Exchange(ref this._directoryWatcher, null);
            }
            watcher.SafeDispose();
            watcherC.SafeDispose();
        }

        #region FileEvent / FileEvents

        /// <summary>
        /// Immutable record of one pending change. The copying constructor keeps the path and
        /// folder flag but changes the type, and FileEvents.Add uses it to turn a re-creation into
        /// Changed.
        /// </summary>
        protected class FileEvent
        {
            private FileEventType _type;
            private string _fullPath;
            private bool _folder;

            public FileEvent(FileEventType type, string fullPath, bool folder)
            {
                this._type = type;
                this._fullPath = fullPath;
                this._folder = folder;
            }

            public FileEvent(FileEvent ev, FileEventType type)
            {
                this._type = type;
                this._fullPath = ev._fullPath;
                this._folder = ev._folder;
            }

            public FileEventType Type
            {
                get { return this._type; }
            }

            public string FullPath
            {
                get { return this._fullPath; }
            }

            public bool IsFolder
            {
                get { return this._folder; }
            }

            public override string ToString()
            {
                return string.Format(CultureInfo.InvariantCulture, "FileEvent[{0}:{1}]", this._type, this._fullPath);
            }
        }

        protected class FileEvents
        {
            /// <summary>
            /// Keyed by full path, ignoring case, so each batch holds at most one merged event per
            /// path.
            /// </summary>
            private readonly Dictionary<string, FileEvent> _events =
                new Dictionary<string, FileEvent>(StringComparer.OrdinalIgnoreCase);
            private bool _reset;

            public ICollection<FileEvent> Events
            {
                get { return this._events.Values; }
            }

            public bool IsReset
            {
                get { return this._reset; }
            }

            public void Reset()
            {
                this._events.Clear();
                this._reset = true;
            }

            public void Add(FileEvent e)
            {
                // Once a batch is reset, every later Add is ignored until the batch is dispatched
                // and replaced.
                if (this._reset)
                {
                    return;
                }
                if (this._events.Count > EventResetThreshold)
                {
                    this.Reset();
                    return;
                }

                FileEvent current;
                // Merge rules for a path already in the batch: a new Deleted replaces whatever is
                // there. A new Created becomes Changed, so Deleted followed by Created, as in an
                // overwrite, is reported as Changed. A new Changed after Created keeps Created,
                // because the model has not seen the file yet.
                if (this._events.TryGetValue(e.FullPath, out current))
                {
                    // REMARK: Rename => Deleted(Old) => Created(New)
                    switch (e.Type)
                    {
                        case FileEventType.Deleted: // The new delete case is preferred
                            this._events[e.FullPath] = e;
                            break;
                        case FileEventType.Created:
                            this._events[e.FullPath] = new FileEvent(e, FileEventType.Changed);
                            break;
                        case FileEventType.Changed:
                        default:
                            if (current.Type != FileEventType.Created)
                            {
                                this._events[e.FullPath] = e;
                            }
                            break;
                    }
                }
                else
                {
                    this._events[e.FullPath] = e;
                }
            }

            public override string ToString()
            {
                return "Events[Reset=" + this.IsReset + ", Events={" + this._events.Values.Join(",") + "}]";
            }
        }

        protected enum FileEventType
        {
            Created,
            Changed,
            Deleted
        }

        #endregion

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected Exception HandleError(Exception e, string pos)
        {
            // Exceptions meant for the user pass through unchanged.
            if (e is UserException)
            {
                return e;
            }

            // Device not ready (Removable / Network). 
            if (SiteUtil.IsDeviceNotReady(e))
            {
                LogUtil.Info(Log, e, "Device detached. pos={0}, Path={1}", pos, this.Path);
                return this.handleUnavailable(e);
            }

            // Root deleted (all site types).
            if (!Directory.Exists(this.Path))
            {
                LogUtil.Info(Log, e, "Directory deleted. pos={0}, Path={1}", pos, this.Path);
                return this.handleUnavailable(e);
            }

            if (e is UnauthorizedAccessException)
            {
                LogUtil.Info(Log, e, "UnauthorizedAccess. pos={0}, Path={1}", pos, this.Path);
                return this.handleUnavailable(e);
            }

            LogUtil.Warn(Log, e, "Unknown error. pos={0}, Path={1}", pos, this.Path);
            return new SiteException(e);
        }

        private Exception handleUnavailable(Exception e)
        {
            // Refreshes only while the status is Ready, so an error reported by a site that is
            // already down does not queue another status check.
            if (this.Status == SiteStatus.Ready)
            {
                this.RefreshStatus(TaskPriority.High);
            }
            return new SiteUnavailableException(e);
        }

        /// <summary>
        /// Returns the stored id with "local.id:" prefixed and trimmed. A missing or unreadable
        /// file, an empty id or one failing ModelUtil.IsValidId gives null.
        /// </summary>
        internal static string LoadDeviceId(string rootPath, bool check)
        {
            PropertyFile file = LoadPropertyFile(rootPath, check);
            if (file == null)
            {
                return null;
            }

            // Parse Id=uuid
            string id = file["id"];
            if (String.IsNullOrEmpty(id) || !ModelUtil.IsValidId(id))
            {
                return null;
            }
            return "local.id:" + id.Trim();
        }

        /// <summary>
        /// Reads ".scene" in the folder root as UTF-8 without BOM. A missing file gives null
        /// without logging. Any read or parse failure also gives null, and is logged as a warning
        /// only when check is false.
        /// </summary>
        internal static PropertyFile LoadPropertyFile(string rootPath, bool check)
        {
            string file = System.IO.Path.Combine(rootPath, ".scene");
            try
            {
                // Check file existence
                if (!File.Exists(file))
                {
                    return null;
                }

                // Read & Parse Id
                string content = File.ReadAllText(file, RxStringUtil.UTF8NoBOM);
                var pfile = new PropertyFile();
                pfile.Load(content);
                return pfile;
            }
            catch (Exception e)
            {
                if (!check)
                {
                    LogUtil.Warn(Log, e, "Failed to load property file. {0}", file);
                }
                return null;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal static string SavePropertyFile(string rootPath, PropertyFile file)
        {
            string filePath = System.IO.Path.Combine(rootPath, ".scene");
            try
            {
                File.WriteAllText(filePath, file.Save(), RxStringUtil.UTF8NoBOM);

                // Set .scene file as hidden
                try
                {
                    FileAttributes attrs = File.GetAttributes(filePath);
                    if (!FileAttributes.Hidden.HasFlag(attrs))
                    {
                        attrs |= FileAttributes.Hidden;
                        File.SetAttributes(filePath, attrs);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Warn(Log, e, "Failed to make property file to hidden. {0}", filePath);
                }
                return filePath;
            }
            catch (Exception e)
            {
                LogUtil.Warn(Log, e, "Failed to save property file. {0}", filePath);
                throw new SiteUnavailableException(Scene.Resources.ModelNet40Texts.Site_Local_WritePropsFailed);
            }
        }

        public override string ToString()
        {
            // Reads Path, Status and IsWatching without locking, for logs and diagnostics.
            return "LocalSiteAccessor" +
                   "[Path=" + this.Path + ", Status=" + this.Status + ", Watching=" + this.IsWatching + "]";
        }

        /// <summary>
        /// Gets logger for this class.
        /// </summary>
        internal static ILogger Log
        {
            get
            {
                if (_log == null)
                {
                    // If two threads race here, CompareExchange keeps the first logger stored and
                    // the other instance is discarded, so every caller gets the same logger.
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(LocalSiteAccessor)), null);
                }
                return _log;
            }
        }
    }
}
