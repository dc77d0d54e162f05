using System;
using System.Reflection;
using System.Resources;
using System.Security.Permissions;

namespace Zalritia.Common.Globalization.Impl
{
	public class ResourceBundleFactory	: IResourceBundleFactory
	{
		#region IResourceBundleFactory member

		public IResourceBundle FromManager( ResourceManager manager )
		{
			return new ResourceManagerBundle( manager );
		}

		public IResourceBundle FromType( Type type )
		{
			return new ResourceManagerBundle( managerFromType( type ) );
		}

		/// <summary>
		/// Walks up the base types and returns the first static ResourceManager property that
		/// actually holds a ResourceManager. It throws ArgumentException if none is found before
		/// object.
		/// </summary>
		private static ResourceManager managerFromType( Type type )
		{
			Type t = type;
			// The permission is asserted so that non-public ResourceManager properties, such
			// as those in generated resource classes, can be read under restricted
			// permissions.
			// It is asserted once, before the loop, as a frame holds one assert.
			new ReflectionPermission( ReflectionPermissionFlag.MemberAccess ).Assert();
			do
			{
				PropertyInfo propInfo = t.GetProperty( "ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic );
				if ( propInfo != null )
				{
					object value = propInfo.GetValue( null, null );
					ResourceManager manager = value as ResourceManager;
					if ( manager != null )
						return manager;
				}
				t = t.BaseType;
			}
			while ( t != typeof(object) && t != null );

			throw new ArgumentException( "No ResourceManager property in " + type.Name );
		}

		#endregion

		protected class ResourceManagerBundle	: IResourceBundle
		{
			readonly ResourceManager _manager;

			/// <summary>
			/// A null manager is accepted here and only fails later, in GetString.
			/// </summary>
			public ResourceManagerBundle( ResourceManager manager )
			{
				_manager = manager;
			}

			public string GetString( string key )
			{
				return _manager.GetString( key );
			}
		}
	}
}
