/*
 * The basic host plus the client, import source, folder, photo and pixnail mappers. It offers two
 * ways to get a runtime CImportSource: build one from a stored source and its root folder, or
 * fetch one by source id.
 */
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Entities.Logic;

namespace Scene.Model.Core.Logic.Sync {
    public interface ISyncLogicHost : IBasicLogicHost, IAsyncCompositeLogicHost {
        IClientMapper Client { get; }

        IImportSourceMapper ImportSource { get; }

        ISourceFolderMapper SourceFolder { get; }

        IPhotoMapper Photo { get; }

        IPixnailMapper Pixnail { get; }

        CImportSource ToRuntime(DbImportSource db, DbSourceFolder root);

        CImportSource GetRuntimeSource(int sourceId);
    }
}
