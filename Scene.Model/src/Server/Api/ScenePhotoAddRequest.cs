/*
 * Builds the shared server error first and then attaches typed services from the error's Detail
 * block, so callers of this request can query the extra data.
 */
using System;

using Zalritia.Common.Util;

namespace Scene.Model.Server.Api {
	internal class ScenePhotoAddRequest<TResult> : SceneServerRequest<TResult> {
		public ScenePhotoAddRequest(IServerContext context, IServerClientEnv env,
				Uri url, bool requiresAuth)
				: base(context, env, url, requiresAuth) {
		}

		internal override ServerApiException CreateServerApiError(Values.RnErrorResult res,
				int httpStatus) {
			var result = base.CreateServerApiError(res, httpStatus);

			if (res.Detail != null) {
				var details = res.Detail;

				if (!RxTypeUtil.IsNullOrEmpty(details.MissingPixnailIds)) {
					var svc = new ProvidesMissingPixnailIds();
					svc.MissingPixnailIds.AddAll(details.MissingPixnailIds);
					result.AddService<IProvidesMissingPixnailIds>(svc);
				}

				// Quota detail is attached only for QuotaExceeded errors that have both numbers.
				// For example, a count of 120 and a limit of 100 attach a 120/100 service, while a
				// null limit attaches nothing.
				if (ServerUtil.GetErrorType(result) == ServerErrorType.QuotaExceeded) {
					if (details.SyncPhotoCount != null) {
						if (details.SyncPhotoLimit != null) {

							var svc = new ProvidesQuotaExceededDetail {
								SyncPhotoCount = details.SyncPhotoCount.Value,
								SyncPhotoLimit = details.SyncPhotoLimit.Value,
							};
							result.AddService<IProvidesQuotaExceededDetail>(svc);
						}
					}
				}
			}

			return result;
		}
	}
}
