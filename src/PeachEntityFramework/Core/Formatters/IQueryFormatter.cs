/*
 * Declares a formatter that renders a LINQ expression tree as a string.
 */
using System.Linq.Expressions;
using PeachEntityFramework.Core;

namespace PeachEntityFramework.Core.Formatters
{
    public interface IQueryFormatter
    {
        string Format(Expression expression);
    }
}
