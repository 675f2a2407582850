using System.Data;
using System.Linq.Expressions;
using PeachEntityFramework.Core;

namespace PeachEntityFramework.Tests;

public class QueryTests : DbTest
{
    [Fact]
    public void Smoke()
    {
        var all = Db.People.ToList();
        Assert.Equal(5, all.Count);
        var adults = Db.People.Where(p => p.Age >= 18 && p.Name.Contains("e")).OrderBy(p => p.Name).Select(p => new { p.Name, p.Role }).ToList();
        Assert.Equal(new[] { "Dee", "Eve" }, adults.Select(a => a.Name));
        Assert.Equal(5, Db.People.Count());
    }
}
