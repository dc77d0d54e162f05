/*
 * Maps UI color roles to WPF system-color brush keys, so styles that look up these keys follow the
 * current Windows theme. Several roles share one key: for example, DefaultBackground and
 * TextBoxBackground both resolve to the window brush. TextMessageMain and TextError are plain
 * string keys, so matching resources must be defined in the application's own dictionaries.
 */
using System;
using System.Windows;

namespace Scene.Resources
{
	public static class ResKeys
	{
		public static readonly bool IsWindows10OrGreater = Environment.OSVersion.Version.Major >= 10;

		// 共通

		public static readonly ResourceKey DefaultBackground = SystemColors.WindowBrushKey;
		public static readonly ResourceKey TextBoxBackground = SystemColors.WindowBrushKey;
		public static readonly ResourceKey ControlBackground = SystemColors.ControlBrushKey;
		public static readonly ResourceKey DialogBackground = SystemColors.ControlBrushKey;
		/// <summary>
		/// Typed as Object because the choice is made at run time: the window brush is used when
		/// IsWindows10OrGreater is true, and the control brush otherwise.
		/// </summary>
		public static readonly Object StatusBarBackground = (IsWindows10OrGreater) ? SystemColors.WindowBrushKey : SystemColors.ControlBrushKey;
		public static readonly Object ButtonBackground = SystemColors.ControlLightBrushKey;
		public static readonly ResourceKey TextPrimary = SystemColors.WindowTextBrushKey;
		public static readonly ResourceKey TextSecondary = SystemColors.GrayTextBrushKey;
		public static readonly ResourceKey TextHint = SystemColors.GrayTextBrushKey;
		public static readonly ResourceKey TextLink = SystemColors.HotTrackBrushKey;
		/// <summary>
		/// These string keys are not system colors, so a lookup finds nothing unless an application
		/// dictionary defines them.
		/// </summary>
		public static readonly Object TextMessageMain = "TextMessageMain";
		public static readonly Object TextError = "TextError";
		public static readonly ResourceKey Border = SystemColors.ControlLightBrushKey;
		public static readonly ResourceKey BorderDialog = SystemColors.ControlDarkBrushKey;


		// 設定画面

		public static readonly ResourceKey Settings_ButtonBackground = DefaultBackground;
		public static readonly ResourceKey Settings_ButtonBackground_Over = SystemColors.ControlBrushKey;
		public static readonly ResourceKey Settings_ButtonBackground_Selected = SystemColors.ControlLightBrushKey;

	}
}
