using System;
using System.Collections;
using System.Data;
using System.Linq;

namespace PeachEntityFramework.ContextGenerator
{
    /// <summary>
    /// Convertor class handles conversion between database data types and .NET framework (CTS) data types.
    /// </summary>
    public static class TypeConvertor
    {
        #region Private Types
        /// <summary>
        /// Defines the mapping between the SqlDbType enumerator, the DbType enumerator,
        /// and an actual Type.
        /// </summary>
        private struct DbTypeMapEntry
        {
            /// <summary>
            /// The .NET Framework type.
            /// </summary>
            public Type Type;

            /// <summary>
            /// The data provider-independent type.
            /// </summary>
            public DbType DbType;

            /// <summary>
            /// The SQL Server-specific type.
            /// </summary>
            public SqlDbType SqlDbType;

            /// <summary>
            /// Constructs a new DbTypeMapEntry instance.
            /// </summary>
            public DbTypeMapEntry(Type type, DbType dbType, SqlDbType sqlDbType)
            {
                Type = type;
                DbType = dbType;
                SqlDbType = sqlDbType;
            }
        }
        #endregion

        #region Private Static Fields
        /// <summary>
        /// List of DbTypeMap objects.
        /// </summary>
        private static readonly ArrayList _DbTypeList = new ArrayList();

        /// <summary>
        /// Constructor. Initializes the local ArrayList with the DbTypeMapEntry objects.
        /// </summary>
        static TypeConvertor()
        {
            // Lookups return the first matching entry, so the order here decides every many-to-one
            // mapping. A new entry must go after any existing entry it should not override.
            var a = new DbTypeMapEntry(typeof(bool), DbType.Boolean, SqlDbType.Bit);
            _DbTypeList.Add(a);

            // This is the first DateTime entry, so typeof(DateTime) maps to DbType.DateTime2 and
            // SqlDbType.DateTime2. DbType.DateTime reaches the next entry and gives
            // SqlDbType.DateTime.
            a = new DbTypeMapEntry(typeof(DateTime), DbType.DateTime2, SqlDbType.DateTime2);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(DateTime), DbType.DateTime, SqlDbType.DateTime);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(DateTime), DbType.DateTime2, SqlDbType.DateTime2);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(DateTime), DbType.DateTime, SqlDbType.SmallDateTime);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(DateTime), DbType.Date, SqlDbType.Date);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(byte), DbType.Byte, SqlDbType.TinyInt);
            _DbTypeList.Add(a);
            // Image comes before VarBinary and Binary, so typeof(byte[]) and DbType.Binary both
            // map to SqlDbType.Image.
            a = new DbTypeMapEntry(typeof(byte[]), DbType.Binary, SqlDbType.Image);
            _DbTypeList.Add(a);
            // Xml columns come out as DataTable, and only the exact DataTable type maps back to
            // Xml.
            a = new DbTypeMapEntry(typeof(DataTable), DbType.Xml, SqlDbType.Xml);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(decimal), DbType.Decimal, SqlDbType.Decimal);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(decimal), DbType.Decimal, SqlDbType.Money);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(double), DbType.Double, SqlDbType.Float);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(Guid), DbType.Guid, SqlDbType.UniqueIdentifier);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(short), DbType.Int16, SqlDbType.SmallInt);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(int), DbType.Int32, SqlDbType.Int);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(long), DbType.Int64, SqlDbType.BigInt);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(object), DbType.Object, SqlDbType.Variant);
            _DbTypeList.Add(a);

            // VarChar is the first string entry, so typeof(string) maps to DbType.AnsiString and
            // SqlDbType.VarChar. DbType.String reaches NVarChar below.
            a = new DbTypeMapEntry(typeof(string), DbType.AnsiString, SqlDbType.VarChar);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(string), DbType.String, SqlDbType.NVarChar);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(string), DbType.AnsiString, SqlDbType.Text);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(string), DbType.String, SqlDbType.NText);
            _DbTypeList.Add(a);

            a = new DbTypeMapEntry(typeof(TimeSpan), DbType.Time, SqlDbType.Time);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(byte[]), DbType.Binary, SqlDbType.VarBinary);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(byte[]), DbType.Binary, SqlDbType.Binary);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(double), DbType.Double, SqlDbType.Real);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(string), DbType.String, SqlDbType.NChar);
            _DbTypeList.Add(a);
            a = new DbTypeMapEntry(typeof(string), DbType.AnsiString, SqlDbType.Char);
            _DbTypeList.Add(a);
            // A timestamp is a row version: eight bytes, not a date.
            a = new DbTypeMapEntry(typeof(byte[]), DbType.Binary, SqlDbType.Timestamp);
            _DbTypeList.Add(a);

        }
        #endregion

        #region Public Static Methods
        /// <summary>
        /// Convert from the database DbType to the appropriate .NET Framework Type.
        /// </summary>
        /// <param name="dbType">The database type for conversion.</param>
        public static Type ToNetType(DbType dbType) => Find(dbType).Type;

        /// <summary>
        /// Mappings do not round-trip: a SmallDateTime column gives DateTime, and DateTime converts
        /// back to DateTime2. Timestamp columns become byte[] and Money becomes decimal.
        /// </summary>
        public static Type ToNetType(SqlDbType sqlDbType, string tableName) => Find(sqlDbType, tableName).Type;

        /// <summary>
        /// Converts .NET Framework data types to database data types.
        /// </summary>
        /// <param name="type">CTS data type</param>
        /// <returns>The DbType data type.</returns>
        public static DbType ToDbType(Type type) => Find(type).DbType;

        /// <summary>
        /// Converts SqlDbType type to DbType type.
        /// </summary>
        /// <param name="sqlDbType">The SQL type for conversion.</param>
        /// <param name="tableName">The table name used in the error message.</param>
        public static DbType ToDbType(SqlDbType sqlDbType, string tableName) => Find(sqlDbType, tableName).DbType;

        /// <summary>
        /// Converts .NET Framework type to SqlDbType type.
        /// </summary>
        /// <param name="type">The type for conversion.</param>
        public static SqlDbType ToSqlDbType(Type type) => Find(type).SqlDbType;

        /// <summary>
        /// Converts .NET Framework type to the name of its SqlDbType type.
        /// </summary>
        /// <param name="type">The type for conversion.</param>
        public static string ToSqlDbTypeString(Type type)
        {
            var result = Find(type);
            // The enum member name serves as the SQL type text, with its casing kept, for example
            // "DateTime2".
            var sqlType = result.SqlDbType.ToString();

            // Only strings get a length, and it is always MAX. typeof(string) gives
            // "VarChar(MAX)", while typeof(byte[]) gives plain "Image" and typeof(decimal) gives
            // plain "Decimal" with no precision.
            if (result.Type == typeof(string))
            {
                sqlType += @"(MAX)";
            }
            return sqlType;
        }

        /// <summary>
        /// Converts DbType type to SqlDbType type.
        /// </summary>
        /// <param name="dbType">The type for conversion.</param>
        public static SqlDbType ToSqlDbType(DbType dbType) => Find(dbType).SqlDbType;
        #endregion

        #region Private Methods
        /// <summary>
        /// Searches the list of all type mappings for a particular entry given the .NET Type.
        /// </summary>
        /// <param name="type">One of the CTS data types.</param>
        /// <returns>A DbTyleMapEntry member.</returns>
        private static DbTypeMapEntry Find(Type type)
        {
            // Entries are structs and cannot be null, so the match is held boxed in an object to
            // tell "not found" apart from a found entry.
            object retObj = null;

            // type must not be null, because this first member access would throw
            // NullReferenceException. int? and an int-backed enum both reduce to int here and map
            // like int.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                type = Nullable.GetUnderlyingType(type);
            }
            // An enum whose underlying type has no entry, such as uint or sbyte, reaches the check
            // below and throws.
            if (type.IsEnum)
            {
                type = type.GetEnumUnderlyingType();
            }

            // Matching is on the exact Type, not on assignability, so a subclass of DataTable or
            // any other unlisted type throws.
            foreach (DbTypeMapEntry entry in _DbTypeList.Cast<DbTypeMapEntry>().Where(entry => entry.Type == type))
            {
                retObj = entry;
                break;
            }
            if (retObj == null)
            {
                throw new ApplicationException("Referenced an unsupported Type" + type.Name);
            }

            return (DbTypeMapEntry)retObj;
        }

        /// <summary>
        /// Searches the list of all type mappings for a particular entry given the DbType.
        /// </summary>
        /// <param name="dbType">One of the DbType enumerators.</param>
        /// <returns>A DbTyleMapEntry member.</returns>
        private static DbTypeMapEntry Find(DbType dbType)
        {
            object retObj = null;

            // A DbType with no entry, such as DbType.Currency or DbType.DateTimeOffset, throws and
            // gets no fallback.
            foreach (DbTypeMapEntry entry in _DbTypeList.Cast<DbTypeMapEntry>().Where(entry => entry.DbType == dbType))
            {
                retObj = entry;
                break;
            }
            if (retObj == null)
            {
                throw new ApplicationException("Referenced an unsupported DbType:" + dbType.ToString());
            }

            return (DbTypeMapEntry)retObj;
        }

        /// <summary>
        /// Searches the list of all type mappings for a particular entry given the SqlDbType.
        /// </summary>
        /// <param name="sqlDbType">One of the SqlDbType enumerators.</param>
        /// <param name="tableName">The table name used in the error message.</param>
        /// <returns>A DbTyleMapEntry member.</returns>
        private static DbTypeMapEntry Find(SqlDbType sqlDbType, string tableName)
        {
            object retObj = null;

            // The same first-match rule applies: SqlDbType.DateTime2 reaches the first DateTime2
            // entry and returns DateTime.
            foreach (DbTypeMapEntry entry in _DbTypeList)
            {
                if (entry.SqlDbType != sqlDbType) continue;
                retObj = entry;
                break;
            }
            if (retObj == null)
            {
                // The table name is included only to locate the failing column. A null tableName
                // still builds the message.
                throw new ApplicationException("Referenced an unsupported SqlDbType:" + sqlDbType + " on Table: " + tableName);
            }

            return (DbTypeMapEntry)retObj;
        }
        #endregion
    }
}
