using System;
using System.Globalization;

using Microsoft.Win32;

using Zalritia.Common.Util;

using Scene.Model.UI;

namespace Scene.Runtime {

	/// <summary>
	/// Helpers of the runtime: the user's language and the install id.
	/// </summary>
	public static class RuntimeUtil {
		private const string RegistryKeyPath = @"Software\Scene Connect";

		/// <summary>
		/// The language code of the user's UI culture, e.g. "en-US".
		/// </summary>
		public static string GetPreferredLanguageCode() {
			return CultureInfo.CurrentUICulture.Name;
		}

		/// <summary>
		/// Reads the install id kept in the current user's registry under the given value name,
		/// creating and storing a new one the first time.
		/// </summary>
		public static string GetInstallId(string regValueName) {
			using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath)) {
				var id = key.GetValue(regValueName) as string;
				if (string.IsNullOrEmpty(id)) {
					id = Guid.NewGuid().ToString("N");
					key.SetValue(regValueName, id, RegistryValueKind.String);
				}
				return id;
			}
		}

		/// <summary>
		/// The UI language whose tag (or name) matches the code, ignoring case; an empty or unknown
		/// code gives defaultValue.
		/// </summary>
		public static UILanguage NormalizeLanguage(string code, UILanguage defaultValue) {
			return code.TrimToNull().ToEnum(true, defaultValue);
		}
	}
}
