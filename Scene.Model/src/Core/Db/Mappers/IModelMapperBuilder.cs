/*
 * Account lookup, creation (which returns a DbProfile) and update, plus Create, which yields the
 * mapper manager for one account id.
 */
using System;
using Scene.Model.Core.Db.Entities;

namespace Scene.Model.Core.Db.Mappers {
    public interface IModelMapperBuilder {
        DbAccount GetAccountById(int id);

        DbProfile CreateAccount(DbAccount account);

        bool UpdateAccount(DbAccount entity, String[] properties);

        IModelMapperManager Create(int accountId);
    }
}
