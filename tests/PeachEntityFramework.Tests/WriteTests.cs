/*
 * Write-path tests for the Db context: single, range and bulk inserts, validation, full, partial
 * and tracked updates, removal, SQL where-clause rendering, tracing and entity events.
 * RecordingLog stands in as Db.Log so the tracing test can inspect every Trace call in order. The
 * assertions expect each test to start from five people, so generated identities begin at 6.
 */
using System.Linq.Expressions;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.Core;
using PeachEntityFramework.Core.Helpers;

namespace PeachEntityFramework.Tests;

/// <summary>
/// Keeps every trace instead of writing it, so a test can check tags, session and payload
/// afterwards.
/// </summary>
public class RecordingLog : Log
{
    public readonly List<(string Session, string Name, TraceTag Tag, string Data)> Traces = new();

    public override void Trace<T>(string sessionId, string transactionName, TraceTag tag, string data)
    {
        Traces.Add((sessionId, transactionName, tag, data));
    }
}

/// <summary>
/// Maps the orders table with long key columns, so the validation test can check a long foreign key
/// alongside the int-keyed Order.
/// </summary>
[DbTable("orders")]
public class LongOrder
{
    [DbColumn("order_id"), PrimaryKey] public long Id { get; set; }
    [DbColumn("person_id"), ForeignKey("people", "person_id")] public long PersonId { get; set; }
}

public class WriteTests : DbTest
{
    /// <summary>
    /// Id and Created are left at their defaults, so an insert must take the identity and the
    /// column default.
    /// </summary>
    static Person NewPerson(string name, int age = 40) => new Person { Name = name, Age = age, Active = true, Role = Role.Admin };

    [Fact]
    public void AddReadsBackIdentityAndDefaults()
    {
        var added = Db.People.Add(NewPerson("Fay"));
        Assert.Equal(6, added.Id);
        // Created was never set, so a recent value shows the stored default was read back onto the
        // entity.
        Assert.True(added.Created > DateTime.Now.AddDays(-2));
        var stored = Db.People.Get(6);
        Assert.Equal(("Fay", 40, Role.Admin, (string)null), (stored.Name, stored.Age, stored.Role, stored.Nick));

        var range = Db.People.AddRange(new[] { NewPerson("Gus"), NewPerson("Hal") }).ToList();
        Assert.Equal(new[] { 7, 8 }, range.Select(p => p.Id));

        // Identity insert lets the explicit Id 100 and Created be written. It is turned off again
        // so later adds go back to generated keys.
        Db.People.IdentityInsertOn();
        Db.People.Add(new Person { Id = 100, Name = "Ian", Age = 1, Created = new DateTime(2020, 1, 2) });
        Db.People.IdentityInsertOff();
        Assert.Equal(new DateTime(2020, 1, 2), Db.People.Get(100).Created);
    }

    [Fact]
    public void InvalidRowsStopTheInsert()
    {
        // The 21-character name breaks the full_name limit. Index 1 points at the second row of
        // the batch. The count of 5 below shows the valid row "Jo" was not kept either.
        var tooLong = Assert.Throws<PeachDataException>(() => Db.People.AddRange(new[] { NewPerson("Jo"), NewPerson(new string('x', 21)) }));
        Assert.Equal((DataViolation.MaxLengthViolation, "full_name", 1), (tooLong.DataViolation, tooLong.Column, tooLong.Index));
        var noName = Assert.Throws<PeachDataException>(() => Db.People.Add(NewPerson(null)));
        Assert.Equal(DataViolation.NullViolation, noName.DataViolation);
        Assert.Equal(5, Db.People.Count());
    }

    [Fact]
    public void BulkInsertSetsTheKeysOnTheirEntities()
    {
        var people = new[] { NewPerson("Kim", 1), NewPerson("Lou", 2), NewPerson("Max", 3) };
        // The generated keys are written back onto the caller's array objects. The ids are
        // compared after sorting, and each id is checked against its name.
        Db.People.BulkInsert(people);
        Assert.All(people, p => Assert.Equal(p.Name, Db.People.Get(p.Id).Name));
        Assert.Equal(new[] { 6, 7, 8 }, people.Select(p => p.Id).OrderBy(i => i));

        // Tag keys come from the caller, and the bulk insert leaves them as given.
        var tags = new[] { new PersonTag { PersonId = 2, Tag = "a" }, new PersonTag { PersonId = 4, Tag = "b" } };
        Db.Tags.BulkInsert(tags);
        Assert.Equal(new[] { (2, "a"), (4, "b") }, tags.Select(t => (t.PersonId, t.Tag)));
    }

    [Fact]
    public void BulkInsertGivesEmptyDefaultedColumnsTheirDefault()
    {
        var people = new[] { NewPerson("Kim"), NewPerson("Lou") };
        // Only the first row carries Created. The second is left empty and should get the column
        // default.
        people[0].Created = new DateTime(2020, 1, 2);
        Db.People.BulkInsert(people);
        Assert.Equal(new DateTime(2020, 1, 2), Db.People.Get(people[0].Id).Created);
        Assert.True(Db.People.Get(people[1].Id).Created > DateTime.Now.AddDays(-2));

        var tooLong = NewPerson("Max");
        tooLong.Nick = new string('n', 21);
        // The too-long Nick is not caught before the insert. The server error carries the SQL of
        // the staging-table insert.
        Assert.Contains("INSERT INTO [tmp_", Assert.Throws<PeachSqlException>(() => Db.People.BulkInsert(new[] { tooLong })).SQLText);
    }

    [Fact]
    public void StrictModeRejectsATooLongValue()
    {
        var ann = Db.People.Get(1);
        ann.Nick = new string('n', 21);
        // Only Nick is sent. The server rejects the value, so the stored Nick stays "a".
        Assert.Throws<PeachSqlException>(() => Db.People.UpdatePartial(ann, p => p.Nick));
        Assert.Equal("a", Db.People.Get(1).Nick);
    }

    [Fact]
    public void TwoPartKeysInsertUpdateAndRemove()
    {
        Db.Tags.Add(new PersonTag { PersonId = 2, Tag = "x", Note = "two" });
        // The key is PersonId plus Tag: Update matches (1, "x") and Remove matches (1, "y")
        // whatever Note holds.
        Db.Tags.Update(new PersonTag { PersonId = 1, Tag = "x", Note = "changed" });
        Assert.True(Db.Tags.Remove(new PersonTag { PersonId = 1, Tag = "y" }));
        var rows = Db.Tags.OrderBy(t => t.PersonId).Select(t => new { t.PersonId, t.Tag, t.Note }).ToList();
        Assert.Equal(new[] { (1, "x", "changed"), (2, "x", "two"), (3, "x", "three") }, rows.Select(r => (r.PersonId, r.Tag, r.Note)));
    }

    [Fact]
    public void UpdatesWriteOnlyWhatTheyName()
    {
        var ann = Db.People.Get(1);
        ann.Name = "Anna";
        ann.Age = 99;
        // Only Name is written. The in-memory Age of 99 never reaches the table, which keeps 30.
        Db.People.UpdatePartial(ann, p => p.Name);
        // Columns can also be named by string. The lambda sets Age too, but only Nick is written,
        // so Age stays 17.
        Db.People.UpdatePartial(new[] { Db.People.Get(2) }.Select(p => { p.Age = 18; p.Nick = "b"; return p; }), new[] { "Nick" });
        Assert.Equal(("Anna", 30), (Db.People.Get(1).Name, Db.People.Get(1).Age));
        Assert.Equal(("b", 17), (Db.People.Get(2).Nick, Db.People.Get(2).Age));

        var cid = Db.People.Get(3);
        // BeginUpdate records cid's state. EndUpdate writes only what changed since then (Score),
        // so the age of 46 set by raw SQL survives.
        var update = Db.People.BeginUpdate(cid);
        cid.Score = 70;
        Db.ExecuteNonQuery("UPDATE [people] SET [age] = 46 WHERE [person_id] = 3");
        update.EndUpdate();
        Assert.Equal((70, 46), (Db.People.Get(3).Score, Db.People.Get(3).Age));

        cid.Age = 50;
        // A full Update writes every column from cid, so Age 50 replaces 46.
        Db.People.Update(cid);
        Assert.Equal((70, 50), (Db.People.Get(3).Score, Db.People.Get(3).Age));
    }

    [Fact]
    public void TrackedUpdateWritesTheChangedColumn()
    {
        var dee = Db.Tracked.Get(4);
        // Changes are recorded only after TrackChanges, so the later SQL change to age 23 is kept
        // and only Name is written.
        dee.TrackChanges();
        dee.Name = "Deb";
        Db.ExecuteNonQuery("UPDATE [people] SET [age] = 23 WHERE [person_id] = 4");
        Db.Tracked.Update(dee);
        Assert.Equal(new[] { "Name" }, dee.GetChanges().Select(c => c.Property));
        Assert.Equal(("Deb", 23), (Db.People.Get(4).Name, Db.People.Get(4).Age));
        // A fresh tracker on a loaded Person reports exactly one property named Id.
        Assert.Single(new ChangeTracker().GetChangedProperties(Db.People.Get(1)), p => p.Name == "Id");

        var ann = new TrackedPerson { Id = 1, Name = "Anne" };
        // The object never sets Age, and the update leaves the stored 30 in place while writing
        // the name.
        ann.Name = "Anne";
        Db.Tracked.Update(ann);
        Assert.Equal(("Anne", 30), (Db.People.Get(1).Name, Db.People.Get(1).Age));
    }

    [Fact]
    public void WhereClausesWriteNullsStaticsAndProperties()
    {
        Expression<Func<Person, bool>> byNick = p => p.Nick == null && p.Name != string.Empty && p.Score != null;
        // Comparing with null becomes IS NULL or IS NOT NULL, and string.Empty becomes ''. Each &&
        // wraps the left side in another parenthesised AND.
        Assert.Equal("(((Nick IS NULL) AND (Name <> '')) AND (Score IS NOT NULL))", UpdateHelper.GetWhereClause(byNick));
        Assert.Equal("(((Nick IS NULL) AND (Name <> '')) AND (Score IS NOT NULL))", UpdateHelper.GetValueAsString(byNick.Body));
        var person = Expression.Parameter(typeof(Person), "p");
        // The right side reads Name off a constant Person. The helper writes its value 'Ann'
        // instead of a column name.
        var byName = Expression.Lambda<Func<Person, bool>>(Expression.Equal(Expression.Property(person, "Name"), Expression.Property(Expression.Constant(NewPerson("Ann")), "Name")), person);
        Assert.Equal("(Name = 'Ann')", UpdateHelper.GetWhereClause(byName));
        Assert.Equal("(Name = 'Ann')", UpdateHelper.GetValueAsString(byName.Body));
        Assert.Equal("(Name = 'Bob')", UpdateHelper.GetWhereClause<Person>(p => p.Name == "Bob"));
    }

    [Fact]
    public void RemoveDeletesByKey()
    {
        // Both rows exist, so true is returned. An unknown id 42 deletes nothing and gives false.
        Assert.True(Db.People.Remove(Db.People.Get(2), Db.People.Get(5)));
        Assert.False(Db.People.Remove(new List<Person> { new Person { Id = 42 } }));
        Assert.Equal(new[] { 1, 3, 4 }, Db.People.Select(p => p.Id).ToList());
    }

    [Fact]
    public void WritesAreTracedWhenTracingIsOn()
    {
        var log = new RecordingLog();
        Db.Log = log;
        log.SetSession<Person>("s1");
        log.SetSessionName<Person>("import");
        // Remove is not among the traced operations, so only Insert, Update and the post-update
        // entry are expected.
        log.EnableTracing<Person>(TracedOperations.Insert | TracedOperations.Update);
        log.EnablePostUpdateTrace<Person>(true);
        try
        {
            var fay = Db.People.Add(NewPerson("Fay"));
            Db.People.Update(fay);
            Db.People.Remove(fay);
        }
        finally
        {
            // Runs in finally so tracing is switched off even if a write throws.
            log.DisableTracing<Person>();
            log.EnablePostUpdateTrace<Person>(false);
        }
        Assert.Equal(new[] { TraceTag.Insert, TraceTag.Update, TraceTag.PostUpdate }, log.Traces.Select(t => t.Tag));
        Assert.All(log.Traces, t => Assert.Equal(("s1", "import"), (t.Session, t.Name)));
        // The insert trace carries the entity as JSON.
        Assert.Contains("\"Name\":\"Fay\"", log.Traces[0].Data);
    }

    [Fact]
    public async Task InsertAndUpdateEventsFire()
    {
        // Person completes InsertedSeen and UpdatedSeen with the affected entities for the watched
        // name. WaitAsync fails the test after 10 seconds instead of hanging.
        Person.WatchEvents("Flo");
        var fay = Db.People.Add(NewPerson("Flo"));
        Assert.Same(fay, (await Person.InsertedSeen.Task.WaitAsync(TimeSpan.FromSeconds(10))).Single());
        Db.People.Update(fay);
        Assert.Same(fay, (await Person.UpdatedSeen.Task.WaitAsync(TimeSpan.FromSeconds(10))).Single());
    }

    [Fact]
    public void ValidationReportsEachBrokenRule()
    {
        Assert.Empty(Db.People.Validate(NewPerson("Ok")));
        // Db.Validate gives null for a valid entity. Otherwise it gives violations keyed by column
        // name, while the orders tables key a message by property name.
        Assert.Null(Db.Validate(NewPerson("Ok")));
        var broken = Db.Validate(new Person { Name = new string('x', 30), Created = DateTime.Now });
        Assert.Equal(DataViolation.MaxLengthViolation, broken["full_name"]);
        Assert.Equal(DataViolation.NullViolation, Db.Validate(new Person())["full_name"]);
        Assert.Equal("PersonId cannot be empty", Db.Orders.Validate(new Order())["PersonId"]);
        Assert.Equal("PersonId cannot be empty", new Table<LongOrder>(Db).Validate(new LongOrder())["PersonId"]);
    }
}
