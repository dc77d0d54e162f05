/*
 * Key/value user settings stored in a UTF-8 property file. The file is read once when the object
 * is created. Each change rewrites the whole file before it updates memory.
 */
using System.IO;
using Zalritia.Common.Util;
using Scene.Model.UI;

namespace Scene.Runtime.Impl
{
	class UserSettingsImpl : IUserSettings
	{
		private readonly PropertyFile _props;
		private readonly string _path;
		private readonly object _lock = new object();

		public UserSettingsImpl(string path)
		{
			_path = path;
			_props = new PropertyFile();

			// A missing file, or any read or parse error, leaves the settings empty instead of
			// failing.
			try
			{
				if (File.Exists(path))
				{
					var content = File.ReadAllText(path, RxStringUtil.UTF8NoBOM);
					_props.Load(content);
				}
			}
			catch
			{ }
		}
		
		public string this[string key]
		{
			get { return _props[key]; }
		}

		public void SetValue(string key, string value)
		{
			lock (_lock)
			{
				// The write is made from a copy, so if it fails the exception propagates and
				// _props stays unchanged.
				var newProp = new PropertyFile();
				newProp.Load(_props.Save());
				newProp[key] = value;
				File.WriteAllText(_path, newProp.Save(), RxStringUtil.UTF8NoBOM);

				_props[key] = value;
			}
		}

		public override string ToString()
		{
			return ((object)_props).ToString();
		}
	}
}
