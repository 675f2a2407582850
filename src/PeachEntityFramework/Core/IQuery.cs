using System.Linq;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// A query over the database that can be ordered further.
    /// </summary>
    public interface IQuery : IOrderedQueryable
    {
    }

    public interface IQuery<T> : IOrderedQueryable<T>, IQuery
    {
    }

    /// <summary>
    /// A read-only source of rows: a view, or the reading side of a table.
    /// </summary>
    public interface IView<T> : IQuery<T>
    {
    }
}
