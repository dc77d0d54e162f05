/*
 * Builds and caches table schemas for types. It reads DbTable/DbColumn attributes, or
 * DbTableRef/DbColumnRef attributes that borrow columns from another attributed type. EnsureTable
 * checks the cache, tries the direct DbTable route, then falls back to the reference route, which
 * resolves the referenced type recursively with a shrinking depth budget. Each schema keeps its
 * columns in ColumnCollection instances that map column names to reflected properties, and
 * GetAccessor returns an object that reads and writes an instance's properties by column name. The
 * cache dictionary is the only shared state; it is locked around lookups and stores but not while
 * a schema is being built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using System.Reflection;

namespace Zalritia.Common.Data.Impl {
    public class AttributeTableSchemaRegistry : ITableSchemaRegistry {
        /// <summary>
        /// Cache of built schemas keyed by the CLR type; every access locks on this dictionary
        /// itself.
        /// </summary>
        private IDictionary<Type, TableSchema> _tables = new Dictionary<Type, TableSchema>();

        public ITableSchema GetTable(Type type) {
            if (type == null) {
                throw new ArgumentNullException("type");
            }

            // The depth of 5 limits how many DbTableRef hops may be followed before a type with a
            // direct DbTable attribute must be reached.
            return EnsureTable(type, 5);
        }

        public IPropertyAccessor GetAccessor(Object instance) {
            if (instance == null) {
                throw new ArgumentNullException("instance");
            }

            // The cast holds because every Columns collection is created by TableSchema as a
            // ColumnCollection.
            return ((ColumnCollection)EnsureTable(instance.GetType(), 5).Columns).GetAccessor(instance);            
        }

        public ITablePropertyMapper GetPropertyMapper(Type type) {
            // Unlike GetTable there is no null check here, so a null type reaches the dictionary
            // lookup inside EnsureTable.
            return EnsureTable(type, 5);
        }

        /// <summary>
        /// Returns the cached schema or builds one. The lock is released during the build, so two
        /// threads can build the same type at once; the later store replaces the earlier one in the
        /// cache.
        /// </summary>
        protected TableSchema EnsureTable(Type type, int depth) {
            TableSchema       table;

            lock (_tables) {
                if (_tables.TryGetValue(type, out table)) {
                    return table;
                }
            }

            table = InspectDbTableAttribute(type, table);
            // A type carrying both attributes is built from DbTable only; the reference route runs
            // only when that returns null.
            table = (table != null) ? table : InspectDbTableRefAttribute(type, depth, table);

            if (table != null) {
                lock (_tables) {
                    _tables[type] = table;
                    return table;
                }
            }

            // Also reached when the depth budget runs out or a reference chain loops back on
            // itself, because the exhausted reference route returns null.
            throw new ArgumentException("No DbTable nor DbTableRef attribute in " + type.FullName);
        }

        private TableSchema InspectDbTableRefAttribute(Type type, int depth, TableSchema table) {
            // Example: a GetTable call starts at 5, so the referenced type is inspected at 4, the
            // next at 3, and so on; a type reached at 0 can succeed only through its own DbTable
            // attribute.
            if (depth <= 0) {
                return null;
            }

            var refAttr = Attribute.GetCustomAttribute(type, typeof(DbTableRefAttribute), true) as DbTableRefAttribute;
            
            if (refAttr == null) {
                return null;
            }

            // When the referenced type cannot be resolved, EnsureTable throws rather than
            // returning null, so that exception propagates out of this call.
            var refTable = EnsureTable(refAttr.RefTable, depth - 1);

            if (refTable == null) {
                return null;
            }

            // The new schema takes the referenced table's name, so both types map to the same
            // table.
            table = new TableSchema(refTable.Name);

            foreach (var property in type.GetProperties()) {
                var columnRefAttr = Attribute.GetCustomAttribute(property, typeof(DbColumnRefAttribute), true) as DbColumnRefAttribute;

                if (columnRefAttr != null) {
                    try {
                        // The name indexer returns null for an unknown column, which the next
                        // check turns into an error.
                        var refColumn = (ColumnSchema)refTable.Columns[columnRefAttr.Name];

                        if (refColumn == null) {
                            throw new InvalidOperationException("The referenced column " + columnRefAttr.Name + " isn't in " + refTable.Name);
                        }

                        // The referenced ColumnSchema instance itself is added, so Unique,
                        // RowVersion and the other flags come from the referenced column.
                        table.Add(refColumn, property);
                    } catch (Exception e) {
                        throw new InvalidOperationException("Failed to add column " + columnRefAttr.Name + "in " + table.Name + "(" + type.FullName + "). cause=" + e.Message, e);
                    }
                }
            }

            // Types marked as a view may reference no key column; every other referencing type
            // needs at least one.
            if (!refAttr.View && table.KeyColumns.Count == 0) {
                throw new InvalidOperationException("The key column must exist in " + table.Name + "(" + type.FullName + ")");
            }

            // Freeze is not called on this path, so property lookups on this schema stay
            // case-sensitive.
            return table;
        }

        private static TableSchema InspectDbTableAttribute(Type type, TableSchema table) {
            // Passing true also finds the attribute when it is declared on a base class.
            var tableAttr = Attribute.GetCustomAttribute(type, typeof(DbTableAttribute), true) as DbTableAttribute;

            if (tableAttr == null) {
                return null;
            }

            table = new TableSchema(tableAttr.Name);

            foreach (var property in type.GetProperties()) {
                var columnAttr = Attribute.GetCustomAttribute(property, typeof(DbColumnAttribute), true) as DbColumnAttribute;
                
                if (columnAttr != null) {
                    try {
                        var column = new ColumnSchema(columnAttr);
                        table.Add(column, property);
                    } catch (Exception e) {
                        throw new InvalidOperationException("Failed to initialize column " + columnAttr.Name + " in " + tableAttr.Name + "(" + type.FullName + ")." + e.Message, e);
                    }
                }
            }

            // Each directly mapped type must declare a Unique column, which Add records as its
            // key.
            if (table.KeyColumns.Count == 0) {
                throw new InvalidOperationException("The key column must exist in " + tableAttr.Name + "(" + type.FullName + ")");
            }

            // Freeze also tries to make property-name lookups case-insensitive.
            table.Freeze();
            return table;
        }

        [Serializable]
        protected class TableSchema : ITableSchema, ITablePropertyMapper {
            /// <summary>
            /// Once set, Add throws.
            /// </summary>
            private bool _frozen;
            private ColumnCollection _columns = new ColumnCollection();
            private ColumnCollection _keyColumns = new ColumnCollection();
            private ColumnCollection _rowVersionColumns = new ColumnCollection();
            /// <summary>
            /// Property-name to column-name map; it is case-sensitive until Freeze may replace it.
            /// </summary>
            private IDictionary<String, String> _propertyToColumn = new Dictionary<String, String>();
            /// <summary>
            /// Same entries compared without case; Freeze uses it to decide the final lookup mode
            /// and then drops it.
            /// </summary>
            private IDictionary<String, String> _propertyToColumnNoCase = new Dictionary<String, String>(StringComparer.InvariantCultureIgnoreCase);

            public TableSchema(string name) {
                if (String.IsNullOrEmpty(name)) {
                    throw new ArgumentNullException("TableSchema.Name");
                }

                Name = name;
            }

            public String Name {
                get;
                private set;
            }

            public override string ToString() {
                return Name;
            }

            public IColumnCollection Columns {
                get { return _columns; }
            }

            public IColumnCollection KeyColumns {
                get { return _keyColumns; }
            }

            public IColumnCollection RowVersionColumns {
                get { return _rowVersionColumns; }
            }

            public void Add(ColumnSchema column, PropertyInfo property) {
                if (_frozen) {
                    throw new InvalidOperationException("frozen");
                }

                if (column == null) {
                    throw new ArgumentNullException("column");
                }

                if (property == null) {
                    throw new ArgumentNullException("property");
                }

                // At most one Unique column per table: a second one throws and names both columns.
                if (column.Unique && _keyColumns.Count > 0) {
                    throw new ArgumentException("Duplicate key constraints in " + Name + ". keys=" + _keyColumns[0].Name + "," + column.Name);
                }

                // The name maps are updated before the duplicate-column check inside _columns.Add.
                _propertyToColumn[property.Name] = column.Name;
                _propertyToColumnNoCase[property.Name] = column.Name;
                // Throws if a column with this name is already present.
                _columns.Add(column, property);

                if (column.Unique) {
                    _keyColumns.Add(column, property);
                }

                if (column.RowVersion) {
                    _rowVersionColumns.Add(column, property);
                }
            }

            internal void Freeze() {
                _frozen = true;

                // The counts differ only when two property names differ just by case, for example
                // "Id" and "ID" give 2 and 1. The case-sensitive map is then kept; otherwise
                // lookups become case-insensitive.
                if (_propertyToColumn.Count == _propertyToColumnNoCase.Count) {
                    _propertyToColumn = _propertyToColumnNoCase;
                }

                _propertyToColumnNoCase = null;
            }

            public String ColumnNameByProperty(String property) {
                if (property == null) {
                    return null;
                }

                String column;
                // Returns null both for a null name and for a property with no mapped column.
                if (!_propertyToColumn.TryGetValue(property, out column)) {
                    return null;
                }

                return column;
            }
        }

        [Serializable]
        protected class ColumnSchema : IColumnSchema {

            /// <summary>
            /// Copies the attribute's settings and, when a ValueGenerator type is given, creates
            /// one instance of it for this column.
            /// </summary>
            public ColumnSchema(DbColumnAttribute config) {
                if (String.IsNullOrEmpty(config.Name)) {
                    throw new ArgumentNullException("DbColumnAttribute.Name");
                }

                Name = config.Name;
                Unique = config.Unique;
                DataType = config.DataType;
                Nullable = config.Nullable;
                AutoIncrement = config.AutoIncrement;
                RowVersion = config.RowVersion;
                var dataType = config.ValueGenerator;

                if (dataType != null) {
                    // The generator type must implement IAutoValueGenerator.
                    if (!typeof(IAutoValueGenerator).IsAssignableFrom(dataType)) {
                        throw new ArgumentException("Invalid ValueGenerator. type=" + dataType.FullName + ", column=" + config.Name);
                    }

                    try {
                        // Needs a public parameterless constructor; when there is none,
                        // GetConstructor yields null, and the failing Invoke lands in the catch
                        // below.
                        ValueGenerator = (IAutoValueGenerator)dataType.GetConstructor(Type.EmptyTypes).Invoke(null);
                    } catch (Exception e) {
                        throw new ArgumentException("Failed to instatiate ValueGenerator. type=" + dataType.FullName + ", column=" + config.Name + ", cause=" + e.Message, e);
                    }
                }
            }

            public bool Unique {
                get; set;
            }

            public bool RowVersion {
                get; set;
            }

            public String Name {
                get;
                private set;
            }

            public DataType DataType {
                get;
                private set;
            }

            public bool Nullable {
                get;
                private set;
            }

            public bool AutoIncrement {
                get;
                private set;
            }

            public IAutoValueGenerator ValueGenerator {
                get;
                private set;
            }

            /// <summary>
            /// Auto-increment columns and columns with a value generator count as read-only.
            /// </summary>
            public bool IsReadOnly {
                get {
                    return AutoIncrement || ValueGenerator != null;
                }
            }

            public override string ToString() {
                return Name;
            }
        }

        [Serializable]
        protected class ColumnCollection : IColumnCollection {
            private bool         _frozen;
            /// <summary>
            /// Entries in the order they were added; this list gives index access and enumeration
            /// order.
            /// </summary>
            private List<Entry>  _columns = new List<Entry>();
            /// <summary>
            /// The same entries keyed by column name (case-sensitive), used for name lookups and
            /// duplicate detection.
            /// </summary>
            private IDictionary<String, Entry> _columnMap = new Dictionary<String, Entry>();

            [Serializable]
            private class Entry {
                /// <summary>
                /// Property capabilities are captured once when the entry is created.
                /// </summary>
                public readonly bool     CanWrite;
                public readonly bool     CanRead;
                public readonly Type     PropertyType;
                public readonly ColumnSchema Schema;
                private PropertyInfo _property;

                public Entry(ColumnSchema schema, PropertyInfo property) {
                    Schema = schema;
                    _property = property;
                    CanWrite = property.CanWrite;
                    CanRead = property.CanRead;
                    PropertyType = property.PropertyType;
                }

                public object GetValue(object instance) {
                    return _property.GetValue(instance, null);
                }

                public void SetValue(object instance, object value) {
                    _property.SetValue(instance, value, null);
                }
            }

            [Serializable]
            private class Accessor : IPropertyAccessor {
                private Object   _instance;
                private ColumnCollection _owner;

                public Accessor(ColumnCollection owner, Object instance) {
                    _owner = owner;
                    _instance = instance;
                }

                public bool TryGetValue(string name, out object value) {
                    Entry entry;

                    // Fails for an unknown column name or a property without a getter; names are
                    // column names, not property names.
                    if (!_owner._columnMap.TryGetValue(name, out entry) || !entry.CanRead) {
                        value = null;
                        return false;
                    }

                    value = entry.GetValue(_instance);
                    return true;
                }

                public bool TrySetValue(string name, object value) {
                    Entry entry;

                    if (!_owner._columnMap.TryGetValue(name, out entry) || !entry.CanWrite) {
                        return false;
                    }

                    // The incoming value is first passed through RxTypeUtil.Convert with the
                    // property's type, then assigned through reflection.
                    entry.SetValue(_instance, RxTypeUtil.Convert(value, entry.PropertyType));
                    return true;
                }

                public IEnumerable<string> PropertyNames {
                    // Lists column names, which may differ from the property names.
                    get { return _owner.ColumnNames; }
                }
            }

            public void Add(ColumnSchema column, PropertyInfo property) {
                if (_frozen) {
                    throw new InvalidOperationException("frozen");
                }

                if (column == null) {
                    throw new ArgumentNullException("column");
                }

                if (property == null) {
                    throw new ArgumentNullException("property");
                }

                // Column names must be unique within one collection; the duplicate throws before
                // anything is stored.
                if (_columnMap.ContainsKey(column.Name)) {
                    throw new ArgumentException("Duplicate column specified. column=" + column.Name);
                }

                var entry = new Entry(column, property);

                _columns.Add(entry);
                _columnMap.Add(column.Name, entry);
            }

            internal void Freeze() {
                _frozen = true;
                // Freezing also shrinks the list's spare capacity.
                _columns.TrimExcess();
            }

            public int Count {
                get { return _columns.Count; }
            }

            public IColumnSchema this[int index] {
                get {
                    return _columns[index].Schema;
                }
            }

            public IColumnSchema this[String name] {
                get {
                    Entry entry;

                    // Unknown names give null instead of throwing.
                    if (!_columnMap.TryGetValue(name, out entry)) {
                        return null;
                    }
                    
                    return entry.Schema;
                }
            }

            public IEnumerable<String> ColumnNames {
                // Key order comes from the dictionary, not from the order of Add calls.
                get { return _columnMap.Keys; }
            }

            public IEnumerator<IColumnSchema> GetEnumerator() {
                // Enumerates in the order the columns were added.
                return _columns.Select((e) => (IColumnSchema)e.Schema).GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }

            public IPropertyAccessor GetAccessor(Object instance) {
                if (instance == null) {
                    throw new ArgumentNullException("instance");
                }

                return new Accessor(this, instance);
            }
        }
    }

}
