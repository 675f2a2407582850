/*
 * Declares the entities, view, associative table and MariaDB context used by every database test,
 * plus the DbTest base class that rebuilds the schema. DbTest's constructor drops and recreates
 * the people, orders and person_tags tables and the adults view, then seeds five people, three
 * orders and three tags. Because all tests share one database and reset it in their constructors,
 * test parallelization is switched off for the whole assembly. Person also holds static insert and
 * update handlers that WatchEvents replaces, with completion sources a test can await.
 */
using Peach.Entity.Framework.Core;
using PeachEntityFramework;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PeachEntityFramework.Tests;

/// <summary>
/// Stored as INT in the role column; Admin is 1.
/// </summary>
public enum Role { User = 0, Admin = 1 }

[DbTable("people")]
public class Person
{
    [DbColumn("person_id"), PrimaryKey, Identity("1", "1")] public int Id { get; set; }
    [DbColumn("full_name"), StringLength(20)] public string Name { get; set; }
    [DbColumn("age")] public int Age { get; set; }
    [DbColumn("nick"), DbNullable] public string Nick { get; set; }
    [DbColumn("active")] public bool Active { get; set; }
    [DbColumn("role")] public Role Role { get; set; }
    [DbColumn("score"), DbNullable] public int? Score { get; set; }
    [DbColumn("created", "CURRENT_TIMESTAMP")] public DateTime Created { get; set; }
    /// <summary>
    /// Both the list and the single FirstOrDefault-style property link Person.Id to Order.PersonId.
    /// </summary>
    [ChildField("Id", "PersonId")] public List<Order> Orders { get; set; }
    [ChildField("Id", "PersonId")] public Order FirstOrder { get; set; }

    /// <summary>
    /// Private static delegates that only WatchEvents assigns in this code.
    /// </summary>
    static Action<DBContextProvider, IEnumerable<Person>> Inserted;
    static Action<DBContextProvider, IEnumerable<Person>> Updated;
    internal static TaskCompletionSource<IEnumerable<Person>> InsertedSeen, UpdatedSeen;

    /// <summary>
    /// Catches the events of the rows named name, the insert handler then failing; other tests'
    /// events may still be queued.
    /// </summary>
    internal static void WatchEvents(string name)
    {
        InsertedSeen = new TaskCompletionSource<IEnumerable<Person>>();
        UpdatedSeen = new TaskCompletionSource<IEnumerable<Person>>();
        // TrySetResult succeeds only for the first matching batch, so the handler throws at most
        // once per WatchEvents call; batches without the name are ignored.
        Inserted = (provider, rows) => { if (rows.Any(r => r.Name == name) && InsertedSeen.TrySetResult(rows)) throw new InvalidOperationException("A failing handler stops nothing"); };
        Updated = (provider, rows) => { if (rows.Any(r => r.Name == name)) UpdatedSeen.TrySetResult(rows); };
    }
}

[DbTable("people")]
public class TrackedPerson : EntityTracking
{
    /// <summary>
    /// Backing fields let each setter report the old and new value to OnFieldChange before storing
    /// the new one.
    /// </summary>
    int id, age;
    string name;
    [DbColumn("person_id"), PrimaryKey, Identity("1", "1")] public int Id { get => id; set { OnFieldChange(id, value); id = value; } }
    [DbColumn("full_name")] public string Name { get => name; set { OnFieldChange(name, value); name = value; } }
    [DbColumn("age")] public int Age { get => age; set { OnFieldChange(age, value); age = value; } }
}

[DbTable("orders")]
public class Order
{
    [DbColumn("order_id"), PrimaryKey, Identity("1", "1")] public int Id { get; set; }
    [DbColumn("person_id"), ForeignKey("people", "person_id")] public int PersonId { get; set; }
    [DbColumn("amount"), Decimal(10, 2)] public decimal Amount { get; set; }
}

/// <summary>
/// Read-only mapping of the adults view, which keeps people aged 18 or over.
/// </summary>
[DbView("adults")]
public class Adult
{
    [DbColumn("person_id")] public int Id { get; set; }
    [DbColumn("full_name")] public string Name { get; set; }
}

/// <summary>
/// Two primary-key columns make this a composite key (person_id, tag), which the context opens as
/// an associative table.
/// </summary>
[DbTable("person_tags")]
public class PersonTag
{
    [DbColumn("person_id"), PrimaryKey] public int PersonId { get; set; }
    [DbColumn("tag"), PrimaryKey] public string Tag { get; set; }
    [DbColumn("note"), DbNullable] public string Note { get; set; }
}

public class TestContext : MariaDBContextProvider
{
    /// <summary>
    /// "Default" is the configuration name; with null, connectionStrings is handed to the base
    /// constructor unchanged.
    /// </summary>
    public TestContext(IDBContextConnectionString connectionStrings = null) : base("Default", connectionStrings)
    {
        People = InitializeTable<Person>();
        Tracked = InitializeTable<TrackedPerson>();
        Orders = InitializeTable<Order>();
        Adults = InitializeView<Adult>();
        Tags = InitializeAssociativeTable<PersonTag>();
    }

    public Table<Person> People { get; }
    public Table<TrackedPerson> Tracked { get; }
    public Table<Order> Orders { get; }
    public View<Adult> Adults { get; }
    public AssociativeTable<PersonTag> Tags { get; }
}

/// <summary>
/// Each database test starts from the same tables and rows.
/// </summary>
public abstract class DbTest
{
    /// <summary>
    /// Each test instance gets its own context.
    /// </summary>
    protected readonly TestContext Db = new TestContext();

    protected DbTest()
    {
        // The view is dropped first because it reads from people. Seeded ids follow insert order:
        // Ann 1, Bob 2, Cid 3, Dee 4, Eve 5; Ann has two orders and Cid one.
        Db.ExecuteNonQuery(@"DROP VIEW IF EXISTS adults; DROP TABLE IF EXISTS people, orders, person_tags;
CREATE TABLE people (person_id INT AUTO_INCREMENT PRIMARY KEY, full_name VARCHAR(20) NOT NULL, age INT NOT NULL,
  nick VARCHAR(20) NULL, active BOOLEAN NOT NULL, role INT NOT NULL, score INT NULL, created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE orders (order_id INT AUTO_INCREMENT PRIMARY KEY, person_id INT NOT NULL, amount DECIMAL(10,2) NOT NULL);
CREATE TABLE person_tags (person_id INT NOT NULL, tag VARCHAR(20) NOT NULL, note VARCHAR(50) NULL, PRIMARY KEY (person_id, tag));
CREATE VIEW adults AS SELECT person_id, full_name FROM people WHERE age >= 18;
INSERT INTO people (full_name, age, nick, active, role, score) VALUES
  ('Ann', 30, 'a', 1, 1, 5), ('Bob', 17, NULL, 0, 0, NULL), ('Cid', 45, 'c', 1, 0, 7), ('Dee', 22, NULL, 1, 1, NULL), ('Eve', 60, 'e', 0, 0, 9);
INSERT INTO orders (person_id, amount) VALUES (1, 10.50), (1, 20.00), (3, 5.00);
INSERT INTO person_tags VALUES (1, 'x', 'one'), (1, 'y', NULL), (3, 'x', 'three');");
    }
}
