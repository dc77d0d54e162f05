/*
 * Holds the model server accessor and the current network availability, and shuts down within a
 * wait in milliseconds, returning a bool.
 */
using Zalritia.Common.Util;
using Scene.Model.Values;

namespace Scene.Model.Server
{

    public interface IServerService
    {

        #region Fields & Properties

        IModelServerAccessor ModelAccessor { get; }

        NetworkAvailability NetworkAvailability { get; }

        #endregion

        #region Shut Down

        bool Shutdown(long waitMillis);

        #endregion

    }
}
