/*
 * Exercises the LINQ provider end to end against the seeded people, orders, tags and adults view:
 * filters, projections, ordering and paging, aggregates, Contains, grouping, joins, nested queries
 * and SelectMany. Several tests check the generated SQL and parameters directly through
 * ToQueryText, GetQueryText and GetAggerateQueryText, then run that SQL through ExecuteQuery.
 * Others cover isolation levels, table reading, compiled queries and the NotSupportedException
 * raised for operators that cannot be translated. Expected results follow from the five seeded
 * rows: Ann 30, Bob 17, Cid 45, Dee 22, Eve 60.
 */
using System.Data;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using PeachEntityFramework.Core;

namespace PeachEntityFramework.Tests;

public class PersonCard
{
    public string Title { get; set; }
    public bool IsAdmin { get; set; }
}

public class QueryTests : DbTest
{
    [Fact]
    public void WhereSelectOrderAndPage()
    {
        // Of the adults only Dee and Eve contain a lowercase "e"; Role comes back as the enum.
        var adults = Db.People.Where(p => p.Age >= 18 && p.Name.Contains("e")).OrderBy(p => p.Name).Select(p => new { p.Name, p.Role }).ToList();
        Assert.Equal(new[] { "Dee", "Eve" }, adults.Select(a => a.Name));
        Assert.Equal(new[] { Role.Admin, Role.User }, adults.Select(a => a.Role));

        // Active people first (Dee 22, Ann 30, Cid 45), then inactive (Bob 17, Eve 60); skipping
        // one and taking two leaves Ann and Cid.
        var page = Db.People.OrderByDescending(p => p.Active).ThenBy(p => p.Age).Skip(1).Take(2).ToList();
        Assert.Equal(new[] { "Ann", "Cid" }, page.Select(p => p.Name));
        Assert.Equal(new[] { "Cid", "Eve" }, Db.People.OrderBy(p => p.Age).Skip(3).Select(p => p.Name).ToList());

        // Projection into a named class with a computed string; both admins are active.
        var cards = Db.People.Where(p => p.Role == Role.Admin).OrderBy(p => p.Id).Select(p => new PersonCard { Title = p.Name + "!", IsAdmin = p.Active }).ToList();
        Assert.Equal(new[] { "Ann!", "Dee!" }, cards.Select(c => c.Title));
        Assert.All(cards, c => Assert.True(c.IsAdmin));

        // Dynamic LINQ selection through a string, read back as dynamic members.
        var dynamic = Db.People.Where(p => p.Id == 3).Select("new (Name, Age)").ToDynamicList();
        Assert.Equal("Cid", (string)dynamic[0].Name);
        Assert.Equal(45, (int)dynamic[0].Age);
    }

    [Fact]
    public void EntitiesReadBackTheirColumns()
    {
        var bob = Db.People.Single(p => p.Name == "Bob");
        Assert.Equal((2, 17, false, Role.User, (int?)null, (string)null), (bob.Id, bob.Age, bob.Active, bob.Role, bob.Score, bob.Nick));
        Assert.True(bob.Created > DateTime.MinValue);
        Assert.Equal(5, Db.People.First(p => p.Score != null && p.Nick.StartsWith("a")).Score);
        Assert.Null(Db.People.FirstOrDefault(p => p.Name.EndsWith("zz")));
        Assert.Equal(new[] { "Bob", "Dee" }, Db.People.Where(p => p.Nick == null).Select(p => p.Name).ToList());
        // Double negation and a self-comparison must still translate to a plain Role filter.
        Assert.Equal(new[] { "Ann", "Dee" }, Db.People.Where(p => !(p.Role != Role.Admin) && p.Name.Equals(p.Name)).Select(p => p.Name).ToList());
        // Several people are over 18, so Single fails, and the failure comes out as
        // PeachSqlException.
        Assert.Throws<PeachSqlException>(() => Db.People.Single(p => p.Age > 18));
    }

    [Fact]
    public void AggregatesCountsAndQuantifiers()
    {
        Assert.Equal(5, Db.People.Count());
        Assert.Equal(3L, Db.People.LongCount(p => p.Active));
        // 30 + 17 + 45 + 22 + 60 = 174, average 34.8; Bob's 17 makes All(Age > 17) false.
        Assert.Equal(174, Db.People.Sum(p => p.Age));
        Assert.Equal(17, Db.People.Min(p => p.Age));
        Assert.Equal(60, Db.People.Select(p => p.Age).Max());
        Assert.Equal(34.8, Db.People.Average(p => p.Age), 3);
        Assert.True(Db.People.Any(p => p.Age > 50));
        Assert.False(Db.People.All(p => p.Age > 17));
        Assert.True(Db.People.Any());
        Assert.Equal(2, Db.People.Select(p => p.Role).Distinct().Count());
        Assert.Equal(new[] { Role.User, Role.Admin }, Db.People.Select(p => p.Role).Distinct().OrderBy(r => r).ToList());
    }

    [Fact]
    public void OperatorsAfterPagingKeepTheirMeaning()
    {
        // Operators after Take work on the paged rows: the three youngest are Bob, Dee, Ann, and
        // of those only Dee and Ann are active.
        Assert.Equal(new[] { "Dee", "Ann" }, Db.People.OrderBy(p => p.Age).Take(3).Where(p => p.Active).Select(p => p.Name).ToList());
        Assert.Equal(3, Db.People.OrderBy(p => p.Age).Take(3).Count());
        // After skipping Bob, Dee 22 and Ann 30 sum to 52.
        Assert.Equal(52, Db.People.OrderBy(p => p.Age).Skip(1).Take(2).Sum(p => p.Age));
        // The four youngest are Bob, Dee, Ann, Cid; re-ordered by age descending and cut to two,
        // that gives Cid, Ann.
        Assert.Equal(new[] { "Cid", "Ann" }, Db.People.OrderBy(p => p.Age).Take(4).OrderByDescending(p => p.Age).Take(2).Select(p => p.Name).ToList());
        // An empty list in Contains gives no rows rather than an error.
        Assert.Empty(Db.People.Where(p => new List<int>().Contains(p.Id)).ToList());
    }

    [Fact]
    public void ContainsGroupByAndJoin()
    {
        // Id 9 does not exist, so only ids 1 and 4 match.
        var ids = new List<int> { 1, 4, 9 };
        Assert.Equal(new[] { "Ann", "Dee" }, Db.People.Where(p => ids.Contains(p.Id)).Select(p => p.Name).ToList());
        Assert.Equal(new[] { "Ann", "Cid" }, Db.People.Where(p => Db.Orders.Select(o => o.PersonId).Contains(p.Id)).Select(p => p.Name).ToList());
        Assert.True(Db.People.Select(p => p.Id).Contains(5));
        // Bob, Dee and Eve have no orders.
        Assert.Equal(new[] { "Bob", "Dee", "Eve" }, Db.People.Where(p => !Db.Orders.Any(o => o.PersonId == p.Id)).Select(p => p.Name).ToList());

        var groups = Db.People.GroupBy(p => p.Role).Select(g => new { Role = g.Key, Count = g.Count(), Oldest = g.Max(p => p.Age), Total = g.Sum(p => p.Age) })
            .OrderBy(g => g.Role).ToList();
        // Users Bob, Cid, Eve: 3 people, oldest 60, ages total 122; admins Ann, Dee: 2, 30, 52.
        Assert.Equal(new[] { (Role.User, 3, 60, 122), (Role.Admin, 2, 30, 52) }, groups.Select(g => (g.Role, g.Count, g.Oldest, g.Total)));
        // Ann's orders total 30.50; Cid's 5.00 fails the filter.
        var busy = Db.Orders.GroupBy(o => o.PersonId, (id, orders) => new { id, Sum = orders.Sum(o => o.Amount) }).Where(g => g.Sum > 10).ToList();
        Assert.Equal((1, 30.50m), (busy.Single().id, busy.Single().Sum));

        var joined = Db.People.Join(Db.Orders, p => p.Id, o => o.PersonId, (p, o) => new { p.Name, o.Amount }).OrderBy(x => x.Amount).ToList();
        Assert.Equal(new[] { ("Cid", 5.00m), ("Ann", 10.50m), ("Ann", 20.00m) }, joined.Select(j => (j.Name, j.Amount)));
    }

    [Fact]
    public void ViewsAndAssociativeTables()
    {
        Assert.Equal(new[] { "Ann", "Cid", "Dee", "Eve" }, Db.Adults.OrderBy(a => a.Id).Select(a => a.Name).ToList());
        Assert.Equal(2, Db.Tags.Count(t => t.Tag == "x"));
        var tag = Db.Tags.Single(t => t.PersonId == 1 && t.Tag == "y");
        Assert.Null(tag.Note);
    }

    [Fact]
    public void QueryTextAndAggregateText()
    {
        // Cast to Query<Person> to reach ToQueryText.
        var query = (Query<Person>)Db.People.Where(p => p.Name.Contains("e")).OrderBy(p => p.Id).Skip(1).Take(2);
        var text = query.ToQueryText();
        // Contains escapes "!", "%" and "_" with "!" before wrapping the value in "%", so the
        // searched text is matched literally; Skip and Take become the OFFSET and LIMIT
        // parameters.
        Assert.Equal("SELECT [t0].[person_id], [t0].[full_name], [t0].[age], [t0].[nick], [t0].[active], [t0].[role], [t0].[score], [t0].[created] FROM [people] AS [t0] "
            + "WHERE ([t0].[full_name] LIKE '%' || REPLACE(REPLACE(REPLACE(@p0, '!', '!!'), '%', '!%'), '_', '!_') || '%' ESCAPE '!') ORDER BY [t0].[person_id] LIMIT @p2 OFFSET @p1;", text.CommandText);
        // Ordered by name: p0 is the search text, p1 the skip of 1, p2 the take of 2.
        Assert.Equal(new object[] { "e", 1, 2 }, text.Parameters.OrderBy(p => p.Name).Select(p => ((ConstantExpression)p.Value).Value));
        Assert.Equal(text.CommandText, Db.GetQueryText(((IQueryable)query).Expression).ToString());

        var filtered = Db.People.Where(p => p.Age > 20);
        var countSql = Db.GetAggerateQueryText(filtered.Expression, PeachAggerateFunction.Count);
        Assert.Equal("SELECT COUNT(*) FROM [people] AS [t0] WHERE ([t0].[age] > @p0);", countSql);
        var anySql = Db.GetAggerateQueryText(filtered.Expression, PeachAggerateFunction.Any);
        Assert.Equal("SELECT EXISTS(SELECT 1 FROM [people] AS [t0] WHERE ([t0].[age] > @p0)) AS [value];", anySql);
        var parameters = Db.GetQueryText(filtered.Expression).Parameters;
        // Ann, Cid, Dee and Eve are over 20, so the count is 4 and EXISTS is 1.
        Assert.Equal(4L, Convert.ToInt64(ReadScalar(countSql, parameters)));
        Assert.Equal(1L, Convert.ToInt64(ReadScalar(anySql, parameters)));
        Assert.Equal(4, filtered.Count());

        Assert.Equal("Table(people)", Db.People.ToString());
        Assert.Equal("View(adults)", Db.Adults.ToString());
        Assert.Contains(".Where(p => (p.Age > 20))", filtered.ToString());
    }

    object ReadScalar(string sql, System.Collections.ObjectModel.ReadOnlyCollection<NamedValueExpression> parameters)
    {
        // Runs the aggregate SQL with the parameters produced for the same filter expression.
        using var reader = Db.ExecuteQuery(sql, parameters);
        reader.Read();
        return reader.GetValue(0);
    }

    [Fact]
    public void IsolationLevelAndTableReadingGiveTheSameRows()
    {
        var expected = Db.People.OrderBy(p => p.Id).Select(p => p.Name).ToList();
        var isolated = Db.People.SetIsolationLevel(IsolationLevel.Serializable).OrderBy(p => p.Id).Select(p => p.Name);
        Assert.Equal(expected, isolated.ToList());

        // a row another connection has not committed is seen only when reading uncommitted
        using (var other = Db.OpenConnection())
        using (var pending = other.BeginTransaction())
        {
            var insert = other.CreateCommand();
            insert.Transaction = pending;
            insert.CommandText = "INSERT INTO [people] ([full_name], [age], [active], [role]) VALUES ('Pat', 1, 1, 0)";
            insert.ExecuteNonQuery();
            // Only a ReadUncommitted query sees the uncommitted row: 6 against 5.
            Assert.Equal(6, Db.People.SetIsolationLevel(IsolationLevel.ReadUncommitted).Count());
            Assert.Equal(5, Db.People.SetIsolationLevel(IsolationLevel.ReadCommitted).Count());
        }
        try
        {
            // Table reading is global context state, so it is turned off in finally.
            Db.UseTableReading(true);
            Assert.Equal(expected, Db.People.OrderBy(p => p.Id).Select(p => p.Name).ToList());
            // The isolated query built earlier gives the same rows under table reading too.
            Assert.Equal(expected, isolated.ToList());
        }
        finally
        {
            Db.UseTableReading(false);
        }
    }

    [Fact]
    public void CompiledQueryRunsWithOtherValues()
    {
        // Execute compiles the lambda into a delegate that can be called with new arguments.
        Expression<Func<int, string, IEnumerable<Person>>> older = (age, letter) => Db.People.Where(p => p.Age > age && p.Name.Contains(letter));
        var compiled = (Func<int, string, IEnumerable<Person>>)Db.Execute(older);
        // An empty letter matches every name, so only age applies: Cid 45 and Eve 60.
        Assert.Equal(new[] { "Cid", "Eve" }, compiled(40, "").Select(p => p.Name));
        Assert.Equal(new[] { "Eve" }, compiled(20, "v").Select(p => p.Name));
        Expression<Func<int, int>> count = age => Db.People.Count(p => p.Age > age);
        var counter = (Func<int, int>)Db.Execute(count);
        // Over 40: Cid, Eve; over 18: Ann, Cid, Dee, Eve.
        Assert.Equal((2, 4), (counter(40), counter(18)));
    }

    [Fact]
    public void UntranslatableOperatorsNameThemselves()
    {
        Assert.Contains("'Reverse'", Assert.Throws<NotSupportedException>(() => Db.People.Reverse().ToList()).Message);
        Assert.Contains("'PadLeft'", Assert.Throws<NotSupportedException>(() => Db.People.Where(p => p.Name.PadLeft(3) == "Ann").ToList()).Message);
        // A SelectMany whose inner query uses Take is rejected, and the message names CROSS APPLY.
        Assert.Contains("CROSS APPLY", Assert.Throws<NotSupportedException>(() =>
            (from p in Db.People from o in Db.Orders.Where(o => o.PersonId == p.Id).Take(1) select o.Amount).ToList()).Message);
    }

    [Fact]
    public void ArrayContainsIsAnIn()
    {
        var ids = new[] { 1, 4 };
        Assert.Equal(new[] { "Ann", "Dee" }, Db.People.Where(p => ids.Contains(p.Id)).Select(p => p.Name).ToList());
    }

    [Fact]
    public void NullableMembersAreANullCheckAndTheValue()
    {
        Assert.Equal(new[] { "Bob", "Dee" }, Db.People.Where(p => !p.Score.HasValue).Select(p => p.Name).ToList());
        // Score.Value compares the value itself; rows with a null score drop out.
        Assert.Equal(new[] { "Cid", "Eve" }, Db.People.Where(p => p.Score.Value > 5).Select(p => p.Name).ToList());
    }

    [Fact]
    public void IntegerOperatorsAreBitwiseAndIntegerDivision()
    {
        // Odd ages: Bob 17 and Cid 45.
        Assert.Equal(new[] { "Bob", "Cid" }, Db.People.Where(p => (p.Age & 1) == 1).Select(p => p.Name).ToList());
        Assert.Equal(new[] { "Bob", "Cid" }, Db.People.Where(p => (p.Age | 1) == p.Age).Select(p => p.Name).ToList());
        // Integer division: 30 / 20 and 22 / 20 are 1, 45 / 20 is 2 and 17 / 20 is 0.
        Assert.Equal(new[] { "Ann", "Dee" }, Db.People.Where(p => p.Age / 20 == 1).Select(p => p.Name).ToList());
        // & binds tighter than |: active and over 40 gives Cid, and Bob comes in by name; Eve is
        // over 40 but inactive.
        Assert.Equal(new[] { "Bob", "Cid" }, Db.People.Where(p => p.Active & p.Age > 40 | p.Name == "Bob").Select(p => p.Name).ToList());
    }

    [Fact]
    public void SearchedValuesMatchOnlyThemselves()
    {
        // Names made of LIKE wildcards and the escape character check that each is matched
        // literally.
        Db.ExecuteNonQuery("INSERT INTO people (full_name, age, active, role) VALUES ('50%', 1, 1, 0), ('_x', 1, 1, 0), ('Hi!', 1, 1, 0)");
        Assert.Equal(new[] { "50%" }, Db.People.Where(p => p.Name.Contains("%")).Select(p => p.Name).ToList());
        Assert.Equal(new[] { "_x" }, Db.People.Where(p => p.Name.StartsWith("_")).Select(p => p.Name).ToList());
        Assert.Equal(new[] { "Hi!" }, Db.People.Where(p => p.Name.EndsWith("!")).Select(p => p.Name).ToList());
    }

    [Fact]
    public void GroupsCarryTheirElements()
    {
        // Grouping is materialized with its elements; groups are sorted in memory after loading.
        var groups = Db.People.GroupBy(p => p.Role).ToList().OrderBy(g => g.Key).ToList();
        Assert.Equal(new[] { "Bob", "Cid", "Eve" }, groups[0].Select(p => p.Name).OrderBy(n => n));
        Assert.Equal(new[] { "Ann", "Dee" }, groups[1].Select(p => p.Name).OrderBy(n => n));
        var named = Db.People.GroupBy(p => p.Role).Select(g => new { g.Key, Count = g.Count(), Names = g.Select(p => p.Name) }).OrderBy(g => g.Key).ToList();
        Assert.Equal(new[] { "3:Bob,Cid,Eve", "2:Ann,Dee" }, named.Select(g => g.Count + ":" + string.Join(",", g.Names.OrderBy(n => n))));
        var byScore = Db.People.GroupBy(p => p.Score, p => p.Name).ToList();
        // A nullable key groups the null scores together: Bob and Dee.
        Assert.Equal(new[] { "Bob", "Dee" }, byScore.Single(g => g.Key == null).OrderBy(n => n));
    }

    [Fact]
    public void NestedQueriesInAProjection()
    {
        var people = Db.People.OrderBy(p => p.Id).Select(p => new { p.Name, Orders = Db.Orders.Where(o => o.PersonId == p.Id) }).ToList();
        // Each person gets their own order list; people without orders get an empty one.
        Assert.Equal(new[] { "Ann:10.50,20.00", "Bob:", "Cid:5.00", "Dee:", "Eve:" }, people.Select(p => p.Name + ":" + string.Join(",", p.Orders.Select(o => o.Amount))));

        var orders = Db.Orders.OrderBy(o => o.Id).Select(o => new { o.Amount, Name = Db.People.Where(p => p.Id == o.PersonId).Select(p => p.Name).FirstOrDefault() }).ToList();
        Assert.Equal(new[] { "Ann", "Ann", "Cid" }, orders.Select(o => o.Name));
        var firsts = Db.People.Where(p => p.Id <= 2).OrderBy(p => p.Id).Select(p => Db.Orders.Where(o => o.PersonId == p.Id).OrderByDescending(o => o.Amount).Select(o => o.Amount).FirstOrDefault()).ToList();
        // Bob has no orders, so FirstOrDefault gives the decimal default 0.
        Assert.Equal(new[] { 20.00m, 0m }, firsts);
    }

    [Fact]
    public void SelectManyAndOuterJoins()
    {
        var crossed = (from p in Db.People from o in Db.Orders where o.PersonId == p.Id select new { p.Name, o.Amount }).ToList();
        Assert.Equal(new[] { "Ann 10.50", "Ann 20.00", "Cid 5.00" }, crossed.Select(x => x.Name + " " + x.Amount).OrderBy(x => x));
        var applied = (from p in Db.People from o in Db.Orders.Where(o => o.PersonId == p.Id && o.Amount > 6) select new { p.Name, o.Amount }).ToList();
        Assert.Equal(new[] { "Ann 10.50", "Ann 20.00" }, applied.Select(x => x.Name + " " + x.Amount).OrderBy(x => x));
        // Left join: people without orders keep one row with a null Amount, printed as the name
        // and a trailing space.
        var outer = (from p in Db.People join o in Db.Orders on p.Id equals o.PersonId into os from o in os.DefaultIfEmpty() select new { p.Name, Amount = (decimal?)o.Amount }).ToList();
        Assert.Equal(new[] { "Ann 10.50", "Ann 20.00", "Bob ", "Cid 5.00", "Dee ", "Eve " }, outer.Select(x => x.Name + " " + x.Amount).OrderBy(x => x));
    }
}
