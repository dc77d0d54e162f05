using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Data
{
	public class TypePropertyAccessor	: IPropertyAccessor
	{
		static readonly ILogger LOG = LoggerFactory.GetLogger( typeof(TypePropertyAccessor) );

		object _instance;
		PropertyDescriptorCollection _properties;
		IEnumerable<string> _keysCache;

		/// <exception cref="ArgumentNullException">o is null.</exception>
		public TypePropertyAccessor( object o )
		{
			if ( o == null )
				throw new ArgumentNullException( "o" );
			_instance = o;
			// Property descriptors are taken once, from the instance, so later changes to the
			// type's descriptors are not seen.
			_properties = TypeDescriptor.GetProperties( _instance );
		}

		#region IPropertyAccessor members

		/// <summary>
		/// Tries to obtain the value associated with the specified name.
		/// </summary>
		/// <param name="name">The name of the value.</param>
		/// <param name="value">
		/// When this method returns, contains the value associated with the specified name, if the name is found; otherwise, 
		/// contains the initial value (usually null).
		/// </param>
		/// <returns>true if name is found; otherwise, false.</returns>
		public bool TryGetValue( string name, out object value )
		{
			value = null;
			PropertyDescriptor d = _properties[ name ];
			if ( d == null )
				return false;

			// A getter that throws is logged as a warning and reported as false, never rethrown.
			try
			{
				value = d.GetValue( _instance );
				return true;
			}
			catch ( Exception e )
			{
				LogUtil.Warn( LOG, e, "TryGetValue({0}) failed.", name );
			}
			return false;
		}

		/// <summary>
		/// Tries to set the value associated with the specified name.
		/// </summary>
		/// <param name="name">The name of the value.</param>
		/// <param name="value">The value to set.</param>
		/// <returns>true if name is found and is writable; otherwise, false.</returns>
		public bool TrySetValue( string name, object value )
		{
			PropertyDescriptor d = _properties[ name ];
			// An unknown name or a read-only property returns false without logging. Only a setter
			// that throws gets logged.
			if ( d == null || d.IsReadOnly )
				return false;

			try
			{
				d.SetValue( _instance, value );
				return true;
			}
			catch ( Exception e )
			{
				LogUtil.Warn( LOG, e, "TrySetValue({0}) failed.", name );
			}
			return false;
		}

		public IEnumerable<string> PropertyNames
		{
			get
			{
				// The property-name view is built lazily on first access and then reused.
				if ( _keysCache == null )
					_keysCache = (IEnumerable<string>) ((System.Collections.IDictionary) _properties).Keys;
				return _keysCache;
			}
		}

		#endregion
	}
}
