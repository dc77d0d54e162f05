/*
 * Turns a received HttpWebResponse into an untyped result object through GetResult.
 */
using System.Net;

namespace Scene.Model.Server.Async
{

    public interface IHttpResponseHandler
    {

        #region Operations

        object GetResult(HttpWebResponse response);

        #endregion

    }
}
