/*
 * Property accessor backed by a string-keyed dictionary of values. A dictionary passed to the
 * constructor is used as is, so changes made through either side are visible to the other. A
 * missing name reads as null through the indexer.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Data
{
	public class DictionaryPropertyAccessor : IPropertyAccessor
	{
		private static readonly ILogger LOG = LoggerFactory.GetLogger(typeof(DictionaryPropertyAccessor));

		private IDictionary<string,object> _values;

		public DictionaryPropertyAccessor()
		{
			_values = new Dictionary<string, object>();
		}

		public DictionaryPropertyAccessor(IDictionary<string,object> values)
		{
			if (values == null)
			{
				throw new ArgumentNullException("values");
			}
			_values = values;
		}

		public bool TryGetValue(string name, out object value)
		{
			// The name is passed straight to the dictionary, so its comparer decides whether names
			// match by case.
			return _values.TryGetValue(name, out value);
		}

		/// <summary>
		/// Any exception from the dictionary, such as a null name, is logged and reported as false
		/// instead of being thrown.
		/// </summary>
		public bool TrySetValue(string name, object value)
		{
			try
			{
				_values[name] = value;
				return true;
			}
			catch (Exception ex)
			{
				LOG.Warn(ex, "TrySetValue({0}) failed.", name);
			}
			return false;
		}

		public object this[string name]
		{
			get
			{
				object val;
				// A missing name and a stored null both read as null here; TryGetValue tells them
				// apart.
				if (!TryGetValue(name, out val))
				{
					return null;
				}
				return val;
			}
			// Unlike TrySetValue, this setter lets dictionary exceptions reach the caller.
			set { _values[name] = value; }
		}

		public void Remove(string name)
		{
			_values.Remove(name);
		}

		public void Clear()
		{
			_values.Clear();
		}

		public IEnumerable<string> PropertyNames
		{
			get { return _values.Keys; }
		}
	}
}
