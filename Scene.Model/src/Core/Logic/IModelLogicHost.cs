/*
 * The basic logic host plus the delayed task mapper and the server accessor.
 */
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Server;

namespace Scene.Model.Core.Logic {
    public interface IModelLogicHost : IBasicLogicHost, IAsyncCompositeLogicHost {
        IDelayedTaskMapper DelayedTask { get; }
        IModelServerAccessor ServerAccessor { get; }
    }
}
