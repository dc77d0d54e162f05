/*
 * Read-only result of a client update check: the internal constructor copies the update flag, the
 * latest version, the package URL and length, and the release notes URL from the negotiation
 * result, and the private setters keep them fixed afterwards.
 */
using Zalritia.Common;
using Scene.Model.Server;
using Scene.Model.Server.Values;

namespace Scene.Model.Values {
	public class ClientCheckUpdateResult {

		internal ClientCheckUpdateResult(RnClientNegotiationResult src) {
			HasUpdate = src.HasUpdate;
			LatestVersion = src.LatestClientVersion;
			PackageUrl = src.UpdatePackageUrl;
			PackageLength = src.UpdatePackageLength;
			ReleaseNotesUrl = src.ReleaseNotesUrl;
		}

		public bool HasUpdate {
			get;
			private set;
		}

		public string LatestVersion {
			get;
			private set;
		}

		public string PackageUrl {
			get;
			private set;
		}

		public long PackageLength {
			get;
			private set;
		}

		public string ReleaseNotesUrl {
			get;
			private set;
		}
	}
}
