/*
 * Attributes that map classes to tables and properties to columns, and three generators that
 * supply the current local time on insert, on update, or on both. The attribute constructors
 * reject a null name with ArgumentNullException; the name-based ones also reject an empty name.
 * The generators return DateTime.Now or null according to their role.
 */
using System;
using System.ComponentModel;

namespace Zalritia.Common.Data.Schema
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class DbColumnAttribute : Attribute
	{
		public DbColumnAttribute(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			Name = name;
			// These defaults match the DefaultValue attributes on the properties below, so both
			// must be changed together.
			DataType = DataType.AnsiString;
			Unique = false;
			Nullable = true;
			AutoIncrement = false;
			RowVersion = false;
		}

		public DbColumnAttribute(string name, DataType dataType)
			: this(name)
		{
			DataType = dataType;
		}

		[DefaultValue(DataType.AnsiString)]
		public DataType DataType { get; set; }

		public string Name { get; set; }

		[DefaultValue(false)]
		public bool Unique { get; set; }

		[DefaultValue(true)]
		public bool Nullable { get; set; }

		[DefaultValue(false)]
		public bool AutoIncrement { get; set; }

		[DefaultValue(false)]
		public bool RowVersion { get; set; }

		public Type ValueGenerator { get; set; }
	}

	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class DbColumnRefAttribute : Attribute
	{
		public DbColumnRefAttribute(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			Name = name;
		}

		public string Name { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class DbTableAttribute : Attribute
	{
		public DbTableAttribute(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			Name = name;
		}

		public string Name { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class DbTableRefAttribute : Attribute
	{
		public DbTableRefAttribute(Type refTable, bool view)
		{
			if (refTable == null)
			{
				throw new ArgumentNullException("refTable");
			}
			RefTable = refTable;
			View = view;
		}

		public Type RefTable { get; private set; }

		public bool View { get; private set; }
	}

	/// <summary>
	/// Returns the current local time for both inserts and updates.
	/// </summary>
	public class NowAlways : IAutoValueGenerator
	{
		public object GetInsertValue()
		{
			return DateTime.Now;
		}

		public object GetUpdateValue(object orgValue)
		{
			return DateTime.Now;
		}


		public object GetUpdateValue()
		{
			return DateTime.Now;
		}
	}

	/// <summary>
	/// Returns the current local time only on insert; both update overloads return null.
	/// </summary>
	public class NowOnInsert : IAutoValueGenerator
	{
		public object GetInsertValue()
		{
			return DateTime.Now;
		}

		public object GetUpdateValue(object orgValue)
		{
			return null;
		}

		public object GetUpdateValue()
		{
			return null;
		}
	}

	/// <summary>
	/// Returns null on insert and the current local time from both update overloads.
	/// </summary>
	public class NowOnUpdate : IAutoValueGenerator
	{
		public object GetInsertValue()
		{
			return null;
		}

		public object GetUpdateValue(object orgValue)
		{
			return DateTime.Now;
		}

		public object GetUpdateValue()
		{
			return DateTime.Now;
		}
	}
}
