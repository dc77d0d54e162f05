/*
 * A logic host that adds the account, client and profile mappers to the basic host's services.
 */
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Core.Entities;

namespace Scene.Model.Core.Logic.Account
{
    public interface IAccountLogicHost : IBasicLogicHost, IAsyncCompositeLogicHost {
        IAccountMapper Account { get; }
        IClientMapper Client { get; }
        IProfileMapper Profile { get; }
    }
}
