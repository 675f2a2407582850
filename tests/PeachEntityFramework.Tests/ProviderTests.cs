/*
 * Runs the context's raw ADO.NET surface against MariaDB: ExecuteQuery overloads with timeout and
 * isolation level, ExecuteNonQuery with parameters, DataSet filling, stored procedures mapped onto
 * classes, opening and closing connections, warm-up, timeouts and error wrapping. SQL is written
 * with bracketed identifiers, which the session accepts because its sql_mode includes MSSQL, as
 * one test checks. Failures surface as PeachSqlException carrying the database name and SQL text,
 * with the driver's exception inside. The last test uses a one-connection pool to show that failed
 * queries give their connection back.
 */
using System.Data;
using System.Data.Common;
using MySqlConnector;
using Peach.Entity.Framework.Core;
using PeachEntityFramework.ContextGenerator.Core.Attributes;

namespace PeachEntityFramework.Tests;

public class NameAge
{
    /// <summary>
    /// Property names match the procedures' result columns exactly.
    /// </summary>
    public string full_name { get; set; }
    public int age { get; set; }
    public string nick { get; set; }
}

public class PersonWithOrders
{
    /// <summary>
    /// Person is filled from the procedure's first result set and Amounts from its second.
    /// </summary>
    [ProcedureMap("Table")] public NameAge Person { get; set; }
    [ProcedureMap("Table1")] public List<decimal> Amounts { get; set; }
}

public class ProviderTests : DbTest
{
    static List<string> ReadNames(DbDataReader reader)
    {
        var names = new List<string>();
        // Disposing the reader here keeps each overload's connection from staying busy across the
        // asserts.
        using (reader)
            while (reader.Read())
                names.Add(reader.GetString(0));
        return names;
    }

    [Fact]
    public void ExecuteQueryOverloadsReadRows()
    {
        // Only Cid (45) and Eve (60) are over 40.
        const string sql = "SELECT [full_name] FROM [people] WHERE [age] > 40 ORDER BY [person_id]";
        Assert.Equal(new[] { "Cid", "Eve" }, ReadNames(Db.ExecuteQuery(sql)));
        Assert.Equal(new[] { "Cid", "Eve" }, ReadNames(Db.ExecuteQuery(sql, 5)));
        Assert.Equal(new[] { "Cid", "Eve" }, ReadNames(Db.ExecuteQuery(sql, IsolationLevel.ReadUncommitted)));
        Assert.Equal(new[] { "Cid", "Eve" }, ReadNames(Db.ExecuteQuery(sql, 5, IsolationLevel.Serializable)));
        Assert.Equal(new[] { "Cid", "Eve" }, ReadNames(Db.People.ExecuteQuery(sql)));
    }

    [Fact]
    public void ExecuteNonQueryCommitsItsChange()
    {
        Assert.Equal(1, Db.ExecuteNonQuery("UPDATE [people] SET [age] = 31 WHERE [person_id] = 1"));
        var parameters = new DbParameter[] { new MySqlParameter("age", 99), new MySqlParameter("name", "Bob") };
        Assert.Equal(1, Db.ExecuteNonQuery("UPDATE [people] SET [age] = @age WHERE [full_name] = @name", parameters, IsolationLevel.Serializable));
        // Ann was set to 31 and Bob, matched by name, to 99.
        Assert.Equal(new[] { 31, 99 }, Db.People.Where(p => p.Id <= 2).OrderBy(p => p.Id).Select(p => p.Age).ToList());
    }

    [Fact]
    public void ExecuteDataSetQueryFillsATable()
    {
        var data = Db.ExecuteDataSetQuery("SELECT [full_name], [age] FROM [people] ORDER BY [age]");
        Assert.Equal(5, data.Tables[0].Rows.Count);
        // Ordered by age, Bob (17) comes first.
        Assert.Equal("Bob", data.Tables[0].Rows[0]["full_name"]);
    }

    [Fact]
    public void StoredProceduresMapTheirResultSets()
    {
        Db.ExecuteNonQuery(@"DROP PROCEDURE IF EXISTS people_older; DROP PROCEDURE IF EXISTS person_orders;
CREATE PROCEDURE people_older(IN min_age INT) SELECT full_name, age, nick FROM people WHERE age > min_age ORDER BY age;
CREATE PROCEDURE person_orders(IN id INT) BEGIN
  SELECT full_name, age, nick FROM people WHERE person_id = id;
  SELECT amount FROM orders WHERE person_id = id ORDER BY amount;
END");
        var older = Db.ExecuteStoredProc<NameAge>("people_older", new List<DbParameter> { new MySqlParameter("min_age", 20) });
        // Over 20, ordered by age: Dee 22, Ann 30, Cid 45, Eve 60; Dee's NULL nick maps to null.
        Assert.Equal(new[] { "Dee", "Ann", "Cid", "Eve" }, older.Select(p => p.full_name));
        Assert.Null(older[0].nick);

        var withOrders = Db.ExecuteStoredProc<PersonWithOrders>("person_orders", new List<DbParameter> { new MySqlParameter("id", 1) }).Single();
        Assert.Equal("Ann", withOrders.Person.full_name);
        Assert.Equal(new[] { 10.50m, 20.00m }, withOrders.Amounts);

        // This overload runs on a connection the caller opened and must close.
        var connection = Db.OpenConnection();
        Assert.Equal(new[] { "Cid", "Eve" }, ReadNames(Db.ExecuteStoredProc(connection, "people_older", new List<DbParameter> { new MySqlParameter("min_age", 40) })));
        Db.CloseConnection(connection);
    }

    [Fact]
    public async Task ConnectionsOpenCloseAndWarmUp()
    {
        Assert.Equal("peach_test", Db.DatabaseName);
        Assert.Equal("localhost", Db.DataSource);
        var connection = Db.OpenConnection();
        Assert.Equal(ConnectionState.Open, connection.State);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT @@SESSION.sql_mode";
            // MSSQL mode is what lets the bracketed identifiers in these tests parse.
            Assert.Contains("MSSQL", (string)command.ExecuteScalar());
        }
        Db.CloseConnection(connection);
        Assert.Equal(ConnectionState.Closed, connection.State);
        Db.WarmUp();
        await Db.WarmUpAsync();
        Db.EnableManagedNetworkingOnWindows();
        Assert.True(AppContext.TryGetSwitch("Switch.Microsoft.Data.SqlClient.UseManagedNetworkingOnWindows", out var managed) && managed);
        // With a one-second timeout, SLEEP(5) fails, and its SQL text is kept on the exception.
        Db.Timout = TimeSpan.FromSeconds(1);
        Assert.Contains("SLEEP", Assert.Throws<PeachSqlException>(() => Db.ExecuteNonQuery("SELECT SLEEP(5)")).SQLText);

        // Port 1 with a two-second connection timeout makes the connection fail quickly.
        var bad = new MariaDBContextProvider("Bad", new StaticConnectionString("Server=127.0.0.1;Port=1;Database=peach_test;User ID=peach;Password=peach;Connection Timeout=2"));
        await Assert.ThrowsAnyAsync<MySqlException>(() => bad.WarmUpAsync());
        Assert.ThrowsAny<MySqlException>(() => bad.OpenConnection());
    }

    [Fact]
    public void BadSqlFailsWithItsText()
    {
        var ex = Assert.Throws<PeachSqlException>(() => Db.ExecuteNonQuery("UPDATE [nowhere] SET [x] = 1"));
        // SQLText is the database name, a newline, then the statement.
        Assert.Equal("Database: peach_test\nUPDATE [nowhere] SET [x] = 1", ex.SQLText);
        Assert.IsType<MySqlException>(ex.InnerException);
        Assert.Contains("[nowhere]", Assert.Throws<PeachSqlException>(() => Db.ExecuteQuery("SELECT * FROM [nowhere]")).SQLText);
        Assert.Contains("[nowhere]", Assert.Throws<PeachSqlException>(() => Db.ExecuteDataSetQuery("SELECT * FROM [nowhere]")).SQLText);
    }

    [Fact]
    public void FailedQueriesGiveTheirConnectionBack()
    {
        // A pool of one connection with a two-second wait: if any failure below kept its
        // connection, the final query would time out.
        var oneConnection = new TestContext(new StaticConnectionString(DotNetConfigurationReader.Instance.GetConnectionString("Default") + ";Maximum Pool Size=1;Connection Timeout=2"));
        // Dropping orders makes the next three queries fail; DbTest recreates the table for the
        // next test.
        oneConnection.ExecuteNonQuery("DROP TABLE [orders]");
        Assert.Throws<PeachSqlException>(() => oneConnection.ExecuteQuery("SELECT * FROM [orders]"));
        Assert.Throws<PeachSqlException>(() => oneConnection.ExecuteQuery("SELECT * FROM [orders]", 5));
        Assert.Throws<PeachSqlException>(() => oneConnection.Orders.ToList());
        Assert.Equal(new[] { "Ann" }, oneConnection.People.Where(p => p.Id == 1).Select(p => p.Name).ToList());
    }
}

public class StaticConnectionString(string connectionString) : IDBContextConnectionString
{
    /// <summary>
    /// Returns the same string whatever configuration name is asked for.
    /// </summary>
    public string GetConnectionString(string config) => connectionString;
}
