/*
 * Declares storage of client records, found by integer id or string server id. The interface
 * covers listing, creation, update with property names and a cache key, and single and bulk
 * deletion. Its three events follow create, update and delete, and the delete event carries only
 * the id.
 */
using System;
using System.Collections.Generic;
using Scene.Model.Core.Db.Entities;

namespace Scene.Model.Core.Db.Mappers {
    public interface IClientMapper {
        DbClient GetClientById(int id);

        DbClient GetClientByServerId(String serverId);

        IList<DbClient> GetClients();

        void CreateClient(DbClient entity);

        bool UpdateClient(DbClient entity, String[] properties, Object cacheKey);

        bool DeleteClient(int id);

        void DeleteAll();

        event Action<DbClient> ClientCreated;
        event Action<DbClient, HashSet<String>> ClientUpdated;
        event Action<int> ClientDeleted;
    }
}
