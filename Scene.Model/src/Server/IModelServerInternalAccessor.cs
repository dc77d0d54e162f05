/*
 * Internal model-server calls: negotiating with an RnNegotiateRequest, fetching a redirect token,
 * setting the licensee, and uploading a named dump file from an input file reference. Each call
 * takes a server context and a task priority.
 */
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Server.Values;
using Scene.Model.Values;

namespace Scene.Model.Server
{

    public interface IModelServerInternalAccessor
    {

        #region Common

        IRxAsyncOperation<RnClientNegotiationResult> Negotiate(
            IServerContext context, RnNegotiateRequest request, TaskPriority priority);

        IRxAsyncOperation<RnRedirectToken> GetRedirectToken(IServerContext context, TaskPriority priority);

        IRxAsyncOperation SetLicensee(IServerContext context, RnLicenseeRequest request, TaskPriority priority);

        IRxAsyncOperation SendDumpFile(IServerContext context, IInputFileRef file, string name, TaskPriority priority);

        #endregion

    }
}
