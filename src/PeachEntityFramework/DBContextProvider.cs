/*
 * Base provider that turns LINQ expression trees into SQL and runs SQL text over ADO.NET
 * connections that derived classes create, parameterise and format. An expression passes through
 * Execute into ExecuteInternall, which translates it, formats the command text, gathers named
 * values, compiles a row reader and hands them to Execute(connection, ...). Raw SQL goes through
 * the ExecuteQuery, ExecuteNonQuery, stored-procedure and data-set methods, and stored-procedure
 * rows are mapped onto objects by reflection. All command execution on one instance is serialised
 * by the shared locker and written to the shared _log, with the timeout taken from Timout. Methods
 * that return a DbDataReader leave the connection open for the reader to close, while the others
 * close it in finally. The Log class is the default ILog: its writing methods produce no output,
 * and its tracing settings live in the static TracingRegistry.
 */
using Peach.Entity.Framework.Core.Core.Builders;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.Core;
using PeachEntityFramework.Core.Builders;
using PeachEntityFramework.Core.Formatters;
using PeachEntityFramework.Core.Helpers;
using PeachEntityFramework.Core.Providers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;


namespace PeachEntityFramework
{
    /// <summary>
    /// Derived classes supply the database-specific pieces: connections, parameters, the query
    /// formatter, the insert, update and delete helpers, temporary tables, and stored-procedure and
    /// data-set execution. This class implements the shared flow around those pieces.
    /// </summary>
    public abstract class DBContextProvider : QueryProvider, IDBContextProvider, IDisposable
    {
        /// <summary>
        /// Applied to commands as whole seconds by truncation; the default of one minute becomes a
        /// CommandTimeout of 60, and 90.7 seconds would become 90.
        /// </summary>
        public TimeSpan Timout { get; set; } = TimeSpan.FromMinutes(1);
        public string UserName { get; set; } = "PeachEntityFrameWork";
       
        /// <summary>
        /// Only derived classes can set it, and every OpenConnection call passes it to
        /// CreateConnection; until it is set it holds an empty string.
        /// </summary>
        public string ConnectionString { get; protected set; } = string.Empty;
        public DBContextProvider()
        {
            // A non-null default, so logging works without setup; the Log setter may still replace
            // it with null, which is why every write uses _log?.
            Log = new Log();
        }

        /// <summary>
        /// Enables Managed Networking on Windows.
        /// Call this method before any database execution for efficiency
        /// </summary>
        public void EnableManagedNetworkingOnWindows()
        {
            // AppContext switches apply to the whole process, so this changes every connection
            // made by that client library, not just this provider's.
            AppContext.SetSwitch("Switch.Microsoft.Data.SqlClient.UseManagedNetworkingOnWindows", true);
        }

        public abstract string DatabaseName { get; }

        public abstract string DataSource { get; }

        /// <summary>
        /// Used for LINQ-generated queries in ExecuteQueryInternal and Execute; the returned
        /// parameter's DbType decides how its value is logged.
        /// </summary>
        protected abstract System.Data.Common.DbParameter CreateParameter(string name, object value);

        /// <summary>
        /// Expected to return a connection that may be unopened; OpenConnection and WarmUpAsync
        /// open it only when its state is not Open.
        /// </summary>
        protected abstract System.Data.Common.DbConnection CreateConnection(string connectionString);

        /// <summary>
        /// Turns the translated projection's source into SQL text in GetAggerateQueryText,
        /// GetQueryText and ExecuteInternall, and is passed to ProjectionBuilder.
        /// </summary>
        protected abstract IQueryFormatter QueryFormatter { get; }

        protected abstract IInsertHelper<T> CreateInsertHelper<T>(bool identityInsert);

        /// <summary>
        /// These internal wrappers let other types in the assembly obtain the protected factory
        /// results without being derived from this class.
        /// </summary>
        internal IInsertHelper<T> InsertHelper<T>(bool identityInsert) => CreateInsertHelper<T>(identityInsert);

        protected abstract IUpdateHelper<T> CreateUpdateHelper<T>();

        internal IUpdateHelper<T> UpdateHelper<T>() => CreateUpdateHelper<T>();

        protected abstract IDeleteHelper<T> CreateDeleteHelper<T>();

        internal IDeleteHelper<T> DeleteHelper<T>() => CreateDeleteHelper<T>();

        /// <summary>
        /// The table is created on the caller's connection and transaction, so it lives only as
        /// long as the derived implementation's scope on that connection allows.
        /// </summary>
        protected abstract void CreateTemporaryTable(System.Data.Common.DbConnection dbConnection, System.Data.Common.DbTransaction dbTransaction, System.Data.DataTable dataTable);

        /// <summary>
        /// The caller opens and closes the connection; ExecuteStoredProc&lt;T&gt; uses the returned
        /// DataSet's table count and table names to choose its mapping mode.
        /// </summary>
        protected abstract System.Data.DataSet ExecuteStoredProcedure(System.Data.Common.DbConnection connection, string procquery, List<System.Data.Common.DbParameter> @params);

        /// <summary>
        /// The connection comes already opened from the public ExecuteDataSetQuery overload, which
        /// also closes it afterwards.
        /// </summary>
        protected abstract System.Data.DataSet ExecuteDataSetQuery(System.Data.Common.DbConnection connection, string sqlText);

        /// <summary>
        /// May be set to null to turn logging off; every use goes through _log?.
        /// </summary>
        public ILog Log
        {
            get => _log;
            set => _log = value;
        }

        public override System.Data.Common.DbConnection OpenConnection()
        {
            // Each call builds a new connection, so no connection is shared between calls; the
            // caller owns the one returned and must close it, directly or through a reader.
            var connection = CreateConnection(ConnectionString);

            if (connection.State != System.Data.ConnectionState.Open)
            {
                // Open failures reach the caller as they are, as in WarmUpAsync.
                connection.Open();
            }

            return connection;
        }
        /// <summary>
        /// Opens and closes a database connection for the first time to avoid cold start query performance.
        /// Note that query plan remains cached even after closing the connection.
        /// </summary>
        public virtual void WarmUp()
        {
            // Opening and closing once is the whole warm-up; errors from opening reach the caller.
            var connection = OpenConnection();
            CloseConnection(connection);
        }

        /// <summary>
        /// Opens and closes a database connection for the first time to avoid cold start query performance.
        /// Note that query plan remains cached even after closing the connection.
        /// </summary>
        public virtual async System.Threading.Tasks.Task WarmUpAsync(CancellationToken cancellationToken = default)
        {
            // Built directly rather than through OpenConnection so the open can be awaited and
            // cancelled with cancellationToken.
            var connection = CreateConnection(ConnectionString);
           
            if (connection.State != System.Data.ConnectionState.Open)
            {
                // A cancelled token ends the open with a cancellation exception, and the
                // connection is then left unclosed.
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            }
            CloseConnection(connection);
        }
        /// <summary>
        /// These factories give derived contexts table, associative-table and view objects bound to
        /// this provider, so their queries return here for translation and execution.
        /// </summary>
        protected Table<T> InitializeTable<T>()
        {
            return new Table<T>(this);
        }
        protected AssociativeTable<T> InitializeAssociativeTable<T>()
        {
            return new AssociativeTable<T>(this);
        }

        protected View<T> InitializeView<T>()
        {
            return new View<T>(this);
        }

        /// <summary>
        /// Runs the same conversion used for writing data on a one-element array, only to learn
        /// whether it raises PeachDataException; the resulting table is discarded.
        /// </summary>
        public Dictionary<string, DataViolation> Validate<T>(T record)
        {
            T[] list = new T[] { record };
            try
            {
                // The false argument is passed through to the helper unchanged; any exception
                // other than PeachDataException is not caught and reaches the caller.
                DataTableHelper.ToDataTableWithMap(list, false);
            }
            catch (PeachDataException ex)
            {
                var result = new Dictionary<string, DataViolation>();
                // A lone violation arrives without an inner list, so the exception itself becomes
                // the list and its single column is reported; this also changes the caught
                // exception.
                if (ex.Exceptions is null)
                    ex.Exceptions = new List<PeachDataException>() { ex };
                foreach (var e in ex.Exceptions)
                {
                    // Only the first violation per column is kept; two violations on "Name" give
                    // one "Name" entry holding the first violation.
                    if (!result.ContainsKey(e.Column))
                        result[e.Column] = e.DataViolation;
                }
                return result;
            }
            // A record with no violations yields null rather than an empty dictionary, so callers
            // must test for null.
            return null;
        }
        public void UseTableReading(bool value)
        {
            // SqlEnumerator.UseTable is static, so this setting applies to every provider in the
            // process, not just this instance.
            SqlEnumerator.UseTable = value;
        }

        public override System.Data.Common.DbDataReader ExecuteQuery(string commandText, System.Collections.ObjectModel.ReadOnlyCollection<NamedValueExpression> parameters, out System.Data.Common.DbConnection dbConnection)
        {
            // No isolation level means no transaction is started for the query.
            return ExecuteQuery(commandText, parameters, out dbConnection, null);
        }

        public System.Data.Common.DbDataReader ExecuteQuery(string commandText, System.Collections.ObjectModel.ReadOnlyCollection<NamedValueExpression> parameters, out System.Data.Common.DbConnection dbConnection, System.Data.IsolationLevel? isolationLevel)
        {
            var connection = OpenConnection();
            // The connection is given to the caller before execution, so it can be released later;
            // on failure ExecuteQueryInternal has already closed it.
            dbConnection = connection;
            return ExecuteQueryInternal(commandText, parameters, connection, isolationLevel);
        }

        public override System.Data.Common.DbDataReader ExecuteQuery(string commandText, System.Collections.ObjectModel.ReadOnlyCollection<NamedValueExpression> parameters)
        {
            var connection = OpenConnection();
            return ExecuteQueryInternal(commandText, parameters, connection, null);
        }

        System.Data.Common.DbDataReader ExecuteQueryInternal(string commandText, System.Collections.ObjectModel.ReadOnlyCollection<NamedValueExpression> parameters, System.Data.Common.DbConnection connection, System.Data.IsolationLevel? isolationLevel)
        {
            // The lock covers only command setup and ExecuteReader; rows are read after the lock
            // is released, so readers from several calls may be consumed at once.
            lock (locker)
            {
                try
                {
                    _log?.WriteLine(commandText);
                    var command = connection.CreateCommand();

                    // The transaction is attached to the command but nothing here commits it; it
                    // ends with the connection when the reader closes.
                    if (isolationLevel.HasValue)
                    {
                        var trans = connection.BeginTransaction(isolationLevel.Value);

                        command.Transaction = trans;
                    }
                    command.CommandText = commandText;
                    
                    // Whole seconds only: a Timout of 2.5 seconds becomes a CommandTimeout of 2.
                    command.CommandTimeout = (int)Timout.TotalSeconds;

                    foreach (var p in parameters)
                    {
                        // Only constant values are bound as parameters; a named value with any
                        // other expression kind is skipped, both in the command and in the log.
                        if (p.Value is ConstantExpression ce)
                        {
                            var paramValue = CreateParameter(p.Name, ce.Value);
                            command.Parameters.Add(paramValue);
                            // This text is only logged and never sent to the database; the value
                            // is quoted as written by its string conversion.
                            string paramExecString = $"@{paramValue.ParameterName} = '{ce.Value}'";
                            //print out datetime in custom format
                            if (paramValue.DbType == System.Data.DbType.DateTime2)
                            {
                                // DateTime2 values are logged to the second, dropping fractional
                                // seconds, so the log can show a value less precise than the one
                                // actually sent.
                                paramExecString = $"@{paramValue.ParameterName} = '{ce.Value:yyyy-MM-dd HH:mm:ss}'";
                            }
                            _log?.WriteLine(paramExecString);
                        }
                    }
                    // CloseConnection behaviour ties the connection's lifetime to the reader:
                    // disposing the reader closes the connection, which is why the success path
                    // does not close it.
                    var result = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

                    return result;
                }
                catch (Exception ex)
                {
                    // After a failure no reader exists to close the connection, so it is closed
                    // here before the error is wrapped.
                    CloseConnection(connection);
                    // The database name is read after closing, then prepended so the wrapped error
                    // shows which database ran the text.
                    commandText = "Database: " + connection.Database + "\n" + commandText;
                    throw new PeachSqlException(ex, commandText);
                }
            }
        }

        public override System.Data.Common.DbDataReader ExecuteQuery(string querry)
        {
            // The null argument selects the overload without a transaction.
            return ExecuteQuery(querry, null);
           
        }
        public System.Data.Common.DbDataReader ExecuteQuery(string querry, System.Data.IsolationLevel? isolationLevel)
        {
            lock (locker)
            {
                // Opened inside the lock, unlike ExecuteQueryInternal, so opening is also
                // serialised across threads.
                var connection = OpenConnection();
                try
                {
                    _log?.WriteLine(querry);
                    using (var command = connection.CreateCommand())
                    {
                        if (isolationLevel.HasValue)
                        {
                            var trans = connection.BeginTransaction(isolationLevel.Value);
                            command.Transaction = trans;
                        }
                        command.CommandText = querry;
                       
                        command.CommandTimeout = (int)Timout.TotalSeconds;
                        // The using block disposes the command as the method returns; the returned
                        // reader still owns the connection through CloseConnection.
                        var result = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // On failure no reader holds the connection, so it is closed here.
                    CloseConnection(connection);
                    querry = "Database: " + connection.Database + "\n" + querry;
                    throw new PeachSqlException(ex, querry);
                }
            }
        }

        /// <summary>
        /// Same flow as the overload without a timeout, except that the timeout argument replaces
        /// Timout.
        /// </summary>
        public override System.Data.Common.DbDataReader ExecuteQuery(string querry, int timeout)
        {
            return ExecuteQuery(querry, timeout, null);

        }
        public System.Data.Common.DbDataReader ExecuteQuery(string querry, int timeout, System.Data.IsolationLevel? isolationLevel)
        {
            lock (locker)
            {
                var connection = OpenConnection();
                try
                {
                    _log?.WriteLine(querry);
                    using (var command = connection.CreateCommand())
                    {
                        if (isolationLevel.HasValue)
                        {
                            var trans = connection.BeginTransaction(isolationLevel.Value);
                            command.Transaction = trans;
                        }

                        command.CommandText = querry;
                        // Taken as seconds and used as given, with no truncation step as with
                        // Timout.
                        command.CommandTimeout = timeout;

                        var result = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    CloseConnection(connection);
                    querry = "Database: " + connection.Database + "\n" + querry;
                    throw new PeachSqlException(ex, querry);
                }
            }
        }
        //using this overload for all queries with side effect to the database
        public override int ExecuteNonQuery(string querry)
        {
            // Array.Empty avoids allocating an empty parameter list for every parameterless call.
            return ExecuteNonQuery(querry, Array.Empty<System.Data.Common.DbParameter>());
        }
        //using this overload for all queries with side effect to the database
        public int ExecuteNonQuery(string querry, IEnumerable<System.Data.Common.DbParameter> parameters, System.Data.IsolationLevel? isolationLevel = null)
        {
            // Each call opens its own connection and closes it in finally, so nothing outlives the
            // call; the lock serialises the whole execution.
            lock (locker)
            {

                var connection = OpenConnection();
                try
                {
                    _log?.WriteLine(querry);
                    using (var command = connection.CreateCommand())
                    {
                        // Declared outside the if, so the commit below runs only when an isolation
                        // level started a transaction.
                        System.Data.Common.DbTransaction trans = null;
                        if (isolationLevel.HasValue)
                        {
                            trans = connection.BeginTransaction(isolationLevel.Value);
                            command.Transaction = trans;
                        }
                        command.CommandText = querry;
                        command.CommandTimeout = (int)Timout.TotalSeconds;
                        // The parameters are added as given; a parameter object already attached
                        // to another command may be rejected by the provider.
                        foreach (var parameter in parameters)
                        {
                            command.Parameters.Add(parameter);
                        }
                        var result = command.ExecuteNonQuery();
                        // The commit runs only after ExecuteNonQuery succeeds; on an exception the
                        // commit is skipped, and closing the connection in finally ends the
                        // transaction.
                        trans?.Commit();
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    querry = "Database: " + connection.Database + "\n" + querry;
                    throw new PeachSqlException(ex, querry);
                }
                finally
                {
                    // Runs on both success and failure, after the exception message has captured
                    // the database name.
                    CloseConnection(connection);
                }

            }
        }
        /// <summary>
        /// Runs a prepared command on a caller-supplied connection and returns whatever fnRead
        /// builds from the reader; ExecuteInternall calls it directly, or through a compiled
        /// expression that invokes it on each call of a compiled query.
        /// </summary>
        public object Execute(System.Data.Common.DbConnection connection, string commandText, string[] paramNames, object[] paramValues, Func<System.Data.Common.DbDataReader, System.Data.Common.DbConnection, System.Data.Common.DbTransaction, ILog, object> fnRead, System.Data.IsolationLevel? isolationLevel = null) {
            lock (locker)
            {
                string queryParams = "";
                System.Data.Common.DbTransaction trans = null;
                try
                {
                    // Only a Closed connection is opened, so a connection already opened by the
                    // caller is reused as is.
                    if (connection.State == System.Data.ConnectionState.Closed)
                    {
                        connection.Open();
                    }
                    _log?.WriteLine(commandText);
                    var command = connection.CreateCommand();

                    if (isolationLevel.HasValue)
                    {
                        trans = connection.BeginTransaction(isolationLevel.Value);

                        command.Transaction = trans;
                    }

                    command.CommandText = commandText;
                    command.CommandTimeout = (int)Timout.TotalSeconds;

                    // paramNames and paramValues are parallel arrays; the count comes from
                    // paramNames, so paramValues needs at least as many entries. With names a, b
                    // and values 1, 2 the command gets @a = 1 and @b = 2.
                    for (int i = 0, n = paramNames.Length; i < n; i++)
                    {
                        var paramValue = CreateParameter(paramNames[i], paramValues[i]);
                        command.Parameters.Add(paramValue);
                        
                        // Logged text only; values are formatted the same way as in
                        // ExecuteQueryInternal.
                        string paramExecString = $"@{paramNames[i]} = '{paramValues[i]}'";
                        //print out datetime in custom format
                        if (paramValue.DbType == System.Data.DbType.DateTime2)
                        {
                            paramExecString = $"@{paramNames[i]} = '{paramValues[i]:yyyy-MM-dd HH:mm:ss}'";
                        }
                        _log?.WriteLine(paramExecString);
                        queryParams += paramExecString + "\n";
                    }
                    // Run without CloseConnection behaviour, so closing the reader does not close
                    // the connection.
                    var reader = command.ExecuteReader();
                    // The reader, connection, any transaction and the log are handed to fnRead, so
                    // the compiled reader decides when they are released.
                    return fnRead(reader, connection, trans, _log);
                }
                catch (Exception ex)
                {
                    // On failure the transaction is disposed before wrapping; the connection stays
                    // open, since the caller supplied it.
                    trans?.Dispose();
                    commandText = "Database: " + connection.Database + "\n" + commandText;
                    throw new PeachSqlException(ex, commandText);
                }
            }
        }
        
        /// <summary>
        /// For a value type, Activator.CreateInstance returns its zero value, for example 0 for
        /// int; for Nullable&lt;int&gt; it returns null, because a default nullable boxes to null.
        /// Reference types also give null.
        /// </summary>
        public static object GetDefault(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            return null;
        }
        
        /// <summary>
        /// Returns a reader over a caller-owned connection; the connection is neither opened nor
        /// closed here, so it must be open already.
        /// </summary>
        public System.Data.Common.DbDataReader ExecuteStoredProc(System.Data.Common.DbConnection connection, string procquery, System.Collections.Generic.List<System.Data.Common.DbParameter> @params, System.Data.IsolationLevel? isolationLevel = null)
        {
            lock (locker)
            {
                try
                {
                    // Measured with wall-clock time until ExecuteReader returns, so the logged
                    // time does not include reading the rows.
                    DateTime startTime = DateTime.Now;
                    var command = connection.CreateCommand();
                    if (isolationLevel.HasValue)
                    {
                        var trans = connection.BeginTransaction(isolationLevel.Value);

                        command.Transaction = trans;
                    }

                    command.CommandText = procquery;
                    command.CommandTimeout = (int)Timout.TotalSeconds;
                    // The procedure name goes in CommandText; with CommandType.StoredProcedure no
                    // SQL text is built around it.
                    command.CommandType = System.Data.CommandType.StoredProcedure;

                    foreach (var param in @params) {
                        command.Parameters.Add(param);
                    }
                    // Plain ExecuteReader, so closing the reader leaves the caller's connection
                    // open.
                    var result = command.ExecuteReader();
                    var ellapsedTime = DateTime.Now - startTime;
                    _log?.WriteLine($"Query executed in {ellapsedTime}");
                    return result;
                }
                catch (Exception ex)
                {
                    procquery = "Database: " + connection.Database + "\n" + procquery;
                    throw new PeachSqlException(ex, procquery);
                }
            }
        }
        /// <summary>
        /// Runs a procedure through the derived ExecuteStoredProcedure and maps its DataSet to T.
        /// With a single result table each row becomes one T; with more tables one T is built whose
        /// attributed properties are filled from tables selected by name.
        /// </summary>
        public List<T> ExecuteStoredProc<T>(string procSqlText, List<System.Data.Common.DbParameter> @params)
        {
            var startTime = DateTime.Now;
            List<T> result = new List<T>();
            //open connection
            var connection = OpenConnection();
            try
            {
                using (var data = ExecuteStoredProcedure(connection, procSqlText, @params))
                {
                    //if there are additional tables results
                    //try to map to object properties
                    if (data.Tables.Count > 1)
                    {

                        // With several tables the result always holds exactly one T, built with
                        // T's parameterless constructor.
                        T r = Activator.CreateInstance<T>();
                        foreach (var prop in typeof(T).GetProperties())
                        {
                            // Properties without ProcedureMapAttribute are left at their default
                            // values.
                            var attr = prop.GetCustomAttribute<ProcedureMapAttribute>();
                            if (attr != null)
                            {
                                // The attribute's Name picks the table by table name, so the
                                // DataSet's tables must carry those names.
                                var table = data.Tables[attr.Name];
                                Type type = prop.PropertyType;

                                // For a collection property the element type is mapped: a
                                // List<Order> property maps rows to Order. A non-generic
                                // collection keeps its own type as the row type.
                                if (typeof(IEnumerable).IsAssignableFrom(prop.PropertyType))
                                {
                                    if (type.IsGenericType)
                                    {
                                        type = type.GenericTypeArguments[0];
                                    }
                                }
                                // Each row of the selected table is turned into one object of the
                                // element or property type.
                                var objList = TableToObject(table, type);
                                if (typeof(IEnumerable).IsAssignableFrom(prop.PropertyType))
                                {
                                    // The collection property's type must be creatable with a
                                    // parameterless constructor and implement IList, since rows
                                    // are added through IList.Add.
                                    IList l = (IList)Activator.CreateInstance(prop.PropertyType);

                                    foreach (var o in objList)
                                    {
                                        l.Add(o);
                                    }
                                    prop.SetValue(r, l);
                                }
                                else if (objList.Count > 0)
                                {
                                    // A single-object property takes the first row only; if the
                                    // table is empty it keeps its default.
                                    prop.SetValue(r, objList[0]);
                                }


                            }
                        }
                        result.Add(r);
                    }
                    else
                    {
                        // Table 0 is used when there is one result table; each mapped row is cast
                        // to T.
                        foreach (var o in TableToObject(data.Tables[0], typeof(T)))
                        {
                            result.Add((T)o);
                        }
                    }
                }
                var ellapsedTime = DateTime.Now - startTime;
                _log?.WriteLine($"Query executed in {ellapsedTime}");
            }
            catch (Exception ex)
            {
                procSqlText = "Database: " + connection.Database + "\n" + procSqlText;
                throw new PeachSqlException(ex, procSqlText);
            }
            finally
            {
                CloseConnection(connection);
            }

            // ToList copies the list that was just built.
            return result.ToList();
        }
        
        /// <summary>
        /// Opens a connection, lets the derived class fill the DataSet, and closes the connection
        /// in finally on both success and failure.
        /// </summary>
        public override System.Data.DataSet ExecuteDataSetQuery(string procSqlText)
        {

            //open connection
            var connection = OpenConnection();

            try
            {
                // The DataSet is already filled when it returns, so closing the connection
                // afterwards does not affect it.
                return ExecuteDataSetQuery(connection, procSqlText);
            }
            catch (Exception ex)
            {
                procSqlText = "Database: " + connection.Database + "\n" + procSqlText;
                throw new PeachSqlException(ex, procSqlText);
            }
            finally
            {
                CloseConnection(connection);
            }
        }
        
        /// <summary>
        /// Complex types are mapped property by property from columns with the same name; simple
        /// types take the first column of each row, so a procedure returning ids into
        /// List&lt;int&gt; yields one int per row.
        /// </summary>
        List<object> TableToObject(System.Data.DataTable table, Type objectType)
        {
            var result = new List<object>();
            // TypeCode.Object covers classes and structs without a primitive code; string,
            // DateTime, decimal and the numeric types take the single-column path below.
            if (Type.GetTypeCode(objectType) == TypeCode.Object)
            {
                var props = objectType.GetProperties();
                foreach (System.Data.DataRow r in table.Rows)
                {
                    var o = Activator.CreateInstance(objectType);

                    foreach (var prop in props)
                    {
                        //check if the corresponding column exists 
                        //procedure can return columns in different order or select only some columns
                        //note that column name usualy is the same with property name but it can be different 
                        if (table.Columns.Contains(prop.Name))
                        {
                            // Database nulls are turned into the property type's default, so an
                            // int property gets 0 and a string property gets null.
                            if (r[prop.Name] is DBNull)
                            {
                                // Properties with no matching column are not touched and keep
                                // whatever the constructor set.
                                prop.SetValue(o, GetDefault(prop.PropertyType));
                            }
                            else
                            {
                                prop.SetValue(o, r[prop.Name]);
                            }
                        }
                    }
                    result.Add(o);
                }
            }
            else
            {
                foreach (System.Data.DataRow r in table.Rows)
                {
                    // Only the first column is read; the raw value is stored without conversion,
                    // so ExecuteStoredProc<T>'s cast needs the column's type to match T.
                    result.Add(r[0]);
                }
            }
            return result;
        }
        /// <summary>
        /// Accepts null and closes only an Open connection, so calling it twice on the same
        /// connection, or on one already closed by its reader, does nothing.
        /// </summary>
        public override void CloseConnection(System.Data.Common.DbConnection dbConnection)
        {
            // A connection in any other state, such as Connecting or Broken, is not closed here.
            if ((dbConnection != null) && (dbConnection.State == System.Data.ConnectionState.Open))
            {
                dbConnection.Close();
            }
        }
        /// <summary>
        /// Wraps the query in the Queryable method named by method and returns the SQL for the
        /// result without running it. For an IQueryable&lt;Order&gt; expression the element type is
        /// Order, and the call is built as that Queryable method on Order.
        /// </summary>
        public override string GetAggerateQueryText(Expression expression, PeachAggerateFunction method)
        {
            Type elementType;
            // find the iqueryable 
            expression = IsolationLevelExtractor.Extract(expression, out _);

            // The isolation level is stripped first, so it plays no part in the aggregate text;
            // the expression must then be a method call or a constant query.
            elementType = (expression as MethodCallExpression)?.Type;
            if(elementType == null)
            {
                elementType = (expression as ConstantExpression)?.Type;
            }
            if (elementType == null)
            {
                // Any other expression kind, such as a parameter, cannot be wrapped.
                throw new NotSupportedException($"{expression.GetType()} is not supported yet");
            }
            //wrap expression
            expression = Expression.Call(typeof(Queryable), method.ToString(), new Type[] { elementType.GenericTypeArguments[0] } , expression);
            // The value's name must match a static Queryable method with one type argument that
            // takes just the source; otherwise Expression.Call throws.
            ProjectionExpression projection = Translate(expression);
            // Only the projection's source is formatted, so the text reflects the aggregate query
            // without its projection.
            return QueryFormatter.Format(projection.Source);
        }
      
        /// <summary>
        /// Each call opens its own connection; on success the compiled reader, or the delegate
        /// returned for a lambda, holds it.
        /// </summary>
        public override object Execute(System.Linq.Expressions.Expression expression)
        {
            var dbConnection = OpenConnection();
            try
            {
                return ExecuteInternall(dbConnection, expression);
            }
            catch
            {
                // On success the rows' reader releases the connection; on failure nothing will.
                CloseConnection(dbConnection);
                throw;
            }
        }

        /// <summary>
        /// Translates and formats without connecting to the database; the isolation level is read
        /// and discarded, so it does not appear in the text.
        /// </summary>
        public override QueryText GetQueryText(Expression expression)
        {
            expression = IsolationLevelExtractor.Extract(expression, out _);

            ProjectionExpression projection = this.Translate(expression);
            // The parameters come from the same translated source as the text, so their names
            // match the placeholders in it.
            return new QueryText { CommandText = QueryFormatter.Format(projection.Source), Parameters = NamedValueGatherer.Gather(projection.Source) };
        }
        /// <summary>
        /// Builds a row reader for the expression and applies it to an existing reader, without
        /// running a command of its own.
        /// </summary>
        internal override System.Collections.IEnumerable CompileReader(System.Data.Common.DbDataReader reader, System.Data.Common.DbConnection dbConnection, System.Linq.Expressions.Expression expression)
        {
            // A lambda's body is used, so compiled query shapes can be read the same way as plain
            // queries.
            if (expression is LambdaExpression lambda)
                expression = lambda.Body;

            expression = IsolationLevelExtractor.Extract(expression, out _);

            ProjectionExpression projection = Translate(expression);

            // An expression reading the Provider of the root queryable, cast to this class, so the
            // built projection can refer to the provider as part of the tree.
            var pConnection = Expression.Convert(Expression.Property(RootQueryableFinder.Find(expression), typeof(IQueryable).GetProperty("Provider")), typeof(DBContextProvider));
            var function = ProjectionBuilder.GetReader(ProjectionBuilder.Build(this, QueryFormatter, projection, pConnection), projection.Aggregator, true);

            // The compiled reader takes the reader and its connection, which it releases when done.
            return (IEnumerable)function.Compile()(reader, dbConnection, null, _log);
        }

        /// <summary>
        /// Translates an expression and either runs it now or, when given a lambda, returns a
        /// compiled delegate whose parameter values are evaluated on each call.
        /// </summary>
        private object ExecuteInternall(System.Data.Common.DbConnection connection, Expression expression)
        {
            var lambda = expression as LambdaExpression;
            if (lambda != null)
                expression = lambda.Body;

            // The isolation level is taken out of the tree before translation, so the formatter
            // never sees it, and is passed to Execute later.
            expression = IsolationLevelExtractor.Extract(expression, out var isolationLevel);

            ProjectionExpression projection = Translate(expression);

            string commandText = QueryFormatter.Format(projection.Source);

            ReadOnlyCollection<NamedValueExpression> parameters = NamedValueGatherer.Gather(projection.Source);

            // Parameter names in gathered order; the value arrays built below follow the same
            // order, which Execute relies on to pair names with values.
            var columns = parameters.Select(v => v.Name).ToArray();

            // Same provider expression as in CompileReader; the lambda branch also uses it as the
            // target of the Execute call it builds.
            Expression pConnection = Expression.Convert(Expression.Property(RootQueryableFinder.Find(expression), typeof(IQueryable).GetProperty("Provider")), typeof(DBContextProvider));
            var function = ProjectionBuilder.GetReader(ProjectionBuilder.Build(this, QueryFormatter, projection, pConnection), projection.Aggregator, true);

            // A lambda marks a compiled query: SQL is translated once here, and the returned
            // delegate runs it on each call.
            if (lambda != null)
            {
                var cParam = Expression.Constant(connection);
                var cCommandtext = Expression.Constant(commandText);
                var pParamNames = Expression.Constant(columns);
                // Values stay expressions, so values that refer to the lambda's parameters are
                // computed from each call's arguments.
                var pParamValues = Expression.NewArrayInit(typeof(object), parameters.Select(v => Expression.Convert(v.Value, typeof(object))).ToArray());

                // Builds a call to Execute on the provider found in the tree, with the connection
                // and command text fixed as constants. Every call of the delegate reuses this same
                // connection.
                var mthd = Expression.Call(pConnection, "Execute", null,
                    new Expression[] { cParam, cCommandtext, pParamNames, pParamValues, function, Expression.Constant(isolationLevel, typeof(System.Data.IsolationLevel?)) }
                );

                // Execute returns object, so its result is converted to the lambda's return type
                // to make the new lambda match the original's delegate type.
                Expression converted = Expression.Convert(mthd, lambda.ReturnType);
                // Returned as a compiled delegate of the original lambda's type; nothing is
                // executed until it is invoked.
                return Expression.Lambda(lambda.Type, converted, lambda.Parameters).Compile();
            }
            else
            {
                // Only constant named values are read; any other kind becomes null, so a
                // non-constant value is sent as a null parameter.
                var paramValues = parameters.Select(v => v.Value as ConstantExpression).Select(c => c == null ? null : c.Value).ToArray();

                Func<System.Data.Common.DbDataReader, System.Data.Common.DbConnection, System.Data.Common.DbTransaction, ILog, object> fnRead = function.Compile();
                // Runs immediately and returns what the compiled reader builds from the rows.
                return Execute(connection, commandText, columns, paramValues, fnRead, isolationLevel);
            }

        }

        /// <summary>
        /// Runs the query expression adn retrives the sql query results in a ProjectionExpression
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        private ProjectionExpression Translate(Expression expression)
        {
            // Phase 1: Partial evaluation to separate local from db queries
            expression = Evaluator.PartialEval(expression, CanBeEvaluatedLocally);
            // Phase 1: bind the given expression tree to db entities
            expression = QueryBinder.Bind(this, expression);
            // Phase 2: Rewrite group-by clauses in subquery with aggregates
            expression = AggregateRewriter.Rewrite(expression);
            // Invariant: Must be invoked after expression has been bound to entities

            // Phase 3: Removes select columns that are not used in outer queries 
            expression = UnusedColumnRemover.Remove(expression);
            // Removing unused columns first can leave subqueries that select nothing new, which
            // this pass then drops.
            expression = RedundantSubqueryRemover.Remove(expression);

            // Phase 4a: Move order-bys to the outermost select
            expression = OrderByRewriter.Rewrite(expression);
            // Phase 4b: Re-run order-by rewriting and redundant subquery removal
            expression = OrderByRewriter.Rewrite(expression);
            // The second order-by pass can leave redundant subqueries again, so they are removed
            // once more before parameterising.
            expression = RedundantSubqueryRemover.Remove(expression);

            // Phase 5: optional, this just makes it easier to read
            expression = Parameterizer.Parameterize(expression);

            // The cast requires every pass to leave a ProjectionExpression at the root; another
            // node type would throw here.
            return (ProjectionExpression)expression;
        }

        /// <summary>
        /// Decides which nodes partial evaluation may compute in memory and turn into values; nodes
        /// that return false stay in the tree for SQL translation.
        /// </summary>
        private bool CanBeEvaluatedLocally(Expression expression)
        {
            // A constant holding one of this provider's own queries is kept, so it is translated
            // into SQL rather than turned into a literal value.
            if (expression is ConstantExpression ce && ce.Value is IQueryable iq && iq.Provider == this)
            {
                //this is a query just defined not a literal value
                return false;
            }
            if (expression is MethodCallExpression ee)
            {
                // Enumerable and Queryable calls stay in the tree so they become SQL operators;
                // other method calls, such as one on a local object, are evaluated locally.
                if (ee.Method.DeclaringType == typeof(Enumerable) || ee.Method.DeclaringType == typeof(Queryable))
                {
                    //this is Linq method called
                    return false;
                }
            }
            //hack for refering nested objects of the same binder
            if (expression.NodeType == ExpressionType.Convert && expression.Type == typeof(object))
            {
                // Any conversion to object is evaluated in memory, even when its operand could not
                // be evaluated on its own.
                return true;
            }
            

            // Lambda parameters and lambdas cannot be computed ahead of time; every other node,
            // such as a captured variable's member access, is computed locally.
            return expression.NodeType != ExpressionType.Parameter &&
                   expression.NodeType != ExpressionType.Lambda;
        }

        #region IDisposable Support
        /// <summary>
        /// Set by Dispose(bool) on its first call; this class releases no resources of its own, so
        /// derived overrides hold any real cleanup.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls
        /// <summary>
        /// Read through _log?. everywhere, since the Log setter accepts null.
        /// </summary>
        private ILog _log;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the flag changes, so later calls do nothing.
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Stops a finalizer from running after explicit disposal.
            GC.SuppressFinalize(this);
        }
        #endregion
        /// <summary>
        /// One lock per provider instance; it serialises command execution on this instance but not
        /// between instances.
        /// </summary>
        private object locker = new object();
    }

    /// <summary>
    /// Default logger: text passed to WriteLine produces no output, and the tracing settings are
    /// kept per type T in the static TracingRegistry, so they are shared by every Log instance.
    /// </summary>
    public class Log : ILog
    {
        public void WriteLine(string value)
        {
        }
        public void WriteLine(string value, params object[] parameters)
        {
            // The values are formatted before the call, so a format string that does not match the
            // arguments throws here even though the text is not written.
            WriteLine(string.Format(value, parameters));
        }


        public void EnableTracing<T>(TracedOperations operations = TracedOperations.All)
        {
            // Tracing is switched per entity type T; the operations default to All.
            TracingRegistry.Enable<T>(operations);
        }

        public void DisableTracing<T>(TracedOperations operations = TracedOperations.All)
        {
            TracingRegistry.Disable<T>(operations);
        }

        public bool IsTraceEnabled<T>(TracedOperations operation)
        {
            // Reads back the state stored by EnableTracing and DisableTracing for T and the given
            // operation.
            return TracingRegistry.IsEnabled<T>(operation);
        }

        public void SetSession<T>(string sessionId)
        {
            TracingRegistry.SetSession<T>(sessionId);
        }

        public string GetSession<T>()
        {
            return TracingRegistry.GetSession<T>();
        }

        public void SetSessionName<T>(string name)
        {
            TracingRegistry.SetSessionName<T>(name);
        }

        public string GetSessionName<T>()
        {
            return TracingRegistry.GetSessionName<T>();
        }

        public void EnablePostUpdateTrace<T>(bool enable)
        {
            TracingRegistry.SetPostUpdateTrace<T>(enable);
        }

        public bool IsPostUpdateTraceEnabled<T>()
        {
            return TracingRegistry.IsPostUpdateTraceEnabled<T>();
        }

        /// <summary>
        /// Dummy implementation to prevent concurrency issues with user provided logger
        /// </summary>
        public virtual void Trace<T>(string sessionId, string transactionName, TraceTag tag, string data) { }
    }
}
