/*
 * Describes the client's environment as four read-only strings: device id, client version,
 * hardware model and licensee type.
 */
using Zalritia.Common.Util;

namespace Scene.Model.Server.Api
{

    public interface IServerClientEnv
    {

        #region Fields & Properties

        string UniqueDeviceId { get; }

        string ClientVersion { get; }

        string HardwareModel { get; }

        string LicenseeType { get; }

        #endregion

    }
}
