/*
 * Declares storage of source folders, linked to a source id and a parent id. A folder can be
 * looked up by id, by source and relative path, or by source and server id. Folders can be listed
 * in full, per source as an int-keyed dictionary, or per parent as entities or name and sort key
 * pairs. The interface also covers create, update, a scan date update and delete.
 */
using System;
using System.Collections.Generic;
using Scene.Model.Core.Db.Entities;

namespace Scene.Model.Core.Db.Mappers {
    public interface ISourceFolderMapper {
        DbSourceFolder GetSourceFolderById(int id);
        DbSourceFolder GetSourceFolderByRelativePath(int sourceId, String relativePath);
        DbSourceFolder GetSourceFolderByServerId(int sourceId, int serverId);

        IList<DbSourceFolder> GetSourceFolders();

        IDictionary<int, DbSourceFolder> GetSourceFoldersBySourceId(int sourceId);

        IList<ISortEntry> GetSourceFolderSortsByParentId(int parentId);

        IList<DbSourceFolder> GetSourceFoldersByParentId(int parentId);

        void CreateSourceFolder(DbSourceFolder entity);

        bool UpdateSourceFolder(DbSourceFolder entity, String[] properties, Object cacheKey);

        bool UpdateSourceFolderLastScanDate(int folderId, DateTime lastScanDate);

        /// <summary>
        /// Besides the folder id, deletion takes a recursive flag.
        /// </summary>
        bool DeleteSourceFolder(int id, bool recursive);

        void DeleteAll();

        event Action<DbSourceFolder> SourceFolderCreated;
        event Action<DbSourceFolder, HashSet<String>> SourceFolderUpdated;
        /// <summary>
        /// Unlike the other mappers' delete events, this one carries the whole folder rather than
        /// its id.
        /// </summary>
        event Action<DbSourceFolder> SourceFolderDeleted;
    }
}
