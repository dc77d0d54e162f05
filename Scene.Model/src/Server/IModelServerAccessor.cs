/*
 * Entry point to the model server. It exposes the account, sync, photo and internal accessors and
 * downloads a URL into an output file reference. The download is an asynchronous operation that
 * yields a long and takes a callback from long to bool.
 */
using System;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Server.Values;
using Scene.Model.Site;
using Scene.Model.Values;

namespace Scene.Model.Server
{
    public interface IModelServerAccessor
    {

        #region Interfaces

        IModelServerAccountAccessor Account { get; }

        IModelServerSyncAccessor Sync { get; }

        IModelServerPhotoAccessor Photo { get; }

        IModelServerInternalAccessor Internal { get; }

        #endregion

        #region Downloading

        IRxAsyncOperation<long> DownloadFile(
            string url,
            IOutputFileRef output,
            Func<long, bool> downloaded,
            TaskPriority priority);

        #endregion

    }
}
