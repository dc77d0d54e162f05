/*
 * Declares account lookup by id, an update that takes property names and a cache key, removal of
 * all accounts, and an update event.
 */
using System;
using System.Collections.Generic;
using Scene.Model.Core.Db.Entities;

namespace Scene.Model.Core.Db.Mappers {
    public interface IAccountMapper {
        DbAccount GetAccountById(int id);

        bool UpdateAccount(DbAccount entity, String[] properties, Object cacheKey);

        void DeleteAll();

        event Action<DbAccount, HashSet<String>> AccountUpdated;
    }
}
