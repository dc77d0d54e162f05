/*
 * Holds a device auth token's secret, URL and expiry; the internal constructor copies these from
 * the server form and parses ExpiresAt as a UTC long date, which becomes null when the text is
 * missing or unparseable.
 */
using System;
using Scene.Model.Server.Values;
using Scene.Model.Util;

namespace Scene.Model.Values {
	public class DeviceAuthToken {

		public DeviceAuthToken() {
		}

		internal DeviceAuthToken(RnDeviceAuthToken src) {
			DeviceAuthTokenSecret = src.DeviceAuthTokenSecret;
			DeviceAuthTokenUrl = src.DeviceAuthTokenUrl;
			ExpiresAt = ModelUtil.ParseLongDateUtcOrNull(src.ExpiresAt);
		}

		public string DeviceAuthTokenSecret {
			get;
			set;
		}

		public DateTime? ExpiresAt {
			get;
			set;
		}

		public string DeviceAuthTokenUrl {
			get;
			set;
		}

	}
}
