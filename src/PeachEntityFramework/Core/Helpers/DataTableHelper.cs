/*
 * Turns a sequence of entities into an ADO.NET DataTable, with columns taken from the mapped
 * property metadata that TableManager supplies. ToDataTableWithMap adds a RowID column and one
 * PeachDataColumn for each selected property. It then fills one row per item, checking string
 * lengths and non-nullable values along the way. It returns the table, a map from RowID to item,
 * and the properties whose values the database may generate. ToDataTable is a simpler version:
 * columns are keyed by property name, with no validation or identity handling. GetDefault supplies
 * the type default that both the checks and the key handling compare against.
 */
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Peach.Entity.Framework.Core.Core.Helpers;
using PeachEntityFramework.Core.Helpers;

namespace PeachEntityFramework.Core.Helpers
{
    public static class DataTableHelper
    {
        /// <summary>
        /// Unwraps Nullable&lt;T&gt; to its underlying type, so int? gives int, while string and
        /// int come back unchanged.
        /// </summary>
        private static Type GetCoreType(Type type)
        {
            return Nullable.GetUnderlyingType(type) ?? type;
        }

        /// <summary>
        /// Identity columns are always included. Other columns are included when the properties
        /// list is empty or names them by property name.
        /// </summary>
        public static (DataTable, Dictionary<int, T>, List<PropertyInfo>) ToDataTableWithMap<T>(this IEnumerable<T> items, bool includeIdentity, string[] properties = null)
        {
            // A null list becomes empty, so the Length checks below are safe and the call behaves
            // as "all columns".
            properties ??= new string[] { };
            var table = new DataTable();

            var typeInfo = TableManager.EntityTypeInfo<T>();

            var ignoredIdentityKeys = new List<PropertyInfo>();

            foreach (var property in typeInfo.PropertyInformation)
            {
                // A DefaultValue counts here even when it is an empty string, because the test is
                // only against null.
                if (property.Identity != null || property.Collumn.DefaultValue != null)
                    ignoredIdentityKeys.Add(property.Property);

                // Keys join only a list that names columns; an empty list already means all of them.
                if (property.PrimaryKey != null && includeIdentity && properties.Length > 0)
                {
                    // The list grows by one per primary key, so ["Name"] with key Id becomes
                    // ["Name", "Id"].
                    Array.Resize(ref properties, properties.Length + 1);
                    properties[properties.Length - 1] = property.Name;
                }
            }

            // RowID comes first and counts from 1. It is the key that links each row back to its
            // item in itemMap.
            table.Columns.Add("RowID", typeof(int));

            foreach (var info in typeInfo.PropertyInformation)
            {
                if (info.Identity != null || properties == null || properties.Length == 0 || properties.Contains(info.Name))
                {
                    var column = new PeachDataColumn(info)
                    {
                        AllowDBNull = info.IsNullable
                    };

                    // Identity cells receive DBNull whenever includeIdentity is false, so the
                    // column must accept nulls even for a non-nullable property.
                    if (info.Identity != null)
                        column.AllowDBNull = true;

                    if (!string.IsNullOrWhiteSpace(info.Collumn.DefaultValue))
                    {
                        column.SqlDefaultExpression = "DEFAULT " + info.Collumn.DefaultValue;
                        column.AllowDBNull = true; // So that the value is ignored during insert, allowing the default to apply.                       
                    }

                    // -1 is the value DataColumn uses for no length limit. It is used when the
                    // property has no StringLength metadata.
                    column.MaxLength = info.StringLength?.MaximumLength ?? -1;

                    table.Columns.Add(column);
                }
            }

            int rowIndex = 0;

            var itemMap = new Dictionary<int, T>();

            foreach (T item in items)
            {
                // The counter is incremented before use, so RowIDs start at 1, while error indexes
                // use rowIndex - 1 to give the item's zero-based position.
                rowIndex++;
                itemMap[rowIndex] = item; // Map the RowID to the item

                var row = table.NewRow();
                row["RowID"] = rowIndex; // Store the RowID as a unique identifier

                // Violations are gathered per item, so every broken column of one item is reported
                // together rather than only the first.
                List<PeachDataException> exceptions = new List<PeachDataException>();

                try
                {
                    foreach (var info in typeInfo.PropertyInformation)
                    {

                        // The NoNullAllowedException is not a PeachDataException, so the general
                        // catch below rewraps it with DataViolation.None.
                        if (item == null)
                            throw new NoNullAllowedException($"Item at index {rowIndex - 1} is null.");


                        string columnName = info.Collumn.Name;
                        // This is the same filter that chose the columns, so every cell written
                        // here has a matching column.
                        if (info.Identity != null || properties == null || properties.Length == 0 || properties.Contains(info.Name))
                        {
                            object value = info.GetValue(item);

                            // Check MaxLength 
                            if (value is string stringValue)
                            {
                                // A MaximumLength of zero or less turns the length check off.
                                if (stringValue != null && info.StringLength != null && info.StringLength.MaximumLength > 0)
                                {
                                    if (stringValue.Length > info.StringLength.MaximumLength)
                                    {
                                        exceptions.Add(new PeachDataException(item, rowIndex - 1, columnName, $"Cannot set column '{columnName}'. The value violates the MaxLength ({info.StringLength.MaximumLength}) limit of this column.", DataViolation.MaxLengthViolation));
                                    }
                                }
                            }

                            // Fires when a non-nullable property still holds its type default.
                            // Numeric and boolean zeros pass. Other defaults, such as a null
                            // string, default(DateTime) or Guid.Empty (TypeCode.Object), are
                            // flagged unless the property is an identity or has a DefaultValue.
                            if (object.Equals(value, GetDefault(info.PropertyType)) && !info.IsNullable)
                            {
                                if (value != null && Type.GetTypeCode(value.GetType()) is
                                          TypeCode.Boolean or
                                          TypeCode.Byte or TypeCode.SByte or
                                          TypeCode.Int16 or TypeCode.UInt16 or
                                          TypeCode.Int32 or TypeCode.UInt32 or
                                          TypeCode.Int64 or TypeCode.UInt64 or
                                          TypeCode.Single or TypeCode.Double or TypeCode.Decimal)
                                {
                                    // Allow these value types to be set to 0, regardless of IsNullable
                                }
                                else if (info.Identity == null && info.Collumn.DefaultValue == null)
                                {
                                    exceptions.Add(new PeachDataException(item, rowIndex - 1, columnName, "Column '" + columnName + "' does not allow nulls.", DataViolation.NullViolation));
                                }
                            }

                            if (info.Identity != null)
                            {
                                if (includeIdentity)
                                    row[columnName] = value;
                                else
                                    row[columnName] = DBNull.Value;
                            }
                            else if (info.PrimaryKey != null && object.Equals(value, GetDefault(info.PropertyType)) && !String.IsNullOrEmpty(info.Collumn.DefaultValue) && info.Collumn.DefaultValue != "null")
                            {
                                // A non-identity primary key left at its type default, with a real
                                // default expression (neither empty nor the text "null"), is sent
                                // as DBNull so the database default can fill it.
                                row[columnName] = DBNull.Value;
                            }
                            else if (value == null)
                            {
                                row[columnName] = DBNull.Value;
                            }
                            else
                            {
                                // Ensure DateTime values are valid and within SQL Server's acceptable range
                                if (value is DateTime dateTimeValue && dateTimeValue < new DateTime(1753, 1, 1))
                                {
                                    // 1753-01-01 is the lower bound of SQL Server's datetime type.
                                    // Earlier values, default(DateTime) included, are stored as
                                    // DBNull, and continue moves on to the next property.
                                    row[columnName] = DBNull.Value;
                                    continue;
                                }

                                // Strings are stored as they are, and continue skips the remaining
                                // branches for this property.
                                string? text = value as string;

                                if (text != null)
                                {
                                    row[columnName] = value;

                                    if (info.IsNullable && text == null)
                                        row[columnName] = DBNull.Value;

                                    continue;
                                }

                                if (object.Equals(value, GetDefault(info.PropertyType)) && info.IsNullable)
                                {
                                    if (value == null)
                                        row[columnName] = DBNull.Value;
                                    else
                                        row[columnName] = value;
                                }
                                else
                                    row[columnName] = value;
                            }


                        }
                    }

                    // A single error is thrown as it is. Several errors are wrapped in one
                    // exception, with the list in Exceptions and DataViolation.Multiple. The row
                    // is only added when no error was found, and the first failing item ends the
                    // whole conversion.
                    if (exceptions.Count == 1)
                    {
                        throw exceptions[0];

                    }
                    else if (exceptions.Count > 1)
                    {
                        throw new PeachDataException(item, rowIndex - 1, "Multiple validation errors occurred.", DataViolation.Multiple, exceptions);
                    }

                    table.Rows.Add(row);
                }
                catch (PeachDataException)
                {
                    // Validation errors pass through unchanged, so their column and violation
                    // details survive.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a null item or a DataRow value conversion error,
                    // is wrapped together with the item and its zero-based index.
                    throw new PeachDataException(item, rowIndex - 1, ex.Message, DataViolation.None);

                }
            }


            return (table, itemMap, ignoredIdentityKeys);
        }

        /// <summary>
        /// Returns a boxed default for value types and null for reference types. Nullable types are
        /// unwrapped first, so int? yields 0 rather than null: a null int? value does not equal it,
        /// while a 0 does.
        /// </summary>
        public static object GetDefault(Type type)
        {
            Type coreType = Nullable.GetUnderlyingType(type) ?? type;
            return coreType.IsValueType ? Activator.CreateInstance(coreType) : null;
        }

        /// <summary>
        /// Builds a table named by TableManager, with columns keyed by property name and typed by
        /// the underlying non-nullable type, and with a 1-based RowID column. It performs no
        /// validation, identity handling or DateTime range check.
        /// </summary>
        public static DataTable ToDataTable<T>(this IEnumerable<T> items)
        {
            var tb = new DataTable(TableManager.GetTableName(typeof(T)));

            IEnumerable<PropertyInfo> propertyInfos = TableManager.GetMappedProperties(typeof(T));

            tb.Columns.Add("RowID", typeof(int));

            foreach (var info in propertyInfos)
            {
                var c = tb.Columns.Add(info.Name);

                Type columnType = Nullable.GetUnderlyingType(info.PropertyType) ?? info.PropertyType;

                c.DataType = columnType;
            }

            int rowIndex = 0;
            foreach (T it in items)
            {
                rowIndex++;
                DataRow row = tb.NewRow();

                row["RowID"] = rowIndex;

                foreach (var info in propertyInfos)
                {
                    var value = info.GetValue(it, null);

                    // Null values are skipped, which leaves those cells at the new row's default,
                    // DBNull, unless the column has a DefaultValue.
                    if (value != null)
                        row[info.Name] = value;
                }

                tb.Rows.Add(row);
            }


            return tb;
        }

        /// <summary>
        /// A DataColumn that also carries mapping details: the Unicode setting, an optional SQL
        /// default text and, when built from metadata, the property description.
        /// </summary>
        public class PeachDataColumn : DataColumn
        {
            public PeachDataColumn(string columnName, Type dataType, Unicode? uniCode) : base(columnName, dataType)
            {
                UniCode = uniCode;
            }


            public string? SqlDefaultExpression { get; set; }


            /// <summary>
            /// This constructor sets only the default text and leaves the column name and data type
            /// at DataColumn's defaults.
            /// </summary>
            public PeachDataColumn(string sqlDefaultExpression)
            {
                SqlDefaultExpression = sqlDefaultExpression;
            }

            /// <summary>
            /// The column is named from the mapped database column name, not the property name, as
            /// are the row writes in ToDataTableWithMap.
            /// </summary>
            public PeachDataColumn(PeachClassProperty propertyInfo) : base(propertyInfo.Collumn.Name,
                          Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType)
            {
                // Only this constructor sets PropertyInfo, so columns built by the other two
                // constructors report null here.
                PropertyInfo = propertyInfo;
                UniCode = propertyInfo.Unicode;
            }

            public Unicode? UniCode { get; }

            /// <summary>
            /// Gets the property information.
            /// </summary>
            /// <value>
            /// The property information.
            /// </value>
            public PeachClassProperty? PropertyInfo { get; }

        }
    }
}
