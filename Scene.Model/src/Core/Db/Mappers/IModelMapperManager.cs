/*
 * Groups nine entity mappers for one account behind a disposable object. It also has its own
 * DeleteAll and raises events on committing, on commit and on rollback.
 */
using System;

namespace Scene.Model.Core.Db.Mappers {
    public interface IModelMapperManager : IDisposable {
        IAccountMapper Account { get; }
        IClientMapper Client { get; }
        IProfileMapper Profile { get; }
        IImportSourceMapper ImportSource { get; }
        ISourceFolderMapper SourceFolder { get; }
        IPhotoMapper Photo { get; }
        IPixnailMapper Pixnail { get; }
        ISyncDataMapper SyncData { get; }
        IDelayedTaskMapper DelayedTask { get; }

        void DeleteAll();

        event Action Committing;
        event Action Committed;
        event Action Rollbacked;
    }
}
