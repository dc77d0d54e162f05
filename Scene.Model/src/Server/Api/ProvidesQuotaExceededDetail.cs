/*
 * Carries the synced photo count and limit for a quota-exceeded error.
 */
namespace Scene.Model.Server.Api {
	public class ProvidesQuotaExceededDetail : IProvidesQuotaExceededDetail {
		public int SyncPhotoCount { get; set; }
		public int SyncPhotoLimit { get; set; }
	}
}
