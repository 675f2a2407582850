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
    /// in brackets, so every connection is put in the MSSQL sql_mode as soon as it opens.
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
            command.CommandText = "SET SESSION sql_mode = 'MSSQL'";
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

        /// <summary>
        /// Creates a temporary table with the columns of dataTable, typed like the same columns of
        /// the table dataTable names, fills it with dataTable's rows, and gives dataTable the name
        /// of the temporary table.
        /// </summary>
        protected override void CreateTemporaryTable(DbConnection dbConnection, DbTransaction dbTransaction, DataTable dataTable)
        {
            var columns = dataTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            var tempName = "[tmp_" + Guid.NewGuid().ToString("N") + "]";
            var select = string.Join(", ", columns.Select(c => c == "RowID" ? "0 AS [RowID]" : "[" + c + "]"));
            using (var command = dbConnection.CreateCommand())
            {
                command.Transaction = dbTransaction;
                command.CommandTimeout = (int)Timout.TotalSeconds;
                command.CommandText = $"CREATE TEMPORARY TABLE {tempName} AS SELECT {select} FROM {dataTable.TableName} LIMIT 0";
                Log?.WriteLine(command.CommandText);
                command.ExecuteNonQuery();
                command.CommandText = $"INSERT INTO {tempName} ({string.Join(", ", columns.Select(c => "[" + c + "]"))}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
                Log?.WriteLine(command.CommandText);
                foreach (DataRow row in dataTable.Rows)
                {
                    command.Parameters.Clear();
                    for (int i = 0; i < columns.Count; i++)
                        command.Parameters.Add(CreateParameter("p" + i, row[i]));
                    command.ExecuteNonQuery();
                }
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
    }
}
