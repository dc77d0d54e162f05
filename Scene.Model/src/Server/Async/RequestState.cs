/*
 * Lists the stages of an asynchronous request, from Ready (0) through waiting for and processing
 * the request and the response, to Completed (5).
 */
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Server.Api;

namespace Scene.Model.Server.Async
{
    public enum RequestState
    {

        Ready = 0,
        WaitRequest,
        ProcessRequest,
        WaitResponse,
        ProcessResponse,
        Completed

    }
}
