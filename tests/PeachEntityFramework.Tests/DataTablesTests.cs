/*
 * Checks that jQuery DataTables request objects drive queries over the people table: global and
 * per-column search, ordering by column index, paging, counting and projection to the requested
 * columns. Each test builds a JqdtParams request and hands it to an extension on the table
 * (Filter, FilterOptimized, Where, Count or Select), or on an in-memory IQueryable, then compares
 * the rows, counts and property names it gets back. The shared static flag
 * JqdtQueryable.UseOneConnection is switched on for one run and always reset afterwards.
 */
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.JQueryDataTables;

namespace PeachEntityFramework.Tests;

/// <summary>
/// Typed value of the request: the test expects the column searches to land on these properties by
/// name.
/// </summary>
public class NickSearch
{
    public string Nick { get; set; }
    public int Age { get; set; }
}

public class Ticket
{
    [DbColumn("code")] public Guid Code { get; set; }
}

public class DataTablesTests : DbTest
{
    /// <summary>
    /// The base DbTest constructor runs first, so these four rows join the five seeded ones for
    /// nine rows in all.
    /// </summary>
    public DataTablesTests()
    {
        Db.ExecuteNonQuery(@"INSERT INTO people (full_name, age, nick, active, role) VALUES
  ('Ed', 50, 'x1', 1, 0), ('Bea', 28, 'x2', 0, 0), ('Leo', 33, 'x3', 1, 1), ('Zed', 70, 'x4', 1, 0)");
    }

    /// <summary>
    /// Worked case: Nick must contain "x" (Ed, Bea, Leo, Zed), and the global "e" is tried on Name,
    /// Nick and Age. All four pass, Ed only through a match that ignores case. Order index 3 points
    /// at orderColumn, Age by default, descending: Zed 70, Ed 50, Leo 33, Bea 28. Start 1 with
    /// Length 2 leaves Ed and Leo.
    /// </summary>
    static JqdtParams<NickSearch> Request(string orderColumn = "Age") => new JqdtParams<NickSearch>
    {
        Draw = 7,
        Start = 1,
        Length = 2,
        Search = new JqdtColumnSearch { Value = "e" },
        Order = new List<JqdtColumnOrder> { new JqdtColumnOrder { Column = 3, Dir = JqdtColumnOrderDirection.Desc } },
        Columns = new List<JqdtColumn>
        {
            new JqdtColumn { Data = "Name", Searchable = true, Search = new JqdtColumnSearch() },
            new JqdtColumn { Data = "Nick", Searchable = true, Search = new JqdtColumnSearch { Value = "x" } },
            new JqdtColumn { Data = "Id", Searchable = false, Search = new JqdtColumnSearch() },
            new JqdtColumn { Data = orderColumn, Searchable = true, Search = new JqdtColumnSearch() }
        }
    };

    static void AssertPage(Result result, bool projected)
    {
        // Draw is echoed back, recordsTotal counts every row (9), recordsFiltered counts rows
        // after search (4).
        Assert.Equal((7, 9, 4), (result.draw, result.recordsTotal, result.recordsFiltered));
        var rows = result.data.Cast<object>().ToList();
        Assert.Equal(new[] { "Ed", "Leo" }, rows.Select(r => (string)r.GetType().GetProperty("Name").GetValue(r)));
        // Indexer properties are dropped so only plain columns are compared.
        var properties = rows[0].GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name).ToList();
        // FilterOptimized is expected to return only the request's column names, in column order;
        // Filter returns whole entities, which still carry Role.
        if (projected)
            Assert.Equal(new[] { "Name", "Nick", "Id", "Age" }, properties);
        else
            Assert.Contains("Role", properties);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FilterAnswersTheRequest(bool oneConnection)
    {
        JqdtQueryable.UseOneConnection = oneConnection;
        try
        {
            AssertPage(Db.People.Filter(Request()), false);
            AssertPage(Db.People.FilterOptimized(Request()), true);
        }
        finally
        {
            // Reset in finally so a failing assertion cannot leave the static flag on for later
            // tests.
            JqdtQueryable.UseOneConnection = false;
        }
    }

    [Fact]
    public void WhereCountAndSelectTakeTheRequest()
    {
        var request = Request();
        Assert.Equal(new[] { "Ed", "Leo" }, Db.People.Where(request).Select(p => p.Name).ToList());
        // Count applies the searches but not the paging, so it gives 4, not 2; an empty request
        // filters nothing and gives all 9.
        Assert.Equal(4, Db.People.Count(request));
        Assert.Equal(9, Db.People.Count(new JqdtParams()));
        // Select(request) projects person 1 (Ann, age 30) onto the request's columns.
        var projected = Enumerable.Cast<object>(Db.People.Where(p => p.Id == 1).Select(request)).Single();
        Assert.Equal(30, projected.GetType().GetProperty("Age").GetValue(projected));
        // Nick takes the column search "x"; Age's search is empty, so it keeps its default 0.
        Assert.Equal(("x", 0), (request.Value.Nick, request.Value.Age));
    }

    [Fact]
    public void OrdersAndColumnSearchesAllApply()
    {
        var columns = new List<JqdtColumn>
        {
            new JqdtColumn { Data = "Active", Search = new JqdtColumnSearch() },
            new JqdtColumn { Data = "Name", Searchable = true, Search = new JqdtColumnSearch() },
            new JqdtColumn { Data = "Age", Searchable = true, Search = new JqdtColumnSearch { Value = "33" } },
            new JqdtColumn { Data = "Role", Searchable = true, Search = new JqdtColumnSearch() }
        };
        // Active descending puts the active rows first (Ann, Cid, Dee, Ed, Leo, Zed); Name
        // descending then gives Zed, Leo, Ed for the first three.
        var order = new List<JqdtColumnOrder> { new JqdtColumnOrder { Column = 0, Dir = JqdtColumnOrderDirection.Desc }, new JqdtColumnOrder { Column = 1, Dir = JqdtColumnOrderDirection.Desc } };
        Assert.Equal(new[] { "Zed", "Leo", "Ed" }, Db.People.Where(new JqdtParams { Length = 3, Order = order, Columns = columns.Take(2).ToList() }).Select(p => p.Name).ToList());
        // Active has no Searchable flag, so the global "e" is tried on Name, Age and Role, while
        // Age must also contain "33": only Leo passes both.
        Assert.Equal(1, Db.People.Count(new JqdtParams { Search = new JqdtColumnSearch { Value = "e" }, Columns = columns }));

        var code = Guid.NewGuid();
        var tickets = new[] { new Ticket { Code = code }, new Ticket { Code = Guid.NewGuid() } }.AsQueryable();
        var byCode = new List<JqdtColumn> { new JqdtColumn { Data = "Code", Searchable = true, Search = new JqdtColumnSearch { Value = code.ToString() } } };
        // The same extensions run on an in-memory IQueryable, matching a Guid column against its
        // string form.
        Assert.Equal(1, tickets.Count(new JqdtParams { Columns = byCode }));
    }

    [Fact]
    public void UnknownOrderColumnFails()
    {
        var ex = Assert.Throws<PeachSqlException>(() => Db.People.Filter(Request("Nope")));
        // The unknown column name reaches the generated SQL, and the failure carries that text.
        Assert.Contains("Nope", ex.SQLText);
    }
}
