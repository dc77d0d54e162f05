/*
 * Exposes the sync server's REST endpoints for clients, import sources, source folders and source
 * photos as asynchronous operations. Each public method hands a delegate to Host.Queue with a
 * "Sync::" label, the caller's context, the flag true and a priority. The queued delegate calls a
 * protected virtual Core method, which builds a URL under Host.EndPointUrl and starts a request
 * whose handlers match the HTTP verb and the result type. The helpers deleteImpl and getOrNull
 * wrap the raw request so that a NotFound or ClientNotRegistered error becomes a successful false
 * or default result instead of a failure. Two calls can complete at once without contacting the
 * server: adding an empty photo list, and bulk-deleting photos when no ids are produced.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;

using Scene.Model.Server.Async;
using Scene.Model.Server.Values;
using Scene.Model.Util;

namespace Scene.Model.Server.Api
{
	/// <summary>
	/// Implements IModelServerSyncAccessor on top of ServerApiBase; all server access goes through
	/// the Host given at construction, which supplies the endpoint URL, the hardware model and the
	/// queue.
	/// </summary>
	public class ServerSyncApi : ServerApiBase, IModelServerSyncAccessor
	{
		/// <summary>
		/// The host is kept by the base class and read through this.Host, so EndPointUrl is read
		/// each time a Core method runs, not once when the API is built.
		/// </summary>
		public ServerSyncApi(ServerApiBase.IHost host)
			: base(host)
		{
		}

	// clients

		public IRxAsyncOperation<RnClient> AddThisClient(IServerContext context, string type, string name, TaskPriority priority)
		{
			// Arguments are checked before queuing, so a null type or name throws to the caller at
			// once instead of ending as a failed operation.
			if(type == null) { throw new ArgumentNullException("type"); }
			if(name == null) { throw new ArgumentNullException("name"); }

			// The hardware model is read now and captured by the lambda, so the value sent is the
			// one present at enqueue time, even if the host's property changes before the queued
			// work runs.
			string hardwareModel = this.Host.HardwareModel;
			if(hardwareModel == null) { throw new ArgumentNullException("Host.HardwareModel"); }

			// Queues the add-or-update path rather than the plain POST, so registering a client
			// that already exists still yields its record.
			return this.Host.Queue<RnClient>(() => this.AddOrUpdateThisClientCore(context, type, name, hardwareModel), "Sync::AddThisClient", context, true, priority);
		}

		/// <summary>
		/// Registers the current client and, when the server answers that it is already registered,
		/// fetches the existing record instead, so callers receive an RnClient in both cases.
		/// </summary>
		protected virtual IRxAsyncOperation<RnClient> AddOrUpdateThisClientCore(IServerContext context, string type, string name, string hardwareModel)
		{
			// retOp is what the caller waits on; it is completed by hand from the callbacks below,
			// not by the inner POST directly.
			var retOp = new Zalritia.Common.Async.DelegatingAsyncOperation<RnClient>();

			retOp.AttachCompleted(this.AddThisClientCore(context, type, name, hardwareModel), regOp =>
			{
				switch(regOp.Status)
				{
					case AsyncOperationStatus.Succeeded:
						retOp.Succeeded(regOp.Result);
						return;
					case AsyncOperationStatus.Error:
						var errorType = ServerUtil.GetErrorType(regOp.Error);
						// Only ClientAlreadyRegistered triggers the fallback; every other error is
						// passed through unchanged.
						if(errorType == ServerErrorType.ClientAlreadyRegistered)
						{
							// Fetches /clients/this through GetClientCore, which uses getOrNull,
							// so a NotFound at this point yields a null client rather than an
							// error.
							retOp.AttachSucceeded(this.GetClientCore(context, "this"), c => retOp.Succeeded(c));
							return;
						}
						retOp.Failed(regOp.Error);
						return;
					// Any status other than success or error is passed on as cancellation.
					default:
						retOp.Canceled();
						return;
				}
			});
			return retOp;
		}

		/// <summary>
		/// POSTs type, hardware_model and name as record parameters to /clients and parses the JSON
		/// reply into RnClient.
		/// </summary>
		protected virtual IRxAsyncOperation<RnClient> AddThisClientCore(IServerContext context, string type, string name, string hardwareModel)
		{
			string clientsUrl = this.Host.EndPointUrl + "/clients";
			// Every request built in this file sets requiresAuth to true, whether the argument is
			// passed by name or by position.
			var request = new SceneServerRequest<RnClient>(context, this.Host, new Uri(clientsUrl), requiresAuth: true);

			var recordParameters = new Dictionary<string,string>(3);
			recordParameters["type"] = type;
			recordParameters["hardware_model"] = hardwareModel;
			recordParameters["name"] = name;

			return request.Begin(new PostRequestHandler(recordParameters), new JsonResponseHandler<RnClient>());
		}

		public IRxAsyncOperation<RnClient> GetClient(IServerContext context, string clientId, TaskPriority priority)
		{
			// Null is rejected before queuing; GetThisClient goes through here, so a context with
			// a null ClientServerId throws at this point.
			if(clientId == null) { throw new ArgumentNullException("clientId"); }

			return this.Host.Queue<RnClient>(() => this.GetClientCore(context, clientId), "Sync::GetClient", context, true, priority);
		}

		/// <summary>
		/// The id string is appended to the path as it stands, e.g. "this" from the
		/// already-registered fallback; an unknown id resolves to a null result through getOrNull.
		/// </summary>
		protected virtual IRxAsyncOperation<RnClient> GetClientCore(IServerContext context, string clientId)
		{
			return this.getOrNull<RnClient>(context, this.Host.EndPointUrl + "/clients/" + clientId);
		}

		public IRxAsyncOperation<RnClient> GetThisClient(IServerContext context, TaskPriority priority)
		{
			// Routes through GetClient so the null check and the Sync::GetClient queue label also
			// apply to this call.
			return this.GetClient(context, context.ClientServerId, priority);
		}

		public IRxAsyncOperation<RnClient> UpdateThisClient(IServerContext context, string name, TaskPriority priority)
		{
			// ClientServerId is read inside the lambda, so the id used is the context's value at
			// the moment the queued work runs.
			return this.Host.Queue<RnClient>(() => this.UpdateClientCore(context, context.ClientServerId, name), "Sync::UpdateThisClient", context, true, priority);
		}

		/// <summary>
		/// Sends only the name field with a PUT; no other client field is part of this request.
		/// </summary>
		protected virtual IRxAsyncOperation<RnClient> UpdateClientCore(IServerContext context, string clientId, string name)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId;
			var request = new SceneServerRequest<RnClient>(context, this.Host, new Uri(url), requiresAuth: true);
			var recordParameters = new Dictionary<string,string>(3);
			recordParameters["name"] = name;

			return request.Begin(new PutRequestHandler(recordParameters), new JsonResponseHandler<RnClient>());
		}

		public IRxAsyncOperation<bool> DeleteThisClient(IServerContext context, TaskPriority priority)
		{
			// Queued under the label Sync::DeleteClient; the bool result comes from deleteImpl.
			return this.Host.Queue<bool>(() => this.DeleteClientCore(context, context.ClientServerId), "Sync::DeleteClient", context, true, priority);
		}

		/// <summary>
		/// True means the server deleted the client; false means it was already gone, as reported
		/// by NotFound or ClientNotRegistered.
		/// </summary>
		protected virtual IRxAsyncOperation<bool> DeleteClientCore(IServerContext context, string clientId)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId;
			return this.deleteImpl(context, url);
		}

	// import sources

		public IRxAsyncOperation<RnImportSource> AddImportSource(IServerContext context, string clientId, RnImportSourceCreateRequest request, TaskPriority priority)
		{
			// Unlike AddThisClient, neither clientId nor request is checked before queuing;
			// request is first read when the queued Core method runs.
			return this.Host.Queue<RnImportSource>(() => this.AddImportSourceCore(context, clientId, request), "Sync::AddImportSource", context, true, priority);
		}

		protected virtual IRxAsyncOperation<RnImportSource> AddImportSourceCore(IServerContext context, string clientId, RnImportSourceCreateRequest request)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources";
			var r = new SceneServerRequest<RnImportSource>(context, this.Host, new Uri(url), true);

			// All seven fields are set even when null, unlike UpdateImportSourceCore, which leaves
			// null fields out.
			var recordParameters = new Dictionary<string,string>(7);
			recordParameters["type"] = request.Type;
			recordParameters["name"] = request.Name;
			recordParameters["path"] = request.Path;
			recordParameters["sort_key"] = request.SortKey;
			recordParameters["client_property"] = request.ClientProperty;
			recordParameters["root_folder_type"] = request.RootFolderType;
			recordParameters["root_folder_client_property"] = request.RootFolderClientProperty;

			return r.Begin(new PostRequestHandler(recordParameters), new JsonResponseHandler<RnImportSource>());
		}

		public IRxAsyncOperation<List<RnImportSource>> GetImportSources(IServerContext context, string clientId, TaskPriority priority)
		{
			return this.Host.Queue<List<RnImportSource>>(() => this.GetImportSourcesCore(context, clientId), "Sync::GetImportSources", context, true, priority);
		}

		/// <summary>
		/// Returns all import sources of the client as one list; unlike the single-item getters, an
		/// error here is not turned into a null result.
		/// </summary>
		protected virtual IRxAsyncOperation<List<RnImportSource>> GetImportSourcesCore(IServerContext context, string clientId)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources";
			var request = new SceneServerRequest<List<RnImportSource>>(context, this.Host, new Uri(url), requiresAuth: true);

			// GetRequestHandler.Default is a single shared instance, used here and by every other
			// GET in this file.
			return request.Begin(GetRequestHandler.Default, new JsonResponseHandler<List<RnImportSource>>());
		}

		public IRxAsyncOperation<RnImportSource> GetImportSource(IServerContext context, string clientId, int sourceId, TaskPriority priority)
		{
			return this.Host.Queue<RnImportSource>(() => this.GetImportSourceCore(context, clientId, sourceId), "Sync::GetImportSource", context, true, priority);
		}

		protected virtual IRxAsyncOperation<RnImportSource> GetImportSourceCore(IServerContext context, string clientId, int sourceId)
		{
			// Goes through getOrNull, so a missing source yields default(T), null for a class,
			// rather than a failed operation.
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId);
			return this.getOrNull<RnImportSource>(context, url);
		}

		public IRxAsyncOperation<RnImportSourceDelta> GetImportSourceDelta(IServerContext context, string clientId, int sourceId, string cursor, TaskPriority priority)
		{
			return this.Host.Queue<RnImportSourceDelta>(() => this.GetImportSourceDeltaCore(context, clientId, sourceId, cursor), "Sync::GetImportSourceDelta", context, true, priority);
		}

		/// <summary>
		/// Builds EndPointUrl + /clients/{clientId}/import_sources/{sourceId}/delta and appends
		/// ?cursor= only when a cursor is given, encoding the cursor through AppendToUrl as UTF-8
		/// without a byte order mark; a null cursor adds no query at all.
		/// </summary>
		protected virtual IRxAsyncOperation<RnImportSourceDelta> GetImportSourceDeltaCore(IServerContext context, string clientId, int sourceId, string cursor)
		{
			// 512 is only the builder's starting capacity; a longer URL simply grows it.
			var urlSB = new StringBuilder(512);
			urlSB.Append(this.Host.EndPointUrl).Append("/clients/").Append(clientId).Append("/import_sources/").Append(ToParameter(sourceId)).Append("/delta");

			if(cursor != null) { urlSB.Append("?cursor="); this.AppendToUrl(urlSB, cursor, RxStringUtil.UTF8NoBOM); }

			var request = new SceneServerRequest<RnImportSourceDelta>(context, this.Host, new Uri(urlSB.ToString()), requiresAuth: true);
			return request.Begin(GetRequestHandler.Default, new JsonResponseHandler<RnImportSourceDelta>());
		}

		public IRxAsyncOperation<RnImportSource> UpdateImportSource(IServerContext context, string clientId, int sourceId, RnImportSourceUpdateRequest request, TaskPriority priority)
		{
			return this.Host.Queue<RnImportSource>(() => this.UpdateImportSourceCore(context, clientId, sourceId, request), "Sync::UpdateImportSource", context, true, priority);
		}

		/// <summary>
		/// Each request field that is null is left out of the PUT body, so with only Name set the
		/// body holds just name, and a request with all fields null sends an empty parameter set.
		/// </summary>
		protected virtual IRxAsyncOperation<RnImportSource> UpdateImportSourceCore(IServerContext context, string clientId, int sourceId, RnImportSourceUpdateRequest request)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId);

			var recordParameters = new Dictionary<string,string>(4);
			if(request.Name != null) { recordParameters["name"] = request.Name; }
			if(request.Path != null) { recordParameters["path"] = request.Path; }
			if(request.SortKey != null) { recordParameters["sort_key"] = request.SortKey; }
			if(request.ClientProperty != null) { recordParameters["client_property"] = request.ClientProperty; }

			var r = new SceneServerRequest<RnImportSource>(context, this.Host, new Uri(url), true);
			return r.Begin(new PutRequestHandler(recordParameters), new JsonResponseHandler<RnImportSource>());
		}

		public IRxAsyncOperation<bool> DeleteImportSource(IServerContext context, string clientId, int sourceId, TaskPriority priority)
		{
			return this.Host.Queue<bool>(() => this.DeleteImportSourceCore(context, clientId, sourceId), "Sync::DeleteImportSource", context, true, priority);
		}

		protected virtual IRxAsyncOperation<bool> DeleteImportSourceCore(IServerContext context, string clientId, int sourceId)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId);
			// Same bool mapping as the client delete: false when the source was already gone.
			return this.deleteImpl(context, url);
		}

	// source folders

		public IRxAsyncOperation<RnSourceFolder> AddSourceFolder(IServerContext context, string clientId, int sourceId, int parentFolderId, RnSourceFolderCreateRequest request, TaskPriority priority)
		{
			return this.Host.Queue<RnSourceFolder>(() => this.AddSourceFolderCore(context, clientId, sourceId, parentFolderId, request), "Sync::AddSourceFolder", context, true, priority);
		}

		/// <summary>
		/// POSTs to the parent folder's mkdir endpoint; file_name, type and sort_key are always
		/// set, while Caption goes out under the key name and, like client_property, only when
		/// non-null.
		/// </summary>
		protected virtual IRxAsyncOperation<RnSourceFolder> AddSourceFolderCore(IServerContext context, string clientId, int sourceId, int parentFolderId, RnSourceFolderCreateRequest request)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId) + "/folders/" + ToParameter(parentFolderId) + "/mkdir";

			var recordParameters = new Dictionary<string,string>(4);
			recordParameters["file_name"] = request.FileName;
			recordParameters["type"] = request.Type;
			recordParameters["sort_key"] = request.SortKey;
			if(request.Caption != null) { recordParameters["name"] = request.Caption; }
			if(request.ClientProperty != null) { recordParameters["client_property"] = request.ClientProperty; }

			var r = new SceneServerRequest<RnSourceFolder>(context, this.Host, new Uri(url), true);
			return r.Begin(new PostRequestHandler(recordParameters), new JsonResponseHandler<RnSourceFolder>());
		}

		public IRxAsyncOperation<RnSourceFolder> UpdateSourceFolder(IServerContext context, string clientId, int sourceId, int folderId, RnSourceFolderUpdateRequest request, TaskPriority priority)
		{
			return this.Host.Queue<RnSourceFolder>(() => this.UpdateSourceFolderCore(context, clientId, sourceId, folderId, request), "Sync::UpdateSourceFolder", context, true, priority);
		}

		/// <summary>
		/// Caption again maps to the key name; null fields are left out, so a request with only
		/// SortKey set sends one parameter.
		/// </summary>
		protected virtual IRxAsyncOperation<RnSourceFolder> UpdateSourceFolderCore(IServerContext context, string clientId, int sourceId, int folderId, RnSourceFolderUpdateRequest request)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId) + "/folders/" + ToParameter(folderId);

			var recordParameters = new Dictionary<string,string>(3);
			if(request.Caption != null) { recordParameters["name"] = request.Caption; }
			if(request.Type != null) { recordParameters["type"] = request.Type; }
			if(request.SortKey != null) { recordParameters["sort_key"] = request.SortKey; }
			if(request.ClientProperty != null) { recordParameters["client_property"] = request.ClientProperty; }

			var r = new SceneServerRequest<RnSourceFolder>(context, this.Host, new Uri(url), true);
			return r.Begin(new PutRequestHandler(recordParameters), new JsonResponseHandler<RnSourceFolder>());
		}

		public IRxAsyncOperation<RnSourceFolder> GetSourceFolder(IServerContext context, string clientId, int sourceId, int folderId, TaskPriority priority)
		{
			return this.Host.Queue<RnSourceFolder>(() => this.GetSourceFolderCore(context, clientId, sourceId, folderId), "Sync::GetSourceFolder", context, true, priority);
		}

		protected virtual IRxAsyncOperation<RnSourceFolder> GetSourceFolderCore(IServerContext context, string clientId, int sourceId, int folderId)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId) + "/folders/" + ToParameter(folderId);
			// A missing folder yields a null result through getOrNull instead of an error.
			return this.getOrNull<RnSourceFolder>(context, url);
		}

		public IRxAsyncOperation<List<RnSourceFolder>> GetSourceFolders(IServerContext context, string clientId, int sourceId, int parentFolderId, TaskPriority priority)
		{
			return this.Host.Queue<List<RnSourceFolder>>(() => this.GetSourceFoldersCore(context, clientId, sourceId, parentFolderId), "Sync::GetSourceFolders", context, true, priority);
		}

		/// <summary>
		/// Lists the children of parentFolderId through its /list endpoint; errors are passed
		/// through, not mapped to null.
		/// </summary>
		protected virtual IRxAsyncOperation<List<RnSourceFolder>> GetSourceFoldersCore(IServerContext context, string clientId, int sourceId, int parentFolderId)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId) + "/folders/" + ToParameter(parentFolderId) + "/list";
			var r = new SceneServerRequest<List<RnSourceFolder>>(context, this.Host, new Uri(url), true);
			return r.Begin(GetRequestHandler.Default, new JsonResponseHandler<List<RnSourceFolder>>());
		}

		public IRxAsyncOperation<bool> DeleteSourceFolder(IServerContext context, string clientId, int sourceId, int folderId, TaskPriority priority)
		{
			return this.Host.Queue<bool>(() => this.DeleteSourceFolderCore(context, clientId, sourceId, folderId), "Sync::DeleteSourceFolder", context, true, priority);
		}

		protected virtual IRxAsyncOperation<bool> DeleteSourceFolderCore(IServerContext context, string clientId, int sourceId, int folderId)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId) + "/folders/" + ToParameter(folderId);
			return this.deleteImpl(context, url);
		}

		public IRxAsyncOperation<RnSourceFolderDelta> GetSourceFolderDelta(IServerContext context, string clientId, int sourceId, int folderId, string cursor, TaskPriority priority)
		{
			return this.Host.Queue<RnSourceFolderDelta>(() => this.GetSourceFolderDeltaCore(context, clientId, sourceId, folderId, cursor), "Sync::GetSourceFolderDelta", context, true, priority);
		}

		/// <summary>
		/// Same cursor handling as GetImportSourceDeltaCore, one level deeper at the folder; 1024
		/// is again only the builder's initial capacity.
		/// </summary>
		protected virtual IRxAsyncOperation<RnSourceFolderDelta> GetSourceFolderDeltaCore(IServerContext context, string clientId, int sourceId, int folderId, string cursor)
		{
			var urlSB = new StringBuilder(1024);
			urlSB.Append(this.Host.EndPointUrl).Append("/clients/").Append(clientId).Append("/import_sources/").Append(ToParameter(sourceId)).Append("/folders/").Append(ToParameter(folderId)).Append("/delta");

			if(cursor != null) { urlSB.Append("?cursor="); this.AppendToUrl(urlSB, cursor, RxStringUtil.UTF8NoBOM); }

			var request = new SceneServerRequest<RnSourceFolderDelta>(context, this.Host, new Uri(urlSB.ToString()), requiresAuth: true);
			// Folder deltas use the long timeout, as deleteImpl does; the import-source delta
			// keeps the request's default timeout.
			request.Timeout = ServerUtil.DefaultRequestTimeoutLong;
			return request.Begin(GetRequestHandler.Default, new JsonResponseHandler<RnSourceFolderDelta>());
		}

	// source photos

		public IRxAsyncOperation<List<RnSourcePhoto>> AddSourcePhotos(IServerContext context, string clientId, int sourceId, int folderId, IList<RnSourcePhotoCreateRequest> photos, TaskPriority priority)
		{
			return this.Host.Queue<List<RnSourcePhoto>>(() => this.AddSourcePhotosCore(context, clientId, sourceId, folderId, photos), "Sync::AddSourcePhotos", context, true, priority);
		}

		protected virtual IRxAsyncOperation<List<RnSourcePhoto>> AddSourcePhotosCore(IServerContext context, string clientId, int sourceId, int folderId, IList<RnSourcePhotoCreateRequest> photos)
		{
			// An empty list completes at once with an empty result and sends nothing; photos must
			// not be null, since Count is read before anything else.
			if(photos.Count == 0)
			{
				return CompletedOperation<List<RnSourcePhoto>>.Succeeded(new List<RnSourcePhoto>(0));
			}

			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId) + "/folders/" + ToParameter(folderId) + "/photos";

			var recordParameters = new Dictionary<string,string>(1);
			// The whole batch is serialized by ModelUtil.ToJson into the single pixnails
			// parameter, so one POST carries every photo.
			recordParameters["pixnails"] = ModelUtil.ToJson(photos);

			// Uses ScenePhotoAddRequest rather than SceneServerRequest; the reply is read as a
			// list of RnSourcePhoto.
			var r = new ScenePhotoAddRequest<List<RnSourcePhoto>>(context, this.Host, new Uri(url), true);
			return r.Begin(new PostRequestHandler(recordParameters), new JsonResponseHandler<List<RnSourcePhoto>>());
		}

		public IRxAsyncOperation<RnSourcePhoto> UpdateSourcePhoto(IServerContext context, string clientId, int sourceId, int folderId, int photoId, string clientProperty, TaskPriority priority)
		{
			return this.Host.Queue<RnSourcePhoto>(() => this.UpdateSourcePhotoCore(context, clientId, sourceId, folderId, photoId, clientProperty), "Sync::UpdateSourcePhoto", context, true, priority);
		}

		protected virtual IRxAsyncOperation<RnSourcePhoto> UpdateSourcePhotoCore(IServerContext context, string clientId, int sourceId, int folderId, int photoId, string clientProperty)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId) + "/folders/" + ToParameter(folderId) + "/photos/" + ToParameter(photoId);
			var recordParameters = new Dictionary<string, string>(1);
			// A null clientProperty is sent as the empty string, so the client_property key is
			// always present in the PUT.
			recordParameters["client_property"] = clientProperty ?? string.Empty;

			var request = new SceneServerRequest<RnSourcePhoto>(context, this.Host, new Uri(url), true);
			return request.Begin(new PutRequestHandler(recordParameters), new JsonResponseHandler<RnSourcePhoto>());
		}

		/// <summary>
		/// Returns the non-generic operation type while the work is queued as object; the caller
		/// gets no typed result.
		/// </summary>
		public IRxAsyncOperation DeleteSourcePhotos(IServerContext context, string clientId, int sourceId, int folderId, IEnumerable<int> photoIds, TaskPriority priority)
		{
			return this.Host.Queue<object>(() => this.DeleteSourcePhotosCore(context, clientId, sourceId, folderId, photoIds), "Sync::DeleteSourcePhotos", context, true, priority);
		}

		protected virtual IRxAsyncOperation<object> DeleteSourcePhotosCore(IServerContext context, string clientId, int sourceId, int folderId, IEnumerable<int> photoIds)
		{
			string url = this.Host.EndPointUrl + "/clients/" + clientId + "/import_sources/" + ToParameter(sourceId) + "/folders/" + ToParameter(folderId) + "/photos/bulk_delete";
			var recordParameters = new Dictionary<string,string>(1);

			// When JoinIds returns null or an empty string, the call succeeds with null and no
			// request is sent.
			string idsPropertyValue = JoinIds(photoIds);
			if(string.IsNullOrEmpty(idsPropertyValue))
			{
				return CompletedOperation<object>.Succeeded(null);
			}
			else
			{
				recordParameters["photo_ids"] = idsPropertyValue;
			}

			var r = new SceneServerRequest<object>(context, this.Host, new Uri(url), true);
			// Bulk deletion is a POST to bulk_delete, not a DELETE, and unlike deleteImpl every
			// server error here fails the operation.
			return r.Begin(new PostRequestHandler(recordParameters), VoidResponseHandler.Default);
		}

	// helpers

		private IRxAsyncOperation<bool> deleteImpl(IServerContext context, string url)
		{
			// Shared by the client, import-source and source-folder deletes: sends a DELETE with
			// the long timeout and maps its outcome to a bool.
			var retOp = new DelegatingAsyncOperation<bool>();
			var request = new SceneServerRequest<object>(context, this.Host, new Uri(url), true);
			request.Timeout = ServerUtil.DefaultRequestTimeoutLong;

			retOp.AttachCompleted(request.Begin(DeleteRequestHandler.Default, VoidResponseHandler.Default), op =>
			{
				switch(op.Status)
				{
					case AsyncOperationStatus.Succeeded:
						retOp.Succeeded(true);
						break;
					case AsyncOperationStatus.Error:
						var errorType = ServerUtil.GetErrorType(op.Error);
						// Mapping NotFound and ClientNotRegistered to false lets a repeated delete
						// succeed; deleting the same folder twice gives true, then false.
						if(errorType == ServerErrorType.ClientNotRegistered || errorType == ServerErrorType.NotFound)
						{
							retOp.Succeeded(false); // wasn't there
						}
						else
						{
							retOp.Failed(op.Error);
						}
						break;
					// Any status besides success and error cancels retOp.
					default:
						retOp.Canceled();
						break;
				}
			});

			return retOp;
		}

		/// <summary>
		/// Single-item GET that treats NotFound and ClientNotRegistered as an empty result, so
		/// callers such as GetClientCore and GetSourceFolderCore must check for default(T), which
		/// is null for a class.
		/// </summary>
		private IRxAsyncOperation<T> getOrNull<T>(IServerContext context, string url)
			where T : new()
		{
			var retOp = new DelegatingAsyncOperation<T>();
			var request = new SceneServerRequest<T>(context, this.Host, new Uri(url), true);

			retOp.AttachCompleted(request.Begin(GetRequestHandler.Default, new JsonResponseHandler<T>()), op =>
			{
				switch(op.Status)
				{
					case AsyncOperationStatus.Succeeded:
						retOp.Succeeded(op.Result);
						break;
					case AsyncOperationStatus.Error:
						var errorType = ServerUtil.GetErrorType(op.Error);
						// The same two error types as in deleteImpl count as absence; any other
						// error fails retOp with the original error.
						if(errorType == ServerErrorType.ClientNotRegistered || errorType == ServerErrorType.NotFound)
						{
							// Succeeds with default(T) instead of failing, so the caller sees a
							// completed operation with no item.
							retOp.Succeeded(default(T));
						}
						else
						{
							retOp.Failed(op.Error);
						}
						break;
					// As in deleteImpl, any other status becomes a cancellation.
					default:
						retOp.Canceled();
						break;
				}
			});
			return retOp;
		}
	}
}
