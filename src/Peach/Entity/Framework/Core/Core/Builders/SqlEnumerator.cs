/*
 * Streams query rows to callers as typed values, with a process-wide switch that decides whether
 * rows are buffered before enumeration starts.
 */
using Peach.Entity.Framework.Core.Core.Helpers;
using PeachEntityFramework.Core;
using PeachEntityFramework.Core.Helpers;
using System.Linq.Expressions;

namespace Peach.Entity.Framework.Core.Core.Builders
{
    internal class SqlEnumerator
    {
        /// <summary>
        /// Read only in the generic constructor, so a change affects enumerators built afterwards,
        /// never ones already running.
        /// </summary>
        public static bool UseTable = false;      
    }
}

namespace Peach.Entity.Framework.Core.Core.Builders
{
    /// <summary>
    /// Reads the rows of a query through its projector. With SqlEnumerator.UseTable the rows are
    /// first read into a DataTable and the connection is freed before the first row is handed
    /// out. Reaching the end, or disposing, releases the reader, transaction and connection.
    /// </summary>
    public class SqlEnumerator<T> : System.Collections.Generic.IEnumerator<T>
    {
        System.Data.Common.DbDataReader reader;
        System.Data.Common.DbConnection connection;
        System.Data.Common.DbTransaction transaction;
        readonly System.Func<System.Data.Common.DbDataReader, T> projector;
        /// <summary>
        /// Makes Release run once even though both the constructor and Dispose can call it.
        /// </summary>
        bool released;

        public SqlEnumerator(System.Data.Common.DbDataReader reader, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction,
            PeachEntityFramework.ILog log, System.Func<System.Data.Common.DbDataReader, T> projector)
        {
            this.reader = reader;
            this.connection = connection;
            this.transaction = transaction;
            this.projector = projector;
            if (SqlEnumerator.UseTable)
            {
                var table = new System.Data.DataTable();
                // Columns are named c0, c1 and so on by ordinal and take each field's type, so
                // column order and types carry over.
                for (int i = 0; i < reader.FieldCount; i++)
                    table.Columns.Add("c" + i, reader.GetFieldType(i));
                // One array is reused for every row, because Rows.Add copies its values into a new
                // DataRow.
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                log?.WriteLine($"{table.Rows.Count} rows read into a table");
                // Runs before the swap, so it disposes the database reader and closes the
                // connection, and released becomes true.
                Release();
                this.reader = table.CreateDataReader();
            }
        }

        public T Current { get; private set; }

        object System.Collections.IEnumerator.Current => Current;

        public bool MoveNext()
        {
            // Checking IsClosed first means a call after the end does not call Read on a disposed
            // reader.
            if (!reader.IsClosed && reader.Read())
            {
                Current = projector(reader);
                return true;
            }
            Dispose();
            return false;
        }

        public void Reset()
        {
            throw new System.NotSupportedException("The rows of a query can be read once");
        }

        void Release()
        {
            if (released)
                return;
            released = true;
            reader.Dispose();
            transaction?.Dispose();
            connection?.Close();
        }

        public void Dispose()
        {
            Release();
            // In table mode Release already ran in the constructor, so only this line disposes the
            // DataTableReader.
            reader.Dispose();
        }
    }
}
