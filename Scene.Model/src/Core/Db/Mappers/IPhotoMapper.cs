/*
 * Declares storage and queries for photos, keyed by a local id or by a photo type, container id
 * and server id together. Lookups return three shapes: the full DbPhoto, the lighter IPhotoRef,
 * and IPhotoView, which adds the upload status. Beyond create, update and delete, it offers status
 * updates and deletions per folder, upload statistics grouped by type, ref id or container, and
 * paged reads through a ref cursor.
 */
using System;
using System.Collections.Generic;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Scene.Model.Values;

namespace Scene.Model.Core.Db.Mappers {
    public interface IPhotoMapper {
        DbPhoto GetPhotoById(int id);
        IPhotoRef GetPhotoRefById(int id);
        IPhotoView GetPhotoViewById(int id);
        DbPhoto GetPhotoByServerId(PhotoType type, int containerId, int serverId);

        IList<DbPhoto> GetSourcePhotosByPixnailId(int pixnailId);
        IList<DbPhoto> GetPhotosByPixnailId(int pixnailId);
        IList<IPhotoRef> GetPhotoRefsByPixnailId(int pixnailId);

        SitePhoto GetSitePhotoByFileName(int folderId, String queryFileName);
        IPhotoRef GetPhotoRefByFileName(int folderId, String queryFileName);

        IList<IPhotoRef> GetUnscannedPhotosByFolderId(int folderId, DateTime scanStart);
        /// <summary>
        /// Paged read: count bounds each page, and cursor is passed by ref so the call can hand
        /// back a position for the caller to pass in on the next call.
        /// </summary>
        IList<IPhotoRef> GetPhotoRefsByFolderIdStatus(int folderId, PhotoUploadStatus status, int count, ref Object cursor);

        IPhotoUploadStatistics GetUploadStatisticsByType(PhotoType type);
        IPhotoUploadStatistics GetUploadStatisticsByRefId(PhotoType type, int refId);
        IPhotoUploadStatistics GetUploadStatisticsByContainerId(PhotoType type, int containerId);

        void CreatePhoto(DbPhoto entity, bool setServerId);

        bool UpdatePhoto(DbPhoto entity, String[] properties, Object cacheKey);

        bool UpdatePhotoUploadStatus(int id, PhotoUploadStatus uploadStatus);

        /// <summary>
        /// The new status comes before the old one. Both have the same type, so swapping them still
        /// compiles.
        /// </summary>
        int UpdatePhotoUploadStatusByFolderId(int folderId, PhotoUploadStatus newStatus, PhotoUploadStatus oldStatus);

        bool UpdatePhotoLastScanDate(int id, DateTime lastScanDate);

        bool DeletePhoto(int id);

        /// <summary>
        /// An overload that takes a ref. Matching this, the delete event carries an IPhotoRef
        /// rather than an id.
        /// </summary>
        bool DeletePhoto(IPhotoRef photo);

        int DeletePhotosByFolderId(int folderId);

        void DeleteAll();

        event Action<DbPhoto> PhotoCreated;
        event Action<DbPhoto, HashSet<String>> PhotoUpdated;
        event Action<IPhotoRef> PhotoDeleted;
    }
}
