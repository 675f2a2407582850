/*
 * Inserts entities after ToDataTableWithMap turns them into a DataTable. That call also returns a
 * map from each row's RowID to its entity, plus the properties to read back. AddRange sends one
 * INSERT per row with RETURNING and writes the returned values into the entity behind that row.
 * BulkInsert hands the rows to the createTemporaryTable callback, copies them into the target with
 * a single INSERT ... SELECT and collects the returned keys in a new DataTable. In both,
 * identityInsert decides whether identity columns are sent or left to the database.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Peach.Entity.Framework.Core.Core.Helpers;
using PeachEntityFramework.Core.Builders;

namespace PeachEntityFramework.Core.Helpers
{
    /// <summary>
    /// Inserts the rows DataTableHelper.ToDataTableWithMap makes and reads the identity and
    /// defaulted columns back into the entities.
    /// </summary>
    internal class InsertHelper<T> : IInsertHelper<T>
    {
        readonly MariaDBContextProvider provider;
        readonly bool identityInsert;
        /// <summary>
        /// Callback that builds and fills a temporary table from the DataTable using the given
        /// command factory.
        /// </summary>
        readonly Action<DataTable, Func<string, IEnumerable<object>, DbCommand>> createTemporaryTable;

        internal InsertHelper(MariaDBContextProvider provider, bool identityInsert, Action<DataTable, Func<string, IEnumerable<object>, DbCommand>> createTemporaryTable)
        {
            this.provider = provider;
            this.identityInsert = identityInsert;
            this.createTemporaryTable = createTemporaryTable;
        }

        (DataTable, Dictionary<int, T>, List<PropertyInfo>) ToRows(IEnumerable<T> entities)
        {
            return entities.ToDataTableWithMap(identityInsert);
        }

        IEnumerable<DataTableHelper.PeachDataColumn> Columns(DataTable data)
        {
            // Only PeachDataColumn columns are insertable; identity columns are dropped unless
            // identityInsert is set.
            return data.Columns.OfType<DataTableHelper.PeachDataColumn>().Where(c => identityInsert || c.PropertyInfo.Identity == null);
        }

        static string Names(IEnumerable<string> names) => string.Join(", ", names.Select(n => "[" + n + "]"));

        public IEnumerable<T> AddRange(BaseTable<T> table, IEnumerable<T> entities)
        {
            var (data, map, readBack) = ToRows(entities);
            var tableName = TableManager.EntityTypeInfo<T>().QualifiedTableName;
            // The properties to read back are taken in PropertyInformation order, which is also
            // the RETURNING order, so reader column i belongs to returning[i].
            var returning = TableManager.EntityTypeInfo<T>().PropertyInformation.Where(p => readBack.Contains(p.Property)).ToList();
            provider.Write((connection, transaction, command) =>
            {
                foreach (DataRow row in data.Rows)
                {
                    // a defaulted column left empty is not named, so the database applies its default
                    var columns = Columns(data).Where(c => !(row[c] is DBNull && (c.SqlDefaultExpression != null || c.PropertyInfo.Identity != null))).ToList();
                    // Placeholders are numbered in column order, and the row values below are
                    // passed in that same order.
                    var sql = $"INSERT INTO {tableName} ({Names(columns.Select(c => c.ColumnName))}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
                    if (returning.Count > 0)
                        sql += " RETURNING " + Names(returning.Select(p => p.Collumn.Name));
                    using var insert = command(sql, columns.Select(c => row[c]));
                    using var reader = insert.ExecuteReader();
                    // The row's RowID finds the entity this row was made from, so returned values
                    // go back to the right object.
                    var entity = map[(int)row["RowID"]];
                    // With no properties to return the statement returns no row and nothing is
                    // written back.
                    if (reader.Read())
                    {
                        for (int i = 0; i < returning.Count; i++)
                            returning[i].SetValue(entity, ProjectionBuilder.ConvertValue(reader.GetValue(i), returning[i].PropertyType));
                    }
                }
                return data.Rows.Count;
            });
            var inserted = map.Values.ToList();
            provider.Trace(TracedOperations.Insert, TraceTag.Insert, inserted);
            return inserted;
        }

        /// <summary>
        /// Loads the rows into a temporary table and inserts them from there in one statement; the
        /// keys come back last row first.
        /// </summary>
        public DataTable BulkInsert(BaseTable<T> table, IEnumerable<T> entities)
        {
            var (data, map, _) = ToRows(entities);
            var tableName = TableManager.EntityTypeInfo<T>().QualifiedTableName;
            // The rows carry the target table name into the callback; the SELECT and DROP below
            // read data.TableName after the callback ran, so they use whatever name it has then.
            data.TableName = tableName;
            var keys = TableManager.EntityTypeInfo<T>().PropertyInformation.Where(p => p.PrimaryKey != null).ToList();
            var result = new DataTable();
            // The result columns use the non-nullable type, since DataTable columns do not accept
            // Nullable types.
            foreach (var key in keys)
                result.Columns.Add(key.Name, Nullable.GetUnderlyingType(key.PropertyType) ?? key.PropertyType);
            // the identity, and defaulted columns no row fills, are left to the database
            var inserted = Columns(data).Where(c => c.SqlDefaultExpression == null || data.Rows.Cast<DataRow>().Any(r => !(r[c] is DBNull))).ToList();
            // Columns that will not be inserted are removed before the temporary table is built,
            // so it holds only inserted columns; columns that are not PeachDataColumn, such as the
            // [RowID] the ORDER BY reads, stay.
            foreach (var unused in data.Columns.OfType<DataTableHelper.PeachDataColumn>().Except(inserted).ToList())
                data.Columns.Remove(unused);
            var columns = Names(inserted.Select(c => c.ColumnName));
            provider.Write((connection, transaction, command) =>
            {
                createTemporaryTable(data, command);
                var sql = $"INSERT INTO {tableName} ({columns}) SELECT {columns} FROM {data.TableName} ORDER BY [RowID] DESC RETURNING {Names(keys.Select(k => k.Collumn.Name))}";
                using (var insert = command(sql, Array.Empty<object>()))
                using (var reader = insert.ExecuteReader())
                {
                    while (reader.Read())
                        result.Rows.Add(keys.Select((k, i) => reader.GetValue(i)).ToArray());
                }
                // The temporary table is dropped inside the same Write callback, once the returned
                // keys have been read.
                using var drop = command($"DROP TEMPORARY TABLE {data.TableName}", Array.Empty<object>());
                return drop.ExecuteNonQuery();
            });
            provider.Trace(TracedOperations.Insert, TraceTag.Insert, map.Values);
            return result;
        }
    }
}
