using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Turns every value in the SQL of a query into a named parameter: the constants, and the
    /// parameters of a compiled query's lambda. Nulls stay, so that the SQL can say IS NULL.
    /// </summary>
    internal class Parameterizer : DbExpressionVisitor
    {
        int count;
        bool reading;

        internal static Expression Parameterize(Expression expression)
        {
            return new Parameterizer().Visit(expression);
        }

        protected override Expression VisitProjection(ProjectionExpression projection)
        {
            // the projector is run while reading, not sent to the database; only the queries
            // nested in it are
            var source = (SelectExpression)Visit(projection.Source);
            var saveReading = reading;
            reading = true;
            var projector = Visit(projection.Projector);
            reading = saveReading;
            return source != projection.Source || projector != projection.Projector ? new ProjectionExpression(source, projector, projection.Aggregator) : projection;
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            var saveReading = reading;
            reading = false;
            var result = base.VisitSelect(select);
            reading = saveReading;
            return result;
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            if (c.Value == null || c.Value is IQueryable || reading)
                return c;
            return new NamedValueExpression("p" + count++, c);
        }

        protected override Expression VisitParameter(ParameterExpression p)
        {
            if (reading)
                return p;
            return new NamedValueExpression("p" + count++, p);
        }
    }
}
