/*
 * Scoped write and read access as disposables, a disposable transaction with Commit, and creation
 * of the builder.
 */
using System;

namespace Scene.Model.Core.Db.Mappers {
    public interface IModelMapperRuntime {
        IDisposable BeginWrite();

        ITransaction BeginTransaction();

        IDisposable BeginRead();

        IModelMapperBuilder CreateBuilder();
    }

    public interface ITransaction : IDisposable {
        void Commit();
    }
}
