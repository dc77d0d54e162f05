using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

using TimeSpan = System.TimeSpan;

namespace Zalritia.Common.Util {
	/// <summary>
	/// Utilities for types.
	/// </summary>
	public static class RxTypeUtil {

		private const int TicksPerMillis = 10000;
		private const int TicksPerSecond = 10000000;
	
		/// <summary>
		/// Creates an instance of a specified type using the constructor that
		/// matches the arguments. This peels the TargetInvocationException and throws
		/// the inner exception when executing the constructor throws an exception.
		/// </summary>
		/// <param name="type">The type to create.</param>
		/// <param name="args">Constructor parameters.</param>
		/// <returns>The created object.</returns>
		/// <exception cref="ArgumentNullException">type is null</exception>
		public static object NewInstance(Type type, params object[] args) {
			if( type == null ) {
				throw new ArgumentNullException( "type" );
			}
			try {
				return Activator.CreateInstance( type, args );
			} catch( TargetInvocationException ex ) {
				// Let's peel the TargetInvocationException up and throw it instead.
				if( ex.InnerException != null ) {
					// Rethrowing the inner exception replaces its original stack trace with this
					// frame; the bare rethrow below keeps the wrapper only when there is nothing
					// to unwrap.
					throw ex.InnerException;
				} else {
					throw;
				}
			}
		}

		#region ToEnum...
		/// <summary>
		/// <para>Converts the string into the Enum type instance. If the string is null
	    /// or empty string, this returns the <paramref name="defaultValue"/>.</para>
	    /// <para>Conversion from string constant names is supported. Also the 
		/// constant names with
		/// <see cref="EnumNameAttribute"/> is supported.</para>
		/// </summary>
		public static T ToEnum<T>( this string s, bool ignoreCase, T defaultValue ) {
			if( string.IsNullOrEmpty( s ) ) {
				return defaultValue;
			}
			object o;
			// A string that matches no name or alias is logged as a warning and the default is
			// returned, so a typo never throws here.
			if( tryParseEnum( typeof( T ), s, ignoreCase, out o ) ) {
				return ( T )o;
			}
			Logging.LoggerFactory.GetLogger( typeof( T ) ).Warn( "Unknown {0} string. value={1}"
				, typeof( T ).FullName, s );
			return defaultValue;
		}
		
		private static object parseEnum( Type type, string s, bool ignoreCase ) {
			object o;
			if( tryParseEnum( type, s, ignoreCase, out o ) ) {
				return o;
			}
			// The non-enum check comes after the lookup because lookup already yields false for
			// non-enum types; it only picks the more specific message.
			if( !type.IsEnum ) {
				throw new ArgumentException( type.FullName + " is not enum." );
			}
			throw new ArgumentException( s + " is not in " + type.FullName );
		}
		
		private static bool tryParseEnum( Type type, string s, bool ignoreCase, out object value ) {
			EnumMap map = getEnumMap( type );
			if( map == null ) {
				value = null;
				return false;
			}
			value = map[s, ignoreCase];
			return value != null;
		}

		private static IDictionary<Type, EnumMap> _enumMap =
			new Dictionary<Type, EnumMap>();

		private static EnumMap getEnumMap( Type type ) {
			EnumMap map;
			// The cache is shared by all threads; building the map inside the lock means each enum
			// type is reflected over once and never observed half-filled.
			lock( _enumMap ) {
				if( !_enumMap.TryGetValue( type, out map ) ) {
					// Non-enum types are not cached, so every lookup for such a type repeats the
					// dictionary miss and returns null.
					if( !type.IsEnum ) {
						return null;
					}
					map = new EnumMap( type );
					_enumMap[ type ] = map;
				}
			}
			return map;
		}

		private class EnumMap {
			private IDictionary<string, object> _map;
			private IDictionary<object, string> _nameMap;
			private IDictionary<string, object> _mapIgnoreCase;

			public EnumMap( Type type ) {
				IDictionary<object, string[]> aliasDic = new Dictionary<object, string[]>();
				foreach( FieldInfo fi in type.GetFields( BindingFlags.Public | BindingFlags.Static ) ) {
					Attribute[] attrs = Attribute.GetCustomAttributes( fi, typeof( EnumNameAttribute ),
						true );
					if( attrs.Length == 0 ) {
						continue;
					}
					string[] names = new string[ attrs.Length ];
					for( int i = 0; i < names.Length; i++ ) {
						EnumNameAttribute attr = ( EnumNameAttribute )attrs[ i ];
						// A null Name leaves a null slot in the array, which is later used as a
						// dictionary key when the aliases are registered.
						if( attr.Name != null ) {
							names[ i ] = attr.Name;
						}
					}
					object v = fi.GetValue( null );
					aliasDic[ v ] = names;
				}

				// Both maps start with the declared constant names and are then overwritten by
				// aliases, so an alias equal to another constant's name redirects that name to the
				// aliased value.
				_map = new Dictionary<string, object>( StringComparer.Ordinal );
				_mapIgnoreCase = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );

				Array values = Enum.GetValues( type );
				_nameMap = new Dictionary<object, string>( values.Length );
				HashSet<object> contains = new HashSet<object>();
				foreach( object value in values ) {
					string name = Enum.GetName( type, value );
					_map[ name ] = value;
					_mapIgnoreCase[ name ] = value;
					_nameMap[ value ] = name;
					contains.Add( value );
				}
				if( aliasDic.Count > 0 ) {
					foreach( KeyValuePair<object, string[]> pair in aliasDic ) {
						object key = pair.Key;
						string[] aliases = pair.Value;
						// Aliases are attached only to values that Enum.GetValues reports, so an
						// attribute on a public static field that is not an enum value is ignored.
						if( contains.Contains( key ) ) {
							// The first alias becomes the display name returned by GetName,
							// replacing the declared constant name; later aliases are accepted on
							// parsing only.
							_nameMap[ key ] = aliases[ 0 ];
							foreach( string alias in aliases ) {
								_map[ alias ] = key;
								_mapIgnoreCase[ alias ] = key;
							}
						}
					}
				}
				// A case-insensitive collision (two names differing only in case) makes the
				// ignore-case map smaller than the ordinal map; the ignore-case map is then
				// dropped so caseless lookups fall back to exact-case matching instead of silently
				// picking one of the colliding values.
				if( _map.Count != _mapIgnoreCase.Count ) {
					if( aliasDic.Count > 0 ) {
						Logging.LoggerFactory.GetLogger( type ).Warn( 
							"{0}  has duplicate names(case insensitive).", type.FullName );
					}
					_mapIgnoreCase = null;
				}
			}

			public object this[ string s, bool ignoreCase ] {
				get {
					object o;
					if( ignoreCase && _mapIgnoreCase != null ) {
						_mapIgnoreCase.TryGetValue( s, out o );
					} else {
						_map.TryGetValue( s, out o );
					}
					return o;
				}
			}

			public string GetName( object e ) {
				string name;
				if( _nameMap.TryGetValue( e, out name ) ) {
					return name;
				}
				return e.ToString();
			}
		}

		/// <summary>
		/// Gets the name of the enumeration constant.
		/// </summary>
		public static string GetEnumName<T>( T e ) {
			EnumMap map = getEnumMap( typeof( T ) );
			if( map == null ) {
				return e.ToString();
			}
			return map.GetName( e );
		}
		#endregion ToEnum...

		/// <summary>
		/// Converts the string into the <see cref="Enum"/> type instance.
		/// </summary>
		public static T ToEnum<T>( string s, bool ignoreCase ) {
			return ( T )parseEnum( typeof( T ), s, ignoreCase );
		}

		/// <summary>
		/// Checks if the argument is null or DBNull type.
		/// </summary>
		/// <returns><c>true</c> if the object is null or <see cref="DBNull"/> type, otherwise
		/// <c>false</c>.</returns>
		public static bool IsNullOrDbNull( object o ) {
			if( o == null ) {
				return true;
			}
			return FrameworkBridge.IsDBNull( o );
		}

		/// <summary>
		/// Compares two objects for equality. This checks array object contents.
		/// Nested arrays are compared up to a limited depth.
		/// </summary>
		/// <returns>
		/// <c>true</c> if o1 and o2 are determined to be equal,
		/// <c>false</c> otherwise.
		/// </returns>
		public static bool Equals( object o1, object o2 ) {
			return equalsImpl( o1, o2, 10 );
		}

		/// <summary>
		/// Compares two object arrays for equality. This checks array object contents. 
		/// Nested arrays are compared up to a limited depth.
		/// </summary>
		/// <returns>
		/// <c>true</c> if o1 and o2 are determined to be equal,
		/// <c>false</c> otherwise.
		/// </returns>
		public static bool Equals<T>( T[] o1, T[] o2 ) {
			if( o1 == o2 ) {
				return true;
			}
			if( o1 == null || o2 == null ) {
				return false;
			}
			if( o1.Length != o2.Length ) {
				return false;
			}
			// Non-array element types skip the recursive helper and use object.Equals directly, so
			// nested lists inside the list are compared by reference.
			if( !typeof( T ).IsArray ) {
				// T is not array type.
				for( int i = 0; i < o1.Length; i++ ) {
					if( !object.Equals( o1[ i ], o2[ i ] ) ) {
						return false;
					}
				}
			} else {
				for( int i = 0; i < o1.Length; i++ ) {
					if( !equalsImpl( o1[ i ], o2[ i ], 10 ) ) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Compares two <see cref="IList{T}"/> objects for equality. This checks 
		/// collection contents. Nested arrays are compared up to a limited depth.
		/// </summary>
		/// <returns>
		/// <c>true</c> if o1 and o2 are determined to be equal,
		/// <c>false</c> otherwise.
		/// </returns>
		public static bool Equals<T>( IList<T> o1, IList<T> o2 ) {
			if( o1 == o2 ) {
				return true;
			}
			if( o1 == null || o2 == null ) {
				return false;
			}
			int count = o1.Count;
			int count2 = o2.Count;
			if( count != count2 ) {
				return false;
			}
			if( !typeof( T ).IsArray ) {
				// T is not array type.
				for( int i = 0; i < count; i++ ) {
					if( !object.Equals( o1[ i ], o2[ i ] ) ) {
						return false;
					}
				}
			} else {
				// count and count2 are equal at this point, so either bound works.
				for( int i = 0; i < count2; i++ ) {
					if( !equalsImpl( o1[ i ], o2[ i ], 10 ) ) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Arrays of rank 1 are compared element by element, recursing at most depth levels; once
		/// depth reaches 0, or for multi-dimensional arrays, comparison falls through to o1.Equals,
		/// which for arrays is reference equality. For example Equals(new[]{1,2}, new[]{1,2}) is
		/// true, but two equal arrays nested eleven levels deep compare as different.
		/// </summary>
		private static bool equalsImpl( object o1, object o2, int depth ) {
			if( o1 == o2 ) {
				return true;
			}
			if( o1 == null || o2 == null ) {
				return false;
			}
			if( depth > 0 ) {
				Array a1 = o1 as Array;
				if( a1 != null ) {
					if( a1.Rank != 1 ) {
						// Multiple Ranks are not supported...
					} else {
						Array a2 = o2 as Array;
						if( a2 == null ) {
							return false;
						}
						// The rank check below can never fail because a1 is rank 1 and equal
						// length was already required; only a rank-1 a2 of another shape would
						// pass the length check.
						if( a1.Length != a2.Length ) {
							return false;
						}
						if( a1.Rank != a2.Rank ) {
							return false;
						}
						for( int i = 0; i < a1.Length; i++ ) {
							if( !equalsImpl( a1.GetValue( i ), a2.GetValue( i ), depth - 1 ) ) {
								return false;
							}
						}
						return true;
					}
				}
			}
			if( o1.Equals( o2 ) ) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts the object.
		/// </summary>
		public static object Convert( object value, Type type ) {
			return Convert( value, type, null );
		}

		/// <summary>
		/// Converts the object.
		/// </summary>
		public static object Convert( object value, Type type, IFormatProvider provider ) {
			if( value == null ) {
				// Always null can be assigned...
				return null;
			}
			Type valueType = value.GetType();
			// Values already assignable are returned as is, so an int passed for an enum type is
			// not assignable and goes on to Enum.ToObject, while a string for object is returned
			// unchanged.
			if( type.IsAssignableFrom( valueType ) ) {
				return value;
			}
			if( type.IsEnum ) {
				if( value is byte ) {
					return Enum.ToObject( type, ( byte )value );
				}
				if( value is int ) {
					return Enum.ToObject( type, ( int )value );
				}
				if( value is short ) {
					return Enum.ToObject( type, ( short )value );
				}
				if( value is long ) {
					return Enum.ToObject( type, ( long )value );
				}
			}
			// DBNull is mapped to null only after the assignability check, so asking for object or
			// DBNull returns the DBNull itself.
			if( FrameworkBridge.IsDBNull( value ) ) {
				return null;
			}
			Type underlyingType = Nullable.GetUnderlyingType( type );
			if( underlyingType != null ) {
				// For a nullable target the underlying type is converted; the boxed result is
				// accepted as a value of T? by the cast in Convert<T>.
				if( underlyingType.IsAssignableFrom( valueType ) ) {
					return value;
				}
				return convertImpl( value, valueType, underlyingType, provider );
			}
			return convertImpl( value, valueType, type, provider );
		}

		private static object convertImpl( object src, Type srcType, Type dstType, IFormatProvider provider ) {
			if( dstType == typeof( DateTimeOffset ) ) {
				if( src is DateTime ) {
					return new DateTimeOffset( ( DateTime )src );
				}
				// Any other source is first converted to DateTime, and that DateTime's Kind
				// decides the offset the DateTimeOffset constructor applies.
				return new DateTimeOffset( RxTypeUtil.Convert<DateTime>( src ) );
			}
			if( dstType == typeof( DateTime ) ) {
				if( src is DateTimeOffset ) {
					// LocalDateTime converts to the machine's time zone, so the offset of the
					// source is lost and the result has Kind Local.
					return ( ( DateTimeOffset )src ).LocalDateTime;
				}
			} else {
				if( dstType.IsEnum ) {
					if( src is string ) {
						object o;
						// try caseful at first.
						if( tryParseEnum( dstType, ( string )src, false, out o ) ) {
							return o;
						}
						// try caseless.
						if( tryParseEnum( dstType, ( string )src, true, out o ) ) {
							return o;
						}
					}
					// Convert to base type.
					src = Convert( src, Enum.GetUnderlyingType( dstType ), provider );
					return Enum.ToObject( dstType, src );
				} else if( dstType == typeof( bool ) ) {
					string str = src as string;
					if( str != null ) {
						// Only "1" and "0" are handled here; other strings such as "True" go to
						// ChangeType, and trimmed integers like " 2 " are caught in the fallback
						// below.
						if( str.Equals( "1" , StringComparison.Ordinal) ) {
							return true;
						} else if( str.Equals( "0", StringComparison.Ordinal ) ) {
							return false;
						}
					} else {
						if( src is int ) {
							// Signed integers count as true only when positive, so -1 converts to
							// false, whereas unsigned types are true for any non-zero value.
							return ( int )src > 0;
						}
						if( src is short ) {
							return ( short )src > 0;
						}
						if( src is byte ) {
							return ( byte )src > 0;
						}
						if( src is long ) {
							return ( long )src > 0L;
						}
						if( src is sbyte ) {
							return ( sbyte )src > 0;
						}
						if( src is ushort ) {
							return ( ushort )src > 0;
						}
						if( src is uint ) {
							return ( uint )src != 0;
						}
						if( src is ulong ) {
							return ( ulong )src != 0;
						}
					}
				}
			}
			// The catch handles only two fallbacks, StringBuilder to string and integer text to
			// bool; every other failure rethrows the original ChangeType exception.
			try {
				return System.Convert.ChangeType( src, dstType, provider );
			} catch {
				if( dstType == typeof( string ) ) {
					if( src is StringBuilder ) {
						return src.ToString();
					}
				}
				if( dstType == typeof( bool ) ) {
					string str = src as string;
					if( str != null ) {
						str = str.Trim();
						int num;
						// int.TryParse here uses the current culture; any non-zero integer counts
						// as true, so "-1" gives true, unlike the negative int path above.
						if( int.TryParse( str, out num ) ) {
							return num != 0;
						}
					}
				}
				throw;
			}
		}
		
		/// <summary>
		/// Converts the object as specified type.
		/// </summary>
		public static T Convert<T>( this object value ) {
			return ( T )Convert( value, typeof( T ) );
		}

		/// <summary>
		/// Converts the object as specified type.
		/// </summary>
		public static T Convert<T>( object value, IFormatProvider provider ) {
			return ( T )Convert( value, typeof( T ), provider );
		}

		/// <summary>
		/// Tries to convert the object. If any exceptions occur during the conversion,
		/// this returns the specified default value.
		/// </summary>
		public static T TryConvert<T>( object value, T defaultValue ) {
			// A null value returns the default rather than null, so TryConvert<int?>(null, 5)
			// yields 5.
			if( value == null ) {
				return defaultValue;
			}
			try {
				return RxTypeUtil.Convert<T>( value );
			} catch {
				return defaultValue;
			}
		}

		/// <summary>
		/// Converts the <see cref="DateTime"/> instance as milliseconds.
		/// </summary>
		/// <seealso cref="DateTime.Ticks"/>
		public static long ToTicksInMillis( DateTime d ) {
			return d.Ticks / TimeSpan.TicksPerMillisecond;
		}
		
		/// <summary>
		/// Converts the <see cref="DateTime"/> instance as second.
		/// </summary>
		/// <seealso cref="DateTime.Ticks"/>
		public static long ToTicksInSecond( this DateTime d ) {
			return d.Ticks / TimeSpan.TicksPerSecond;
		}

		/// <summary>
		/// Ticks of the Unix epoch in UTC; subtracting it and dividing by 10000 ticks per
		/// millisecond yields epoch milliseconds, so 1970-01-02 UTC gives 86400000.
		/// </summary>
		private static readonly long JavaTimeStart = new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc ).Ticks;

		/// <summary>
		/// Converts the DateTime(UTC) into Java compatible long value.
		/// </summary>
		public static long ToJavaTime( this DateTime d ) {
			// ToUniversalTime treats an Unspecified Kind as local time, so the same clock reading
			// gives different results on machines in different zones.
			return ( d.ToUniversalTime().Ticks - JavaTimeStart ) / TimeSpan.TicksPerMillisecond;
		}
		
		/// <summary>
		/// Gets the value of the current UTC DateTime instance.
		/// </summary>
		public static long JavaTimeNow {
			get {
				return ( DateTime.UtcNow.Ticks - JavaTimeStart ) / TimeSpan.TicksPerMillisecond;
			}
		}


		/// <summary>
		/// Converts the Java time into DateTime instance.
		/// </summary>
		public static DateTime FromJavaTime( this long d ) {
			// Negative values give instants before 1970; values outside the DateTime range make
			// the constructor throw.
			return new DateTime( d * TimeSpan.TicksPerMillisecond + JavaTimeStart
				, DateTimeKind.Utc );
		}

		/// <summary>
		/// Truncates the date.  
		/// </summary>
		public static DateTime? Truncate( DateTime? d, DatePrecision precision ) {
			if( !d.HasValue ) {
				return null;
			}
			return Truncate( d.Value, precision );
		}

		/// <summary>
		/// Truncates the date.  
		/// </summary>
		public static DateTime Truncate( DateTime d, DatePrecision precision ) {
			// Any precision not listed in the switch returns the value unchanged.
			DateTime r = d;
			switch( precision ) {
			case DatePrecision.Millisecond:
				// Rebuilding from components drops the sub-millisecond ticks; 12:34:56.7899999
				// becomes 12:34:56.789 with the Kind kept.
				r = new DateTime( d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Millisecond, d.Kind );
				break;
			case DatePrecision.Second:
				r = new DateTime( d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Kind );
				break;
			case DatePrecision.Minute:
				r = new DateTime( d.Year, d.Month, d.Day, d.Hour, d.Minute, 0, d.Kind );
				break;
			case DatePrecision.Hour:
				r = new DateTime( d.Year, d.Month, d.Day, d.Hour, 0, 0, d.Kind );
				break;
			case DatePrecision.Day:
				r = new DateTime( d.Year, d.Month, d.Day, 0, 0, 0, d.Kind );
				break;
			case DatePrecision.Month:
				r = new DateTime( d.Year, d.Month, 1, 0, 0, 0, d.Kind );
				break;
			case DatePrecision.Year:
				r = new DateTime( d.Year, 1, 1, 0, 0, 0, d.Kind );
				break;
			}
			return r;
		}

		/// <summary>
		/// Truncates the date.  
		/// </summary>
		public static DateTimeOffset Truncate( DateTimeOffset d, DatePrecision precision ) {
			DateTimeOffset r = d;
			switch( precision ) {
			case DatePrecision.Millisecond:
				r = new DateTimeOffset( d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Millisecond,
					d.Offset );
				break;
			case DatePrecision.Second:
				r = new DateTimeOffset( d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second 
					, d.Offset );
				break;
			case DatePrecision.Minute:
				r = new DateTimeOffset( d.Year, d.Month, d.Day, d.Hour, d.Minute, 0, d.Offset );
				break;
			case DatePrecision.Hour:
				r = new DateTimeOffset( d.Year, d.Month, d.Day, d.Hour, 0, 0, d.Offset );
				break;
			case DatePrecision.Day:
				r = new DateTimeOffset( d.Year, d.Month, d.Day, 0, 0, 0, d.Offset );
				break;
			case DatePrecision.Month:
				r = new DateTimeOffset( d.Year, d.Month, 1, 0, 0, 0, d.Offset );
				break;
			case DatePrecision.Year:
				r = new DateTimeOffset( d.Year, 1, 1, 0, 0, 0, d.Offset );
				break;
			}
			return r;
		}

		/// <summary>
		/// Truncates the decimal value as specific scale. scale &lt; 0 to trunc the integer part.
		/// </summary>
		public static decimal Truncate( decimal d, int scale ) {
			// Decimal scaling by 10 is exact, so Truncate(1.2399m, 2) gives 1.23 and
			// Truncate(-1.2399m, 2) gives -1.23; a negative scale zeroes integer digits, so
			// Truncate(1234.5m, -2) gives 1200. Scaling up a value near decimal's maximum
			// overflows and throws.
			if( scale > 0 ) {
				// size up
				for( int i = 0; i < scale; i++ ) {
					d *= 10;
				}
				d = Decimal.Truncate( d );
				// size down
				for( int i = 0; i < scale; i++ ) {
					d /= 10;
				}
			} else if( scale < 0 ) {
				// size down
				scale = -scale;
				for( int i = 0; i < scale; i++ ) {
					d /= 10;
				}
				d = Decimal.Truncate( d );
				// size up
				for( int i = 0; i < scale; i++ ) {
					d *= 10;
				}
			} else {
				d = Decimal.Truncate( d );
			}
			return d;
		}

		/// <summary>
		/// Gets the digits of decimal part of the decimal value.
		/// </summary>
		public static int GetScale( decimal d ) {
			decimal tmp = d;
			int digits = 0;
			for( ;; ) {
				// Counts decimal places needed to reach a whole number, so 1.250m gives 2 because
				// trailing zeros are ignored; zero and integers give 0.
				if( Decimal.Truncate( tmp ) == tmp ) {
					break;
				}
				tmp *= 10;
				digits++;
			}
			return digits;
		}

		/// <summary>
		/// Gets the digits of the integer part of the decimal value.
		/// </summary>
		public static int GetIntegerPartDigits( decimal d ) {
			decimal tmp = d;
			int digits = 0;
			for( ;; ) {
				// Counts digits left of the point by dividing until the integer part is zero, so
				// 123.4m gives 3 and 0.5m gives 0.
				if( Decimal.Truncate( tmp ) == Decimal.Zero ) {
					break;
				}
				tmp /= 10;
				digits++;
			}
			return digits;
		}

		/// <summary>
		/// Disposes the specified object (if the object is null, just returns null).
		/// Any exceptions will be logged and suppressed.
		/// </summary>
		/// <returns>null</returns>
		public static T SafeDispose<T>( this T toDispose ) where T : IDisposable {
			// The cast to object lets the null check work for unconstrained generic T; value types
			// are never null and are always disposed.
			if( ( object )toDispose != null ) {
				try {
					toDispose.Dispose();
				} catch( Exception ex ) {
					Logging.LogUtil.Error( Logging.LoggerFactory.GetLogger( toDispose.GetType() ),
						ex, "Disposing {0} failed. {1}", toDispose, ex.Message );
				}
			}
			// Returning default lets callers write field = SafeDispose(field) to release and clear
			// in one statement.
			return default(T);
		}

		/// <summary>
		/// Cancels the specified object (if the object is null, just returns null).
		/// Any exceptions will be logged and suppressed.
		/// </summary>
		/// <returns>null</returns>
		public static T SafeCancel<T>( this T toCancel ) where T : ICancelable {
			if( ( object )toCancel != null ) {
				try {
					toCancel.Cancel();
				} catch( Exception ex ) {
					Logging.LogUtil.Error( Logging.LoggerFactory.GetLogger( toCancel.GetType() ),
						ex, "Canceling {0} failed. {1}", toCancel, ex.Message );
				}
			}
			return default(T);
		}

		/// <summary>
		/// Attempts to cancel the specified asynchronous operations (if the object is
		/// <c>null</c>, just returns null).
		/// </summary>
		/// <returns>Always <c>null</c>.</returns>
		public static T SafeCancelOrAbort<T>( this T toCancel )
			where T : IRxAsyncOperation {
			if( ( object )toCancel == null ) {
				return default( T );
			}
			// Completed operations are left alone; abort is only attempted when cancel did not
			// bring the operation to completion.
			if( toCancel.Status.IsCompleted() ) {
				return default( T );
			}
			try {
				toCancel.Cancel();
			} catch( Exception ex ) {
				Logging.LogUtil.Error( Logging.LoggerFactory.GetLogger( toCancel.GetType() ),
					ex, "Canceling {0} failed. {1}", toCancel, ex.Message );
			}
			if( toCancel.Status.IsCompleted() ) {
				return default( T );
			}
			// The direct cast throws InvalidCastException if the operation does not implement
			// IServiceProvider, and that exception is not caught here.
			var abort = ( ( IServiceProvider )toCancel ).GetService<Async.ISupportAbort>();
			if( abort != null ) {
				try {
					abort.Abort();
				} catch( Exception ex ) {
					Logging.LogUtil.Error( Logging.LoggerFactory.GetLogger( toCancel.GetType() ),
						ex, "Canceling {0} failed. {1}", toCancel, ex.Message );
				}
			}
			return default( T );
		}

		/// <summary>
		/// Cleanups up the specified object as either <see cref="IDisposable"/>
		/// or <see cref="ICancelable"/> object (if the object is null, just returns null).
		/// Any exceptions will be logged and suppressed. 
		/// </summary>
		/// <returns>null</returns>
		public static T CleanUp<T>( this T toDispose ) {
			if( ( object )toDispose == null ) {
				return default(T);
			}
			IDisposable d = toDispose as IDisposable;
			if( d != null ) {
				try {
					// Dispose is tried first; Cancel runs only when the object is not disposable
					// or its Dispose threw.
					d.Dispose();
					return default(T);
				} catch( Exception ex ) {
					Logging.LogUtil.Error( Logging.LoggerFactory.GetLogger( toDispose.GetType() ),
						ex, "Disposing {0} failed. {1}", toDispose, ex.Message );
				}
			}
			ICancelable c = toDispose as ICancelable;
			if( c != null ) {
				try {
					c.Cancel();
					return default(T);
				} catch( Exception ex ) {
					Logging.LogUtil.Error( Logging.LoggerFactory.GetLogger( toDispose.GetType() ),
						ex, "Canceling {0} failed. {1}", toDispose, ex.Message );
				}
			}
			return default(T);
		}

		/// <summary>
		/// Tries copy the specified property from src to dst. 
		/// </summary>
		/// <returns>true if the property is updated, otherwise false</returns>
		/// <exception cref="ArgumentException">The argument is not property get expression.</exception>
		public static bool TryCopy<T>( Expression<Func<T>> propGet, object dst ) {
			PropertyInfo prop = EnsureProperty( propGet );
			object srcValue = propGet.Compile().Invoke();
			// The values are compared with Equals, which compares array contents, so an equal
			// array is not assigned again and the method reports no change.
			object dstValue = prop.GetValue( dst, null );
			if( Equals( srcValue, dstValue ) ) {
				return false;
			}
			prop.SetValue( dst, srcValue, null );
			return true;
		}

		internal static PropertyInfo EnsureProperty<T>( Expression<Func<T>> propGet ) {
			MemberExpression me = propGet.Body as MemberExpression;
			if( me == null ) {
				throw new ArgumentException( "Expression should be ()=>PropertyName." + me );
			}
			PropertyInfo prop = me.Member as PropertyInfo;
			if( prop == null ) {
				throw new ArgumentException( "Expression should be ()=>PropertyName." + me );
			}
			return prop;
		}

		/// <summary>
		/// Gets the name of the property from the specified expression.
		/// </summary>
		/// <exception cref="ArgumentException">The argument is not property get expression.</exception>
		public static string PropertyName<T>( Expression<Func<T>> propGet ) {
			MemberExpression me = propGet.Body as MemberExpression;
			if( me == null ) {
				throw new ArgumentException( "Expression should be ()=>PropertyName." + me );
			}
			PropertyInfo prop = me.Member as PropertyInfo;
			if( prop == null ) {
				throw new ArgumentException( "Expression should be ()=>PropertyName." + me );
			}
			return prop.Name;
		}

		/// <summary>
		/// <para>Tries update the specified property with the specified value.</para>
		/// <para>This only works if the receiver object is delared in the same
		/// method(ie, anonymous class).</para>
		/// </summary>
		/// <returns>true if the property is updated, otherwise false</returns>
		/// <exception cref="ArgumentException">The argument is not property get expression.</exception>
		public static bool TryUpdate<T>( Expression<Func<T>> propGet, object value ) {
			MemberExpression me = propGet.Body as MemberExpression;
			if( me == null ) {
				throw new ArgumentException( "Expression should be ()=>PropertyName." + me );
			}
			PropertyInfo prop = me.Member as PropertyInfo;
			if( prop == null ) {
				throw new ArgumentException( "Expression should be ()=>PropertyName." + me );
			}
			
			// Expects a body of the form ()=>local.Property, where local is a captured variable
			// held as a field of the closure constant; any other shape throws
			// NullReferenceException or InvalidCastException instead of ArgumentException.
			MemberExpression fm = me.Expression as MemberExpression;
			ConstantExpression ce = ( ConstantExpression )fm.Expression;

			// Get target
			object target =
				ce.Value.GetType().GetField( fm.Member.Name, BindingFlags.Instance | BindingFlags.Public |
				BindingFlags.NonPublic ).GetValue( ce.Value );

			// The cast forces value to T; a value of another type throws InvalidCastException
			// before any assignment.
			if( Equals( ( T )propGet.Compile().Invoke(), value ) ) {
				return false;
			}
			prop.SetValue( target, value, null );
			return true;
		}

		/// <summary>
		/// Determines if the specified collection is <c>null</c> or empty.
		/// </summary>
		public static bool IsNullOrEmpty( ICollection collection ) {
			if( collection == null ) {
				return true;
			}
			return collection.Count == 0;
		}

		/// <summary>
		/// Determines if the specified collection is <c>null</c> or empty.
		/// </summary>
		public static bool IsNullOrEmpty<T>( this ICollection<T> collection ) {
			if( collection == null ) {
				return true;
			}
			return collection.Count == 0;
		}

		/// <summary>
		/// Determines if the specified list is <c>null</c> or empty.
		/// </summary>
		public static bool IsNullOrEmpty<T>( List<T> list ) {
			return IsNullOrEmpty( (ICollection<T>) list );
		}

		/// <summary>
		/// Determines if the specified array is <c>null</c> or empty.
		/// </summary>
		public static bool IsNullOrEmpty<T>( T[] array ) {
			if( array == null ) {
				return true;
			}
			return array.Length == 0;
		}

		/// <summary>
		/// Adds all specified elements to this collection instance.
		/// </summary>
		public static void AddAll<T>( this ICollection<T> list, IEnumerable<T> toAdd ) {
			if( toAdd == null ) {
				return;
			}
			// List<T>.AddRange is used when possible so the list grows at most once instead of per
			// item.
			List<T> l = list as List<T>;
			if( l != null ) {
				l.AddRange( toAdd );
			} else {
				foreach( T item in toAdd ) {
					list.Add( item );
				}
			}
		}

		/// <summary>
		/// Removes all specified elements to this collection instance.
		/// </summary>
		public static void RemoveAll<T>( this ICollection<T> list, ICollection<T> toRemove) {
			if( toRemove == null || toRemove.Count == 0 ) {
				return;
			}
			foreach( T item in toRemove ) {
				// Each call removes at most one matching occurrence; the loop stops early once the
				// list becomes empty.
				list.Remove( item );
				if( list.Count == 0 ) {
					break;
				}
			}
		}

		/// <summary>
		/// Creates new <see cref="InvalidOperationException"/> instance with detailed message
		/// about the specified property is not specified.
		/// </summary>
		public static Exception GetNoPropertyException( string propertyName ) {
			return new InvalidOperationException( "Please specify " + propertyName + " property." );
		}

		#region GetDetailMessage...

		/// <summary>
		/// Gets the details of the specified exception.
		/// </summary>
		public static string ToString( Exception exception ) {
			if( exception == null ) {
				return null;
			}
			StringBuilder sb = new StringBuilder();
			dumpError( exception, sb, string.Empty, 0 );
			return sb.ToString();
		}

		private static void dumpError( Exception e, StringBuilder sb, string indent, int depth ) {
			sb.Append( indent ).Append( "--- " ).Append( e.GetType().FullName ).Append( " ---" )
				.Append( Environment.NewLine );
			string message = e.Message;
			sb.Append( indent ).Append( string.IsNullOrEmpty( message ) ? string.Empty :
				message.TrimEnd() ).Append( Environment.NewLine );
			string stack = e.StackTrace;
			if( !string.IsNullOrEmpty( stack ) ) {
				// Splitting on newline and trimming removes the carriage return of Windows line
				// endings and any blank lines.
				foreach( string line in stack.Split( '\n' ) ) {
					string s = line.Trim();
					if( s.Length > 0 ) {
						sb.Append( indent ).Append( s ).Append( Environment.NewLine );
					}
				}
			}
			e = e.InnerException;
			if( e == null ) {
				return;
			}
			// Detail stack traces for 10 times at most.
			if( depth > 9 ) {
				return;
			}
			dumpError( e, sb, indent + "\t", depth + 1 );
		}
		#endregion GetDetailMessage...

		private class CancelableWrappwer : ICancelable {
			private readonly Func<bool> _func;

			public CancelableWrappwer( Func<bool> func ) {
				this._func = func;
			}

			public bool Cancel() {
				return _func();
			}
			public override string ToString() {
				return _func.ToString();
			}
		}

		/// <summary>
		/// Wraps the specified function as <see cref="ICancelable"/>.
		/// </summary>
		public static ICancelable AsCancelable( Func<bool> func ) {
			if( func == null ) {
				throw new ArgumentNullException( "func" );
			}
			return new CancelableWrappwer( func );
		}

		/// <summary>
		/// Copies the bytes from the source stream to specified
		/// destination stream. This flushes <paramref name="dst"/>
		/// stream, but closes neither <paramref name="dst"/> nor <paramref name="src"/>.
		/// </summary>
		/// <returns>The number of copied bytes.</returns>
		public static long CopyTo( Stream src, Stream dst ) {
			if( src == null ) {
				throw new ArgumentNullException( "src" );
			}
			if( dst == null ) {
				throw new ArgumentNullException( "dst" );
			}
			long copied = 0;
			byte[] buffer = new byte[ 4096 ];
			for( ; ; ) {
				int blockSize = src.Read( buffer, 0, buffer.Length );
				// Read returning 0 marks the end of the stream; a short read is not treated as the
				// end.
				if( blockSize <= 0 ) {
					break;
				}
				copied += blockSize;
				dst.Write( buffer, 0, blockSize );
			}
			// The destination is flushed even when nothing was copied, but neither stream is
			// closed, so the caller keeps ownership of both.
			dst.Flush();
			return copied;
		}

		/// <summary>
		/// Just wraps <see cref="IServiceProvider.GetService"/>.
		/// </summary>
		public static object GetService( IServiceProvider provider, Type type ) {
			if( provider == null ) {
				return null;
			}
			try {
				return provider.GetService( type );
			} catch( Exception e ) {
				// Errors from the provider are logged and reported as "not supported" by returning
				// null, so callers cannot tell failure from absence.
				Logging.LogUtil.Warn( Logging.LoggerFactory.GetLogger( typeof( RxTypeUtil ) ),
					e, "GetService with error?? type={0}, {1}", type, provider );
			}
			// Does not support.
			return null;
		}

		/// <summary>
		/// Gets the specified type of error from this object or its inner exceptions.
		/// </summary>
		public static T GetError<T>( this Exception error ) where T : Exception {
			if( error == null ) {
				return default( T );
			}
			// The walk stops after 50 exceptions, returning the default even if a matching one
			// lies deeper in the chain.
			for( int stack = 0; stack < 50; stack++ ) {
				T te = error as T;
				if( te != null ) {
					return te;
				}
				error = error.InnerException;
				if( error == null ) {
					break;
				}
			}
			return default( T );
		}
	}
}
