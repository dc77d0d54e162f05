/*
 * Exposes internal server calls as queued async operations: negotiation, redirect token, licensee
 * setting and dump upload. Each public method hands a closure over its Core method to Host.Queue
 * with a label, the context and a priority, so the HTTP work starts only when the queue runs it.
 * Each Core method builds its URL from Host.EndPointUrl and creates a SceneServerRequest. It
 * starts that request with one handler that shapes the body and another that turns the reply into
 * the result.
 */
using System;
using System.Collections.Generic;

using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Server;
using Scene.Model.Server.Api;
using Scene.Model.Server.Async;
using Scene.Model.Server.Values;
using Scene.Model.Values;

namespace Scene.Model.Server.Api {
	public class ServerInternalApi : ServerApiBase, IModelServerInternalAccessor {
		/// <summary>
		/// Adds the host values that the negotiation path reads by casting Host; the constructor
		/// only accepts hosts that implement it.
		/// </summary>
		public interface IInternalHost : IHost, IServerClientEnv {
			string OSVersion { get; }
		}

		public ServerInternalApi(IInternalHost host) : base(host) { }

		public IRxAsyncOperation<RnClientNegotiationResult> Negotiate(IServerContext context,
				RnNegotiateRequest request,
				TaskPriority priority) {
			return Host.Queue<RnClientNegotiationResult>(
					() => NegotiateCore(context, request),
					"Internal::Negotiate", context, true, priority);
		}

		protected virtual IRxAsyncOperation<RnClientNegotiationResult> NegotiateCore(
				IServerContext context,
				RnNegotiateRequest request) {
			var endPointUrl = Host.EndPointUrl + "/internal/negotiate";

			var req = new SceneServerRequest<RnClientNegotiationResult>(context, Host,
					new Uri(endPointUrl), true);
			var reqValues = new Dictionary<string, string>(3);
			// Optional fields are sent only when there is a value: total_photo_count needs a
			// non-null request, and licensee_type needs the host to report one. The device and
			// client fields are always added.
			if (request != null) {
				reqValues["total_photo_count"] = ToParameter(request.TotalPhotoCount);
			}
			var type = ((IInternalHost)Host).LicenseeType;
			if (type != null) {
				reqValues["licensee_type"] = type;
			}
			reqValues["unique_device_id"] = Host.UniqueDeviceId;
			reqValues["client_type"] = ClientType.Windows.ToServerValue();
			reqValues["client_version"] = Host.ClientVersion;
			reqValues["hardware_model"] = Host.HardwareModel;
			reqValues["os_version"] = ((IInternalHost)Host).OSVersion;
		   
			return req.Begin(
					new PostRequestHandler(reqValues),
					new JsonResponseHandler<RnClientNegotiationResult>());
		}

		public IRxAsyncOperation<RnRedirectToken> GetRedirectToken(IServerContext context,
				TaskPriority priority) {
			return Host.Queue<RnRedirectToken>(
					() => GetRedirectTokenCore(context),
					"Internal::GetRedirectToken", context, true, priority);
		}

		protected virtual IRxAsyncOperation<RnRedirectToken> GetRedirectTokenCore(
				IServerContext context) {
			var endPointUrl = Host.EndPointUrl + "/internal/redirect_token";
			var req = new SceneServerRequest<RnRedirectToken>(context, Host,
					new Uri(endPointUrl), requiresAuth: true);

			return req.Begin(
					GetRequestHandler.Default,
					new JsonResponseHandler<RnRedirectToken>());
		}

		public IRxAsyncOperation SetLicensee(IServerContext context, RnLicenseeRequest request,
				TaskPriority priority) {
			// Checked before queueing, so a null request fails at the call site. Otherwise it
			// would fail later inside the queued Core method, which reads request.LicenseeType
			// without a check.
			if (request == null) {
				throw new ArgumentNullException("request");
			}
			return Host.Queue<Object>(
					() => SetLicenseeCore(context, request),
					"Internal::SetLicensee", context, true, priority);
		}

		protected virtual IRxAsyncOperation<Object> SetLicenseeCore(
				IServerContext context,
				RnLicenseeRequest request) {
			var endPointUrl = Host.EndPointUrl + "/internal/licensee";
			var values = new Dictionary<string, string>(2);
			values["licensee_type"] = request.LicenseeType;
			if (request.LicenseeReferenceToken != null) {
				values["licensee_reference_token"] = request.LicenseeReferenceToken;
			}
			// This call is sent without auth; licensee_reference_token is added only when it is
			// set.
			var req = new SceneServerRequest<Object>(context, Host,
					new Uri(endPointUrl), requiresAuth: false);
			return req.Begin(
					new PostRequestHandler(values),
					VoidResponseHandler.Default);
		}

		public IRxAsyncOperation SendDumpFile(IServerContext context, IInputFileRef file,
				string name,
				TaskPriority priority) {
			if (file == null) { throw new ArgumentNullException("file"); }

			// A context without an access token is dropped, so the upload goes to the noauth
			// endpoint and Queue receives false for its flag.
			if (context != null && context.AccessToken == null) {
				context = null;
			}
			return Host.Queue<Object>(
					() => SendDumpFileCore(context, file, name),
					"Internal::SendDumpFile", context, context != null, priority);
		}

		protected virtual IRxAsyncOperation<Object> SendDumpFileCore(IServerContext context,
				IInputFileRef file,
				string name) {
			string url;
			if (context != null) {
				url = Host.EndPointUrl + "/internal/dump";
			} else {
				context = null;
				url = Host.EndPointUrl + "/internal/dump/noauth";
			}
			var values = new Dictionary<string, string>(1);
			values["file_name"] = name;
			// The dump goes out as multipart form data with the long timeout. The file part always
			// carries the name dummy.dump, and the caller's name travels in the file_name field.
			var req = new SceneServerRequest<Object>(context, Host, new Uri(url),
					requiresAuth: context != null) {
				// NOTE: Should be big enough
				Timeout = ServerUtil.DefaultRequestTimeoutLong
			};
			// Ensure each file stream closed after request
			var stream = file.Open();
			FormDataRequestHandler formRequestHandler = new PostFileRequestHandler(values)
					.AddFile("file", stream, "dummy.dump", null);
			var op = req.Begin(formRequestHandler, VoidResponseHandler.Default);
			// The form handler only reads the stream, so it is disposed here once the operation
			// completes with any outcome.
			op.Completed += () => {
				stream.SafeDispose();
			};
			return op;
		}
	}
}
