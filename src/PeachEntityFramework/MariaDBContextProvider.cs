using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using MySqlConnector;
using Newtonsoft.Json;
using Peach.Entity.Framework.Core;
using PeachEntityFramework.Core.Formatters;
using PeachEntityFramework.Core.Helpers;

namespace PeachEntityFramework
{
    /// <summary>
    /// The provider for MariaDB through MySqlConnector. The SQL this library writes quotes names
    /// in brackets, so the MSSQL sql_mode is added to every connection's modes, strict mode among
    /// them, as soon as it opens.
    /// </summary>
    public class MariaDBContextProvider : DBContextProvider
    {
        readonly IQueryFormatter queryFormatter = new SqlFormatter();

        /// <summary>
        /// Takes the connection string named config from connectionStrings, or from
        /// DotNetConfigurationReader.Instance when none is given.
        /// </summary>
        public MariaDBContextProvider(string config, IDBContextConnectionString connectionStrings = null)
        {
            ConnectionString = (connectionStrings ?? DotNetConfigurationReader.Instance).GetConnectionString(config);
        }

        public override string DatabaseName => new MySqlConnectionStringBuilder(ConnectionString).Database;

        public override string DataSource => new MySqlConnectionStringBuilder(ConnectionString).Server;

        protected override IQueryFormatter QueryFormatter => queryFormatter;

        protected override DbParameter CreateParameter(string name, object value)
        {
            return new MySqlParameter(name, value ?? DBNull.Value);
        }

        protected override DbConnection CreateConnection(string connectionString)
        {
            var connection = new MySqlConnection(connectionString);
            connection.StateChange += SetSqlMode;
            return connection;
        }

        static void SetSqlMode(object sender, StateChangeEventArgs e)
        {
            if (e.CurrentState != ConnectionState.Open)
                return;
            using var command = ((MySqlConnection)sender).CreateCommand();
            command.CommandText = "SET SESSION sql_mode = CONCAT(@@SESSION.sql_mode, ',MSSQL')";
            command.ExecuteNonQuery();
        }

        protected override IInsertHelper<T> CreateInsertHelper<T>(bool identityInsert)
        {
            return new InsertHelper<T>(this, identityInsert, CreateTemporaryTable);
        }

        protected override IUpdateHelper<T> CreateUpdateHelper<T>()
        {
            return new UpdateHelper<T>(this);
        }

        protected override IDeleteHelper<T> CreateDeleteHelper<T>()
        {
            return new DeleteHelper<T>(this);
        }

        protected override void CreateTemporaryTable(DbConnection dbConnection, DbTransaction dbTransaction, DataTable dataTable)
        {
            CreateTemporaryTable(dataTable, (text, values) => CreateCommand(dbConnection, dbTransaction, text, values));
        }

        /// <summary>
        /// Creates a temporary table with the columns of dataTable, typed like the same columns of
        /// the table dataTable names, fills it with dataTable's rows, and gives dataTable the name
        /// of the temporary table. A defaulted column a row leaves empty takes the column's default,
        /// which the temporary table keeps.
        /// </summary>
        internal void CreateTemporaryTable(DataTable dataTable, Func<string, IEnumerable<object>, DbCommand> command)
        {
            var columns = dataTable.Columns.Cast<DataColumn>().ToList();
            var tempName = "[tmp_" + Guid.NewGuid().ToString("N") + "]";
            var select = string.Join(", ", columns.Select(c => c.ColumnName == "RowID" ? "0 AS [RowID]" : "[" + c.ColumnName + "]"));
            using (var create = command($"CREATE TEMPORARY TABLE {tempName} AS SELECT {select} FROM {dataTable.TableName} LIMIT 0", Array.Empty<object>()))
                create.ExecuteNonQuery();
            foreach (DataRow row in dataTable.Rows)
            {
                bool Defaulted(DataColumn c) => row[c] is DBNull && c is DataTableHelper.PeachDataColumn { SqlDefaultExpression: not null };
                int i = 0;
                var values = columns.Select(c => Defaulted(c) ? "DEFAULT" : "@p" + i++);
                var sql = $"INSERT INTO {tempName} ({string.Join(", ", columns.Select(c => "[" + c.ColumnName + "]"))}) VALUES ({string.Join(", ", values)})";
                using var insert = command(sql, columns.Where(c => !Defaulted(c)).Select(c => row[c]));
                insert.ExecuteNonQuery();
            }
            dataTable.TableName = tempName;
        }

        protected override DataSet ExecuteStoredProcedure(DbConnection connection, string procquery, List<DbParameter> @params)
        {
            using var command = new MySqlCommand(procquery, (MySqlConnection)connection) { CommandType = CommandType.StoredProcedure, CommandTimeout = (int)Timout.TotalSeconds };
            command.Parameters.AddRange(@params.ToArray());
            return Fill(command);
        }

        protected override DataSet ExecuteDataSetQuery(DbConnection connection, string sqlText)
        {
            using var command = new MySqlCommand(sqlText, (MySqlConnection)connection) { CommandTimeout = (int)Timout.TotalSeconds };
            return Fill(command);
        }

        DataSet Fill(MySqlCommand command)
        {
            Log?.WriteLine(command.CommandText);
            var dataSet = new DataSet();
            new MySqlDataAdapter(command).Fill(dataSet);
            return dataSet;
        }

        /// <summary>
        /// Calls Log.Trace with the entities as JSON when tracing is on for T and the operation.
        /// </summary>
        internal void Trace<T>(TracedOperations operation, TraceTag tag, IEnumerable<T> entities)
        {
            if (Log != null && Log.IsTraceEnabled<T>(operation))
                Log.Trace<T>(Log.GetSession<T>(), Log.GetSessionName<T>(), tag, JsonConvert.SerializeObject(entities));
        }

        /// <summary>
        /// Runs a write on one connection and transaction, committed when work returns; a failure
        /// rolls back and comes as a PeachSqlException with the SQL that failed.
        /// </summary>
        internal TResult Write<TResult>(Func<DbConnection, DbTransaction, Func<string, IEnumerable<object>, DbCommand>, TResult> work)
        {
            var connection = OpenConnection();
            string sql = null;
            try
            {
                using var transaction = connection.BeginTransaction();
                DbCommand Command(string text, IEnumerable<object> values)
                {
                    sql = text;
                    return CreateCommand(connection, transaction, text, values);
                }
                var result = work(connection, transaction, Command);
                transaction.Commit();
                return result;
            }
            catch (Exception ex)
            {
                throw new PeachSqlException(ex, "Database: " + connection.Database + "\n" + sql);
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// A command in the transaction, its values as the parameters @p0, @p1, ...
        /// </summary>
        DbCommand CreateCommand(DbConnection connection, DbTransaction transaction, string text, IEnumerable<object> values)
        {
            Log?.WriteLine(text);
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = (int)Timout.TotalSeconds;
            command.CommandText = text;
            int i = 0;
            foreach (var value in values)
                command.Parameters.Add(CreateParameter("p" + i++, value));
            return command;
        }
    }
}
