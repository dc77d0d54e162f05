/*
 * Extension methods on IDataContext that look up the registered table schema and property accessor
 * for an entity object, then hand both to the context's schema-based Load, Insert, Update,
 * IsModified and Delete. ensureSchema and ensureAccessor are the shared gate: a type or instance
 * without a registration is logged and rejected with ArgumentException before the context is
 * touched. Select fills the COLUMNS, WHERE and ORDER slots of a NativeSql template inside
 * ctx.Execute. It then maps each reader row into a new T through the static Load, converting
 * values with the dialect. The file also declares three DataException subclasses.
 */
using System;
using System.Linq;
using System.Text;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using System.Collections.Generic;
using Zalritia.Common.Data.Schema;
using System.Data;

namespace Zalritia.Common.Data
{
	/// <summary>
	/// Utility methods for the DataContext.
	/// </summary>
	public static class DataUtil
	{
		/// <summary>
		/// Written to by ensureSchema and ensureAccessor just before they throw, so a registration
		/// failure shows up in the log as well as in the exception.
		/// </summary>
		static readonly ILogger LOG = LoggerFactory.GetLogger( typeof(DataUtil) );
		/// <summary>
		/// Loads the entity specified by key-set.
		/// </summary>
		public static T Load<T>( this IDataContext ctx, params object[] keys ) where T : new()
		{
			// The schema is resolved from the type before any instance exists, so an unregistered
			// T throws without running its constructor.
			var schema = ensureSchema( typeof(T) );
			T obj = new T();
			var accessor = ensureAccessor( obj, schema );
			// The accessor wraps obj, so ctx.Load writes the loaded column values straight into
			// it; a false result returns default(T) (null for reference types) instead of
			// throwing.
			if ( ! ctx.Load( schema, accessor, keys ) )
				return default(T);
			return obj;
		}
		
		/// <exception cref="ArgumentNullException">instance is null.</exception>
		/// <exception cref="ArgumentException">instance of unknown class.</exception>
		/// <exception cref="DataException">failed to refresh instance.</exception>
		public static void Refresh( this IDataContext ctx, object instance )
		{
			var schema = ensureSchema( instance );
			var accessor = ensureAccessor( instance, schema );
			var keys = new List<object>();
			// Key values are collected in schema.KeyColumns order, which is the order ctx.Load
			// receives them in.
			foreach ( var keyCol in schema.KeyColumns )
			{
				object key;
				if ( ! accessor.TryGetValue( keyCol.Name, out key ) )
					throw new DataException( "Can't refresh "+schema.Name+", No value for "+keyCol.Name+"." );
				keys.Add( key );
			}
			// The same accessor is passed, so the row's values overwrite the properties of the
			// caller's own instance.
			if ( ! ctx.Load( schema, accessor, keys.ToArray() ) )
				throw new DataException( "Failed to refresh "+schema.Name+". No data for "+RxStringUtil.Join(keys,",")+"." );
		}
        
		/// <summary>
		/// Inserts the entity.
		/// </summary>
		public static void Insert( this IDataContext ctx, object obj )
		{
			ITableSchema sch = ensureSchema( obj );
			IPropertyAccessor accessor = ensureAccessor( obj, sch );
			ctx.Insert( sch, accessor );
		}

		public static void Update( this IDataContext ctx, object newValues, object orgValues, bool updateCheck )
		{
			// This overload always passes true for setAutoValues.
			Update( ctx, newValues, orgValues, updateCheck, true );
		}

		public static void Update( this IDataContext ctx, object newValues, object orgValues, bool updateCheck, bool setAutoValues )
		{
			// The schema comes from orgValues' type first and from newValues only as a fallback,
			// so the two objects may be of different types as long as each has an accessor.
			ITableSchema sch = TableSchemaRegistry.GetTable( orgValues.GetType() );
			if ( sch == null )
				sch = ensureSchema( newValues );
			ctx.Update( sch, ensureAccessor( newValues, sch ), ensureAccessor( orgValues, sch ), updateCheck, setAutoValues );
		}

		public static bool IsModified( this IDataContext ctx, object newValues, object orgValues, bool skipMissing )
		{
			ITableSchema sch = TableSchemaRegistry.GetTable( orgValues.GetType() );
			if ( sch == null )
				sch = ensureSchema( newValues );
			return ctx.IsModified( sch, ensureAccessor( newValues, sch ), ensureAccessor( orgValues, sch ), skipMissing );
		}

		public static void Delete( this IDataContext ctx, object obj, bool updateCheck )
		{
			ITableSchema sch = ensureSchema( obj );
			IPropertyAccessor accessor = ensureAccessor( obj, sch );
			ctx.Delete( sch, accessor, updateCheck );
		}

		/// <summary>
		/// ensureSchema is called only to fail early for an unregistered T, before any statement is
		/// executed.
		/// </summary>
		public static IList<T> Select<T>( this IDataContext ctx, NativeSql sql, ICriteria where, SortColumnCollection sorts )
			where T : new()
		{
			if ( sql == null )
				throw new ArgumentNullException( "sql" );
			ensureSchema( typeof(T) );

			return ctx.Execute<IList<T>>( (stmt, d) =>
			{
				var b = sql.CreateBuilder( stmt, d );
				// COLUMNS is replaced only when the template defines it, while WHERE and ORDER are
				// set whenever a value was given.
				if ( b.IsDefined("COLUMNS") )
					b.SetSql( "COLUMNS", SelectColumns<T>() );
				if ( where != null )
					b.SetSql( "WHERE", where );
				if ( sorts != null )
					b.SetSql( "ORDER", sorts );
				b.Build();

				// Runs the built statement and maps every row into a new T.
				return Load<T>( stmt, d );
			} );
		}

		/// <summary>
		/// Columns come from the accessor's property names on a fresh instance, while the alias
		/// overload below uses every column name in the schema.
		/// </summary>
		public static SelectColumns SelectColumns<T>()
			where T : new()
		{
			T obj = new T();
			ITableSchema schema = ensureSchema( obj );
			return new SelectColumns( schema, ensureAccessor( obj, schema ).PropertyNames );
		}

		public static SelectColumns SelectColumns<T>( string alias )
			where T : new()
		{
			var schema = ensureSchema( typeof(T) );
			return new SelectColumns( schema, schema.Columns.Select( c => c.Name ) ){ Alias = alias };
		}

		// -- in order to avoid refactor and backward compatibility

		/// <exception cref="ArgumentNullException">obj is null.</exception>
        /// <exception cref="ArgumentException">obj is not annotated entity object.</exception>
        private static ITableSchema ensureSchema( object obj )
        {
            return ensureSchema( obj.GetType() );
        }

        /// <exception cref="ArgumentException">type is not annotated entity class.</exception>
        private static ITableSchema ensureSchema( Type type )
        {
            ITableSchema schema = TableSchemaRegistry.GetTable( type );
            if ( schema == null )
            {
                LOG.Error( "No table defined in {0}.", type );
                throw new ArgumentException( "No table defiend in "+type );
            }
            return schema;
        }

		/// <exception cref="ArgumentNullException">obj is null.</exception>
        /// <exception cref="ArgumentException">
		/// No accessor for obj.
		/// </exception>
        private static IPropertyAccessor ensureAccessor( object obj, ITableSchema schema )
        {
            IPropertyAccessor accessor = TableSchemaRegistry.GetAccessor( obj );
            if ( accessor == null )
            {
                LOG.Error( "IPropertyAccessor of {1} for {0} table is not defined.", schema.Name, obj.GetType() );
                throw new ArgumentException( "IPropertyAccessor of "+obj.GetType()+" for "+schema.Name+" table is not defined." );
            }
            return accessor;
        }
        
		/// <summary>
		/// True only for the four string data types; every other DataType gives false.
		/// </summary>
		internal static bool IsString( DataType type )
		{
			bool b = false;
			switch ( type )
			{
				case DataType.AnsiString:
				case DataType.String:
				case DataType.AnsiStringFixedLength:
				case DataType.StringFixedLength:
					b = true;
					break;
			}
			return b;
		}

		// -- 

		public static IList<T> Load<T>( ISqlStatement statement, ISqlDialect dialect ) where T : new()
		{
			return Load<T>( statement, dialect, null );
		}

		/// <summary>
		/// Each reader column is matched to a schema column by name once, before any row is read,
		/// and that mapping is reused for every row.
		/// </summary>
		public static IList<T> Load<T>( ISqlStatement statement, ISqlDialect dialect, Action<T, IDataReader> postLoad ) where T : new()
		{
			using ( var reader = statement.ExecuteReader() )
			{
				var columns = TableSchemaRegistry.GetTable( typeof(T) ).Columns;

				IColumnSchema[] schemata = new IColumnSchema[ reader.FieldCount ];
				for( int i=0 ; i < schemata.Length ; ++i )
				{
					string s = reader.GetName( i );
					// A position whose lookup yields null is skipped for every row; for example,
					// with reader columns ID, NAME, EXTRA where only EXTRA finds no match,
					// schemata is [ID, NAME, null].
					schemata[i] = columns[s];
				}

				IList<T> list = new List<T>();
				// One buffer is reused across rows; GetValues overwrites it on each Read.
				object[] tmp = new object[ schemata.Length ];
				while ( reader.Read() )
				{
					T obj = new T();
					IPropertyAccessor accessor = TableSchemaRegistry.GetAccessor( obj );
					reader.GetValues( tmp );
					for ( int i=0 ; i < schemata.Length ; ++i )
					{
						IColumnSchema c = schemata[i];
						if ( c != null )
						{
                            var value = tmp[i];
							// The raw value is converted by the dialect according to the column's
							// DataType before it is set. The result of TrySetValue is ignored, so
							// a property that cannot be written is left at its constructor value.
							value = dialect.FromDbValue( value, c.DataType );
							accessor.TrySetValue( c.Name, value );
						}
					}
					// postLoad runs after the mapping while the reader is still on the current
					// row, so it can read extra columns for the same object.
					if ( postLoad != null )
						postLoad( obj, reader );
					list.Add( obj );
				}
				return list;
			}
		}

		// --------

		/// <summary>
		/// Dumps an managed entity as String. 
		/// </summary>
		public static string Dump( object entity )
		{
			// A null entity gives an empty string rather than an exception.
			if ( entity == null )
				return string.Empty;

			StringBuilder sb = new StringBuilder();
			IPropertyAccessor accessor = ensureAccessor( entity, ensureSchema(entity) );
			foreach ( string p in accessor.PropertyNames )
			{
				if ( sb.Length > 0 )
					sb.Append(',');
				// For properties Id=5 and Name=abc the result is "Id=[5],Name=[abc]"; a property
				// whose value cannot be read appends nothing between the brackets.
				sb.Append(p).Append( "=[" );
				object v;
				accessor.TryGetValue( p, out v );
				sb.Append( v );
				sb.Append(']');
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// Each of the three exception types has the same four constructors, the protected one being
	/// the serialization constructor.
	/// </summary>
	[ Serializable ]
	public class DbCorruptedException : DataException
	{
		public DbCorruptedException()
			: base()
		{
		}

		public DbCorruptedException( string message )
			: base( message )
		{
		}

		public DbCorruptedException( string message, Exception innerException )
			: base( message, innerException )
		{
		}

		protected DbCorruptedException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context )
			: base( info, context )
		{
		}
	}

	[ Serializable ]
	public class LockTimeoutException : DataException
	{
		public LockTimeoutException()
			: base()
		{
		}

		public LockTimeoutException( string message )
			: base( message )
		{
		}

		public LockTimeoutException( string message, Exception innerException )
			: base( message, innerException )
		{
		}

		protected LockTimeoutException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context )
			: base( info, context )
		{
		}
	}

	[ Serializable ]
	public class NoDataException : DataException
	{
		public NoDataException()
			: base()
		{
		}

		public NoDataException( string message )
			: base( message )
		{
		}

		public NoDataException( string message, Exception innerException )
			: base( message, innerException )
		{
		}

		protected NoDataException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context )
			: base( info, context )
		{
		}
	}
}
