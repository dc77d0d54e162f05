/*
 * Pixnail operations on the model server: fetching one pixnail by id or several by a collection of
 * ids, and creating one from an input file plus a create request. The includeUrlTypes collection
 * chooses which RnPixnailIncludeUrlType values, such as ALL, ORIGINAL or THUMBNAIL, are asked for.
 */
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Server.Values;
using Scene.Model.Values;

namespace Scene.Model.Server
{

    public interface IModelServerPhotoAccessor
    {

        #region Common

        IRxAsyncOperation<RnPixnail> GetPixnail(
            IServerContext context, string pixnailId, ICollection<RnPixnailIncludeUrlType> includeUrlTypes, TaskPriority priority);

        IRxAsyncOperation<List<RnPixnail>> GetPixnails(
            IServerContext context, ICollection<string> pixnailIds, ICollection<RnPixnailIncludeUrlType> includeUrlTypes,
            TaskPriority priority);

        IRxAsyncOperation<RnPixnail> CreatePixnail(
            IServerContext context, IInputFileRef pixnail, RnPixnailCreateRequest request, TaskPriority priority);

        #endregion

    }
}
