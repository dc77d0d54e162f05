/*
 * Sync operations over a four-level hierarchy: client, import source, source folder and source
 * photo. Each level is addressed by the ids of the levels above it: a clientId string, then an int
 * sourceId, then an int folderId, then int photo ids. Every method takes an IServerContext and a
 * TaskPriority and returns an IRxAsyncOperation. The delete methods for the client, the import
 * source and the folder yield a bool, while DeleteSourcePhotos yields no value.
 */
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Server.Values;

namespace Scene.Model.Server
{

    public interface IModelServerSyncAccessor
    {

        #region Client

        /// <summary>
        /// The ThisClient methods act on a client without taking its id, unlike GetClient, which
        /// takes a clientId explicitly.
        /// </summary>
        IRxAsyncOperation<RnClient> AddThisClient(IServerContext context, string type, string name, TaskPriority priority);

        IRxAsyncOperation<RnClient> GetClient(IServerContext context, string clientId, TaskPriority priority);

        IRxAsyncOperation<RnClient> GetThisClient(IServerContext context, TaskPriority priority);

        IRxAsyncOperation<RnClient> UpdateThisClient(IServerContext context, string name, TaskPriority priority);

        IRxAsyncOperation<bool> DeleteThisClient(IServerContext context, TaskPriority priority);

        #endregion

        #region ImportSource

        IRxAsyncOperation<RnImportSource> AddImportSource(
            IServerContext context, string clientId, RnImportSourceCreateRequest request, TaskPriority priority);

        IRxAsyncOperation<List<RnImportSource>> GetImportSources(
            IServerContext context, string clientId, TaskPriority priority);

        IRxAsyncOperation<RnImportSource> GetImportSource(
            IServerContext context, string clientId, int sourceId, TaskPriority priority);

        /// <summary>
        /// The cursor is a plain string passed with the source id; ServerErrorType includes an
        /// InvalidCursor code.
        /// </summary>
        IRxAsyncOperation<RnImportSourceDelta> GetImportSourceDelta(
            IServerContext context, string clientId, int sourceId, string cursor, TaskPriority priority);

        IRxAsyncOperation<RnImportSource> UpdateImportSource(
            IServerContext context, string clientId, int sourceId, RnImportSourceUpdateRequest request, TaskPriority priority);

        IRxAsyncOperation<bool> DeleteImportSource(
            IServerContext context, string clientId, int sourceId, TaskPriority priority);

        #endregion

        #region SourceFolder

        /// <summary>
        /// Folders under a source are addressed by int ids. AddSourceFolder and GetSourceFolders
        /// take a parentFolderId to place a folder under a parent or list the folders under it.
        /// </summary>
        IRxAsyncOperation<RnSourceFolder> AddSourceFolder(
            IServerContext context, string clientId, int sourceId, int parentFolderId,
            RnSourceFolderCreateRequest request, TaskPriority priority);

        IRxAsyncOperation<RnSourceFolder> UpdateSourceFolder(
            IServerContext context, string clientId, int sourceId, int folderId,
            RnSourceFolderUpdateRequest request, TaskPriority priority);

        IRxAsyncOperation<RnSourceFolder> GetSourceFolder(
            IServerContext context, string clientId, int sourceId, int folderId, TaskPriority priority);

        IRxAsyncOperation<List<RnSourceFolder>> GetSourceFolders(
            IServerContext context, string clientId, int sourceId, int parentFolderId, TaskPriority priority);

        IRxAsyncOperation<bool> DeleteSourceFolder(
            IServerContext context, string clientId, int sourceId, int folderId, TaskPriority priority);

        IRxAsyncOperation<RnSourceFolderDelta> GetSourceFolderDelta(
            IServerContext context, string clientId, int sourceId, int folderId, string cursor, TaskPriority priority);

        #endregion

        #region SourcePhoto

        /// <summary>
        /// Photos are added in bulk from a list of create requests and deleted in bulk by a
        /// sequence of ids; ServerErrorType defines BulkRequestTooLarge.
        /// </summary>
        IRxAsyncOperation<List<RnSourcePhoto>> AddSourcePhotos(
            IServerContext context, string clientId, int sourceId, int folderId, IList<RnSourcePhotoCreateRequest> photos,
            TaskPriority priority);

        /// <summary>
        /// Changes only a single photo's clientProperty string, addressed by client, source, folder
        /// and photo id.
        /// </summary>
        IRxAsyncOperation<RnSourcePhoto> UpdateSourcePhoto(
            IServerContext context, string clientId, int sourceId, int folderId, int photoId, string clientProperty,
            TaskPriority priority);

        IRxAsyncOperation DeleteSourcePhotos(
            IServerContext context, string clientId, int sourceId, int folderId, IEnumerable<int> photoIds, TaskPriority priority);

        #endregion

    }
}
