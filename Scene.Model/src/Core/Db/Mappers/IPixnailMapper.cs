/*
 * Declares storage for pixnails. A pixnail can be found by local id, as a view, or by string
 * server id, or listed by digest. Refs with a pending action can be read in cursor-paged batches.
 * The interface also covers create, update, a separate action update and delete, with matching
 * events.
 */
using System;
using System.Collections.Generic;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Scene.Model.Values;

namespace Scene.Model.Core.Db.Mappers {
    public interface IPixnailMapper {
        DbPixnail GetPixnailById(int id);
        IPixnailView GetPixnailViewById(int id);

        DbPixnail GetPixnailByServerId(String serverId);

        /// <summary>
        /// Returns a list, so one digest can match several pixnails.
        /// </summary>
        IList<DbPixnail> GetPixnailsByDigest(String digest);

        IList<IPixnailRef> GetPixnailRefsByDelayedAction(PixnailAction action, int count, ref Object cursor);

        void CreatePixnail(DbPixnail entity);

        bool UpdatePixnail(DbPixnail entity, String[] properties, Object cacheKey);

        bool UpdatePixnailAction(int pixnailId, PixnailAction delayedAction);

        bool DeletePixnail(int id);

        void DeleteAll();

        event Action<DbPixnail> PixnailCreated;
        event Action<DbPixnail, HashSet<String>> PixnailUpdated;
        event Action<int> PixnailDeleted;
    }
}
