/*
 * Reads a UTF-8 property file once at construction and caches the server URL and UI language from
 * it. Changing the language rewrites the whole file and then updates the cached values.
 */
using System.IO;
using Zalritia.Common.Util;
using Scene.Model.UI;


namespace Scene.Runtime.Impl
{
	public class FileSceneConfig : ISceneConfig
	{
		private readonly PropertyFile _props;
		private readonly string _path;
		private string _modelServerUrl;
		private UILanguage _uiLanguage;


		public FileSceneConfig(string path)
		{
			_path = path;
			_props = new PropertyFile();
			// Throws if the file is missing or unreadable, so callers check that it exists first
			// or handle the exception.
			var content = File.ReadAllText(path, RxStringUtil.UTF8NoBOM);
			_props.Load(content);

			// A blank "server" entry becomes null, which lets the runtime fall back to its default
			// URL.
			_modelServerUrl = (_props["server"]).TrimToNull();
			_uiLanguage = RuntimeUtil.NormalizeLanguage(_props["lang"], UILanguage.Auto);
		}

		internal void SetUILanguage(UILanguage value)
		{
			lock (this)
			{
				// Setting the current value again returns without writing the file.
				if (_uiLanguage == value)
					return;

				// The new content is built on a copy and written to disk first. If the write
				// throws, _props and _uiLanguage keep their old values.
				var newProp = new PropertyFile();
				newProp.Load(_props.Save());
				var langCode = value.ToCode();
				newProp["lang"] = langCode;
				File.WriteAllText(_path, newProp.Save(), RxStringUtil.UTF8NoBOM);

				_props["lang"] = langCode;
				_uiLanguage = value;
			}
		}

		/// <summary>モデルサーバーの URL を取得します。</summary>
		public string ModelServerUrl
		{
			get { return _modelServerUrl; }
		}

		/// <summary>UI 言語の列挙値を取得します。</summary>
		public UILanguage UILanguage
		{
			get { return _uiLanguage; }
		}

	}
}
