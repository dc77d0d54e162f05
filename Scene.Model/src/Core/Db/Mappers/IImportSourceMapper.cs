/*
 * Declares storage of import sources. A source can be fetched by id as a full entity or as a
 * lighter ref. Sources can also be listed, in full or per client, fetched per client as name and
 * sort key pairs, or found by client and device id. Create, update and delete each raise an event.
 */
using System;
using System.Collections.Generic;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;

namespace Scene.Model.Core.Db.Mappers {
    public interface IImportSourceMapper {
        DbImportSource GetImportSourceById(int id);
        IImportSourceRef GetImportSourceRefById(int id);

        IList<DbImportSource> GetImportSources();

        IList<DbImportSource> GetImportSourcesByClientId(int clientId);

        IList<ISortEntry> GetImportSourceSortsByClientId(int clientId);

        /// <summary>
        /// The lookup needs both the client id and the device id.
        /// </summary>
        DbImportSource GetImportSourceByDeviceId(int clientId, String deviceId);

        void CreateImportSource(DbImportSource entity);

        bool UpdateImportSource(DbImportSource entity, String[] properties, Object cacheKey);

        bool DeleteImportSource(int id);

        void DeleteAll();

        event Action<DbImportSource> ImportSourceCreated;
        event Action<DbImportSource, HashSet<String>> ImportSourceUpdated;
        event Action<int> ImportSourceDeleted;
    }
}
