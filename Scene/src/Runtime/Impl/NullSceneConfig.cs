/*
 * Configuration used when no config file is loaded. It reports no server URL and automatic
 * language, and one shared instance serves all callers.
 */
using Scene.Model.UI;

namespace Scene.Runtime.Impl
{
	public class NullSceneConfig : ISceneConfig
	{
		public static readonly NullSceneConfig Instance = new NullSceneConfig();

		/// <summary>モデルサーバーの URL を取得します。</summary>
		public string ModelServerUrl
		{
			get { return null; }
		}

		/// <summary>UI 言語の列挙値を取得します。</summary>
		public UILanguage UILanguage
		{
			get { return UILanguage.Auto; }
		}
	}
}
