/*
 * Pulls a source folder's photo delta from the server page by page and stores the new photos
 * locally. After the folder's statistics are loaded if needed, BeginDownloadPhotos requests a page
 * using the previous delta's cursor. AddPhotos then saves, in a write transaction, the photos
 * whose pixnail already exists and sets the rest aside together with their pixnail ids. When
 * pixnails are missing, BeginDownloadPixnails fetches them in chunks of up to 100, and
 * AddPixnailAndPhotos creates or reuses pixnail rows and saves the waiting photos. Either path
 * loops back while the delta has more pages; on the last page it stamps the folder's sync dates
 * and succeeds with upload statistics and the running total of saved photos.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Util;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Util;
using Scene.Model.Values;
using CA = Scene.Model.Core.Entities.CAccount;

namespace Scene.Model.Core.Logic.Sync.Photo {
/// <summary>
/// Downloads source photos from server to client folder. It also downloads pixnails if they don't exist in the device.
/// </summary>
public class SourceFolderDownloadPhotosLogic : ModelLogicBase<IPhotoSyncLogicResult, ISyncLogicHost> {
    private readonly IModelServerSyncAccessor _syncServer;
    private readonly IModelServerPhotoAccessor _photoServer;
    private readonly CSourceFolder _folder;

    /// <summary>
    /// Folder columns written by completeFolderInTx.
    /// </summary>
    private static readonly string[] FolderProps = new[] {
        "LastSyncDate", "LastFetch"
    };
    /// <summary>
    /// Columns written when AddPixnailAndPhotos updates an existing local pixnail that has the same
    /// digest with the server's data.
    /// </summary>
    private static readonly string[] PixnailProps = new[] {
        "ServerId", "InfoLevel", "UploadStatus",
        "OwnerId", "OwnerServerId", "DateTaken", "FileName", "Digest",
        "Width", "Height", "FileSize", "Geotag",
        "ExifISOSensitivity", "ExifExposureTime", "ExifFNumber", "ExifFlash",
        "ExifAutoWhiteBalance", "ExifExposureBiasValue", "ExifCameraMakerName", "ExifCameraModel", "ExifFocalLength",
        "ServerImportedAt", "ImportClientType", "ImportClientName", "ImportSourceType", "ImportSourceName", "ImportSourcePath"
    };

    /// <summary>
    /// Running count of photos saved across all delta pages; reported in the final result.
    /// </summary>
    private int _totalDownloaded;
    /// <summary>
    /// The latest server delta: its Cursor feeds the next request and HasMore decides whether to
    /// loop. It is null before the first request.
    /// </summary>
    private RnSourceFolderDelta _delta;

    /// <summary>
    /// Per-page working state, cleared at the start of AddPhotos. It holds the photos waiting for a
    /// pixnail, one such photo per pixnail id (the later one wins), the pixnails fetched from the
    /// server, and the pixnail ids not yet requested.
    /// </summary>
    private List<RnSourcePhoto> _photos = new List<RnSourcePhoto>();
    private IDictionary<string, RnSourcePhoto> _pixnailIdToPhoto = new Dictionary<string, RnSourcePhoto>();
    private List<RnPixnail> _pixnails = new List<RnPixnail>();
    private HashSet<string> _pixnailIds = new HashSet<string>();

    public SourceFolderDownloadPhotosLogic(ISyncLogicHost host, IModelServerSyncAccessor syncServer,
       IModelServerPhotoAccessor photoServer, CSourceFolder folder, TaskPriority priority) : base(host, priority) {
        _syncServer = syncServer;
        _photoServer = photoServer;
        _folder = folder;
    }

    protected override void BeginExecute() {
        if (!_folder.IsInServer) {
            // Delta requests need the folder's server id, so a folder that is not on the server
            // fails at once.
            Failed(new InvalidOperationException("Folder is not in server."));
            return;
        }

        if (!_folder.IsPhotoStatisticsLoaded) {
            // The photo download starts only once the statistics refresh has succeeded.
            BeginRefreshPhotoStatistics();
        } else {
            BeginDownloadPhotos();
        }
    }

    protected virtual void BeginRefreshPhotoStatistics() {
        var op = _folder.RefreshPhotoStatistics(Priority);
        SetCurrentOperation(op);
        op.Completed += () => {
            if (op.Status == AsyncOperationStatus.Succeeded) {
                BeginDownloadPhotos();
            }
        };
    }

    protected virtual void BeginDownloadPhotos() {
        var acct = CurrentAccount;
        var op = _syncServer.GetSourceFolderDelta(acct, acct.ClientServerId, _folder.Source.ServerId, _folder.ServerId,
            _delta != null ? _delta.Cursor : null, Priority);
        SetCurrentOperation(op, e => {
            // A NotFound error is wrapped as ServerSourceFolderDeletedException; any other error
            // is passed through unchanged.
            if (ServerException.GetErrorType(e) == ServerErrorType.NotFound) {
                Failed(ServerSourceFolderDeletedException.Wrap(e));
            } else {
                Failed(e);
            }
        });
        op.Completed += () => {
            if (op.Status == AsyncOperationStatus.Succeeded) {
                _delta = op.Result;
                BeginAddPhotos();
            }
        };
    }

    protected void BeginAddPhotos() {
        QueueWriteVoid(AddPhotos, "AddPhotos", Priority);
    }

    protected virtual void AddPhotos() {
        var photoDb = Host.Photo;
        _photos.Clear();
        _pixnailIdToPhoto.Clear();
        _pixnails.Clear();
        _pixnailIds.Clear();

        var added = 0;
        IPhotoUploadStatistics stat = null;
        var now = DateTime.UtcNow;
        var nowJava = RxTypeUtil.ToJavaTime(now);
        using(var tx = BeginTransaction()) {
            if (!RxTypeUtil.IsNullOrEmpty(_delta.DeltaEntries)) {
                var pixnailDb = Host.Pixnail;
                var acct = CurrentAccount;
                foreach (var entry in _delta.DeltaEntries) {
                    var photo = entry.Photo;
                    // Delta entries without a Photo are skipped.
                    if (photo != null) {
                        // Photos already stored for this source under the same server id are
                        // skipped, so a repeated page does not duplicate rows.
                        if (photoDb.GetPhotoByServerId(PhotoType.Source, _folder.SourceId, photo.Id) == null) {

                            var pixnail = pixnailDb.GetPixnailByServerId(photo.PixnailId);
                            // With no local pixnail the photo is held back until its pixnail has
                            // been downloaded.
                            if (pixnail == null) {
                                _pixnailIds.Add(photo.PixnailId);
                                _photos.Add(photo);
                                _pixnailIdToPhoto[photo.PixnailId] = photo;
                            } else if (savePhoto(photoDb, photo, pixnail, acct, now, nowJava) != null) {
                                added++;
                            }
                        }
                    }
                }
            }

            // The folder is completed here only when no pixnail is pending and this is the last
            // page; otherwise AddPixnailAndPhotos or a later page completes it.
            if (_pixnailIds.Count == 0 && !_delta.HasMore) {
                stat = completeFolderInTx(photoDb, now);
            }

            tx.Commit();
        }
        // The folder's in-memory counter and the running total are updated only after the commit.
        if (added > 0) {
            _folder.IncrementUploaded(added);
            _totalDownloaded += added;
        }

        // Pending pixnails take precedence over the next page; success comes only once both are
        // exhausted.
        if (_pixnailIds.Count > 0) {
            BeginDownloadPixnails();
        } else if (_delta.HasMore) {
            BeginDownloadPhotos();
        } else {
            Succeeded(new PhotoSyncLogicResult(stat, _totalDownloaded));
        }
    }

    /// <summary>
    /// Sets LastSyncDate and LastFetch to the same time and reads the folder's upload statistics;
    /// it relies on the caller's open transaction.
    /// </summary>
    private IPhotoUploadStatistics completeFolderInTx(IPhotoMapper photoDb, DateTime now) {
        var sourceDb = Host.SourceFolder;
        var folder = sourceDb.GetSourceFolderById(_folder.Id);
        folder.LastSyncDate = now;
        folder.LastFetch = now;
        sourceDb.UpdateSourceFolder(folder, FolderProps, FolderProps);
        return photoDb.GetUploadStatisticsByRefId(PhotoType.Source, _folder.Id);
    }

    private DbPhoto savePhoto(IPhotoMapper photoDb, RnSourcePhoto serverPhoto, DbPixnail pixnail, CA acct,
            DateTime now, long nowJava) {

        // A photo whose client property cannot be deserialized is logged and not saved.
        var clientProps = SourcePhotoClientProperties.TryDeserialize(serverPhoto.ClientProperty);
        if (clientProps == null) {
            Log.Info("Photo with invalid client property. folder={0}, id={1}, props={2}", _folder.DebugName, serverPhoto.Id,
                serverPhoto.ClientProperty);
            return null;
        }

        // CreatedAt falls back to now when SubmittedAt cannot be parsed, and UploadDate copies
        // CreatedAt below.
        var photo = new DbPhoto {
            Type = PhotoType.Source,
            ContainerId = _folder.SourceId,
            ServerId = serverPhoto.Id,
            RefId1 = _folder.Id,
            DateTaken = serverPhoto.DateTaken,
            CreatedAt = ModelUtil.ParseLongDateUtcOrNull(serverPhoto.SubmittedAt) ?? now,
            SortKey = serverPhoto.SortKey,
            Movie = false,
            UniqueKey = serverPhoto.UniqueKey,
            OrientationAdjust = PhotoOrientation.Normalize(serverPhoto.OrientationAdjust)
        };
        // When the server owner matches the current account, both the local owner id and the
        // server owner id are set; for another owner only the server id is set; an empty owner
        // leaves both unset.
        if (!string.IsNullOrEmpty(serverPhoto.OwnerId)) {
            if (String.Equals(serverPhoto.OwnerId, acct.ServerId, StringComparison.Ordinal)) {
                photo.OwnerId = acct.Id;
                photo.OwnerServerId = acct.ServerId;
            } else {
                photo.OwnerServerId = serverPhoto.OwnerId;
            }
        }
        photo.PixnailId = pixnail.SysId;
        photo.UploadStatus = PhotoUploadStatus.Uploaded;
        photo.UploadDate = photo.CreatedAt;

        photo.ServerRev = serverPhoto.Rev;
        var geotag = Geotag.FromRnGeotag(serverPhoto.Geotag);
        if (geotag != null) {
            photo.Geotag = geotag.ToString();
        }
        photo.FileName = serverPhoto.FileName;

        photo.ClientProperty = serverPhoto.ClientProperty;

        // Every photo in one transaction gets the same Java-time timestamp in IdxN1; IdxS1 holds
        // the QueryName from the parsed client properties.
        photo.IdxN1 = nowJava;
        photo.IdxS1 = clientProps.QueryName;

        // The pixnail's digest is copied into the serialized local properties stored in OptionS1.
        var localProp = new SourcePhotoLocalProperties();
        localProp.Digest = pixnail.Digest;
        photo.OptionS1 = localProp.Serialize();

        photoDb.CreatePhoto(photo, false);
        return photo;
    }

    protected virtual void BeginDownloadPixnails() {
        var ids = new List<string>();
        // Takes up to 100 ids out of the set under the lock, so each call consumes the next chunk.
        // Example: 250 ids lead to requests of 100, 100 and 50, and a fourth call finds the set
        // empty and moves on to saving.
        lock (this) {
            var en = _pixnailIds.GetEnumerator();
            for (var i = 0; i < 100 && en.MoveNext(); i++) {
                ids.Add(en.Current);
            }
            foreach (var l in ids) {
                _pixnailIds.Remove(l);
            }
        }
        if (ids.Count == 0) {
            BeginAddPixnailAndPhotos();
            return;
        }

        var acct = CurrentAccount;
        var op = _photoServer.GetPixnails(acct, ids, EmptyArrays<RnPixnailIncludeUrlType>.Instance, Priority);
        SetCurrentOperation(op);
        op.Completed += () => {
            if (op.Status == AsyncOperationStatus.Succeeded) {
                // Results build up in _pixnails, and each successful fetch triggers the next chunk
                // from its Completed handler.
                _pixnails.AddRange(op.Result);
                BeginDownloadPixnails();
            }
        };
    }

    protected void BeginAddPixnailAndPhotos() {
        QueueWriteVoid(AddPixnailAndPhotos, "AddPixnailAndPhotos", Priority);
    }

    protected virtual void AddPixnailAndPhotos() {
        var photoDb = Host.Photo;
        var added = 0;
        var now = DateTime.UtcNow;
        long nowJava = RxTypeUtil.ToJavaTime(now);
        var acct = CurrentAccount;
        IPhotoUploadStatistics stat = null;
        using(var tx = BeginTransaction()) {
            var savedPixnails = new Dictionary<string, DbPixnail>();
            var pixnailDb = Host.Pixnail;
            foreach (var serverPixnail in _pixnails) {
                // Only server pixnails that some pending photo refers to are stored.
                if (_pixnailIdToPhoto.ContainsKey(serverPixnail.Id)) {
                    var pixnail = pixnailDb.GetPixnailByServerId(serverPixnail.Id);

                    if (pixnail != null) {
                        savedPixnails[pixnail.ServerId] = pixnail;
                    } else {
                        // Make sure to avoid duplicated digest entry in local device.
                        var pixnails = pixnailDb.GetPixnailsByDigest(serverPixnail.Digest);
                        foreach (var q in pixnails) {
                            if (!q.IsInServer) {
                                pixnail = q;
                                break;
                            }
                        }

                        if (pixnail != null) {
                            // If we found a pixnail not yet in server that has same digest in local device, then just update info in local device.
                            setValues(pixnail, serverPixnail, acct, now, false);
                            pixnailDb.UpdatePixnail(pixnail, PixnailProps, PixnailProps);
                        } else {
                            pixnail = new DbPixnail();
                            setValues(pixnail, serverPixnail, acct, now, true);
                            pixnailDb.CreatePixnail(pixnail);
                        }
                        // Keyed by ServerId, which setValues has just set to the server pixnail's
                        // id, so the photo loop below finds it.
                        savedPixnails[pixnail.ServerId] = pixnail;
                    }
                }
            }

            foreach (var serverPhoto in _photos) {
                // Photo presence is checked again because this transaction is separate from the
                // one in AddPhotos.
                if (photoDb.GetPhotoByServerId(PhotoType.Source, _folder.SourceId, serverPhoto.Id) == null) {

                    DbPixnail pin;
                    // Falls back to the database when the server returned no pixnail for this id;
                    // if there is still none, the photo is logged and skipped.
                    if (!savedPixnails.TryGetValue(serverPhoto.PixnailId, out pin)) {
                        pin = pixnailDb.GetPixnailByServerId(serverPhoto.PixnailId);
                    }
                    if (pin == null) {
                        Log.Info("Photo deleted. no pixnail. photoId={0}, pixnailId={1}", serverPhoto.Id, serverPhoto.PixnailId);
                        continue;
                    }
                    if (savePhoto(photoDb, serverPhoto, pin, acct, now, nowJava) != null) {
                        added++;
                    }
                }
            }

            // The folder is completed in this transaction only when this is the last page.
            if (!_delta.HasMore) {
                stat = completeFolderInTx(photoDb, now);
            }

            tx.Commit();
        }
        if (added > 0) {
            _folder.IncrementUploaded(added);
            _totalDownloaded += added;
        }

        // More pages go back to BeginDownloadPhotos; otherwise the run succeeds with the
        // accumulated total.
        if (_delta.HasMore) {
            BeginDownloadPhotos();
        } else {
            Succeeded(new PhotoSyncLogicResult(stat, _totalDownloaded));
        }
    }

    /// <summary>
    /// Copies server pixnail data into a local row. With create true it also assigns a new LocalId,
    /// zero availability and a CreatedAt set to the import time or now.
    /// </summary>
    private void setValues(DbPixnail pixnail, RnPixnail server, CA acct, DateTime now, bool create) {
        if (create) {
            pixnail.LocalId = ModelUtil.NewId();
            pixnail.LocalAvailability = 0;
        }
        pixnail.ServerId = server.Id;
        pixnail.InfoLevel = PhotoInfoLevel.Full;
        pixnail.UploadStatus = PixnailUploadStatus.Uploaded;
        // A matching account sets OwnerId; another owner leaves OwnerId unchanged; a null owner
        // clears the server owner and sets OwnerId to -1.
        if (server.OwnerId != null) {
            if (String.Equals(acct.ServerId, server.OwnerId, StringComparison.Ordinal)) {
                pixnail.OwnerId = acct.Id;
            }
            pixnail.OwnerServerId = server.OwnerId;
        } else {
            pixnail.OwnerServerId = null;
            pixnail.OwnerId = -1;
        }
        pixnail.DateTaken = server.DateTaken;
        // FileName, width, height and file size are overwritten only when the server supplies a
        // value (positive, for the numbers).
        if (server.FileName != null) {
            pixnail.FileName = server.FileName;
        }
        pixnail.Digest = server.Digest;
        var origin = server.Origin;
        if (origin != null) {
            if (origin.OriginalImageWidth != null && origin.OriginalImageWidth.Value > 0) {
                pixnail.Width = origin.OriginalImageWidth.Value;
            }
            if (origin.OriginalImageHeight != null && origin.OriginalImageHeight.Value > 0) {
                pixnail.Height = origin.OriginalImageHeight.Value;
            }
            if (origin.OriginalFileSize != null && origin.OriginalFileSize.Value > 0) {
                pixnail.FileSize = origin.OriginalFileSize.Value;
            }
        }

        RnSourcePhoto serverPhoto;
        // The geotag comes from the pending photo mapped to this pixnail id, not from the pixnail
        // payload.
        if (_pixnailIdToPhoto.TryGetValue(server.Id, out serverPhoto) && serverPhoto.Geotag != null) {
            var geotag = Geotag.FromRnGeotag(serverPhoto.Geotag);
            if (geotag != null) {
                pixnail.Geotag = geotag.ToString();
            }
        }

        var exif = server.Exif;
        if (exif != null) {
            pixnail.ExifISOSensitivity = exif.IsoSensitivity;
            pixnail.ExifExposureTime = exif.ExposureTime;
            if (exif.FNumber != null) {
                // The f-number is stored in tenths as an integer: 2.8 becomes 28, and the cast
                // drops any further fraction.
                pixnail.ExifFNumber = (int)(exif.FNumber.Value * 10);
            } else {
                pixnail.ExifFNumber = null;
            }
            if (exif.Flash != null) {
                pixnail.ExifFlash = (byte)exif.Flash.Value;
            } else {
                pixnail.ExifFlash = null;
            }
            pixnail.ExifAutoWhiteBalance = exif.AutoWhiteBalance;
            pixnail.ExifExposureBiasValue = exif.ExposureBiasValue;
            pixnail.ExifCameraMakerName = exif.CameraMakerName;
            pixnail.ExifCameraModel = exif.CameraModel;
            pixnail.ExifFocalLength = exif.FocalLength;
        }
        DateTime? importedAt = null;
        if (origin != null) {
            importedAt = ModelUtil.ParseLongDateUtcOrNull(origin.ImportedAtString);
            // When the import date cannot be parsed, the previous ServerImportedAt is kept.
            pixnail.ServerImportedAt = importedAt ?? pixnail.ServerImportedAt;
            pixnail.ImportClientType = origin.ImportClientType;
            pixnail.ImportClientName = origin.ImportClientName;
            pixnail.ImportSourceType = origin.ImportSourceType;
            pixnail.ImportSourceName = origin.ImportSourceName;
            pixnail.ImportSourcePath = origin.ImportSourcePath;
        }
        if (create) {
            pixnail.CreatedAt = importedAt ?? now;
        }
    }
}
}
