using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Turns every value in the SQL of a query into a named parameter: the constants, and the
    /// parameters of a compiled query's lambda. Nulls stay, so that the SQL can say IS NULL. The
    /// projector is visited too, for the queries nested in it; ProjectionBuilder reads a value
    /// there back as it was.
    /// </summary>
    internal class Parameterizer : DbExpressionVisitor
    {
        int count;

        internal static Expression Parameterize(Expression expression)
        {
            return new Parameterizer().Visit(expression);
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            if (c.Value == null || c.Value is IQueryable)
                return c;
            return new NamedValueExpression("p" + count++, c);
        }

        protected override Expression VisitParameter(ParameterExpression p)
        {
            return new NamedValueExpression("p" + count++, p);
        }
    }
}
