/*
 * Tests for primary-key lookup and eager loading through IRepository. The expected names, ages and
 * order amounts come from the rows the DbTest base provides.
 */
using PeachEntityFramework.Core;

namespace PeachEntityFramework.Tests;

public class RepositoryTests : DbTest
{
    [Fact]
    public void GetFindsByPrimaryKey()
    {
        IRepository<Person> people = Db.People;
        Assert.Equal("Cid", people.Get(3).Name);
        Assert.Null(people.Get(42));
        // The key is passed as a long here while the other calls use int, and it still finds
        // person 5.
        Assert.Equal(60, Db.People.Get(5L).Age);
    }

    [Fact]
    public void GetIncludingLoadsTheSelectedChildren()
    {
        IRepository<Person> people = Db.People;
        var ann = people.GetIncluding(1, p => p.Orders, p => p.FirstOrder);
        Assert.Equal(new[] { 10.50m, 20.00m }, ann.Orders.Select(o => o.Amount).OrderBy(a => a));
        Assert.Equal(1, ann.FirstOrder.PersonId);

        var cid = people.GetIncluding(3, p => p.Orders);
        Assert.Equal(5.00m, cid.Orders.Single().Amount);
        // Cid has one order but FirstOrder was not among the selected children, so it stays null.
        Assert.Null(cid.FirstOrder);

        // A person with no orders gets an empty Orders collection, not null. An unknown key gives
        // a null person.
        Assert.Empty(people.GetIncluding(2, p => p.Orders).Orders);
        Assert.Null(people.GetIncluding(42, p => p.Orders));
    }
}
