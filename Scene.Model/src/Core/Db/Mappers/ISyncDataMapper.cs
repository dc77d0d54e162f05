/*
 * Declares storage of sync records with long ids, filed under a group type and group id. Records
 * are queried by operation, with an overload that adds an exclusive system id and a count. Other
 * queries return ids only or filter by one data id. Deletion works on a single record, a whole
 * group, or everything.
 */
using System;
using System.Collections.Generic;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Values;

namespace Scene.Model.Core.Db.Mappers {
    public interface ISyncDataMapper {
        DbSyncData GetSyncDataById(long id);
        IList<DbSyncData> GetSyncDataByOperation(SyncGroupType group, int groupId, SyncOperationType op);
        IList<DbSyncData> GetSyncDataByOperation(SyncGroupType group, int groupId, SyncOperationType op, long exclusiveSysId, int count);
        /// <summary>
        /// Returns only ids, for callers that need no full records.
        /// </summary>
        IList<long> GetSyncDataIdsByOperation(SyncGroupType group, int groupId, SyncOperationType op);
        IList<DbSyncData> GetSyncDataByOperationDataId(SyncGroupType group, int groupId, SyncOperationType op, long dataId);

        void CreateSyncData(DbSyncData entity);

        bool UpdateSyncData(DbSyncData entity, String[] properties, Object cacheKey);

        bool DeleteSyncData(long id);

        /// <summary>
        /// Deletes by group type and group id, not by record id.
        /// </summary>
        void DeleteSyncDataByGroup(SyncGroupType group, int groupId);

        void DeleteAll();

        event Action<DbSyncData> SyncDataCreated;
        event Action<DbSyncData, HashSet<String>> SyncDataUpdated;
        event Action<long> SyncDataDeleted;
    }
}
