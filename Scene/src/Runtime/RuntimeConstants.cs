using System;
using System.Reflection;

using Zalritia.Common.Util;

namespace Scene.Runtime {

	/// <summary>
	/// Constants shared by the runtime, its service host and the UI. The install id is read once,
	/// on first use.
	/// </summary>
	public abstract class RuntimeConstants {
		private readonly string _clientVersion;
		private readonly SyncLazyRef<string> _installId;

		protected RuntimeConstants(Assembly appAssembly) {
			if (appAssembly == null) throw new ArgumentNullException("appAssembly");
			_clientVersion = appAssembly.GetName().Version.ToString();
			_installId = new SyncLazyRef<string>(GetInstallId);
		}

		/// <summary>
		/// The id of this installation, sent to the server as the unique device id.
		/// </summary>
		public string InstallId {
			get { return _installId.Value; }
		}

		/// <summary>
		/// The version of the application assembly.
		/// </summary>
		public string ClientVersion {
			get { return _clientVersion; }
		}

		public abstract string ModelServerUrl { get; }

		public abstract string ProductVariant { get; }

		public abstract string ServerLicenseeType { get; }

		protected abstract string GetInstallId();
	}
}
