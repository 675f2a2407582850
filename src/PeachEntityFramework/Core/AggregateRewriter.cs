/*
 * Rewrites a query tree so that each aggregate over a group is computed by the select that
 * declares the group's alias, and is then read back as a column of that select. Rewrite first
 * gathers every aggregate subquery node, keyed by its GroupByAlias, and then visits the tree. A
 * select whose alias has aggregates gains one column per aggregate, and the aggregate nodes met
 * later become references to those columns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Moves each aggregate over a group into the columns of the select that holds the GROUP BY,
    /// and reads it from there.
    /// </summary>
    internal class AggregateRewriter : DbExpressionVisitor
    {
        readonly ILookup<string, AggregateSubqueryExpression> lookup;
        readonly Dictionary<AggregateSubqueryExpression, Expression> map = new Dictionary<AggregateSubqueryExpression, Expression>();

        AggregateRewriter(Expression expr)
        {
            // The lookup is gathered from the untouched tree. Its nodes are the same objects the
            // later visit meets, because the base visitor reaches each node before any parent is
            // rebuilt.
            lookup = AggregateGatherer.Gather(expr).ToLookup(a => a.GroupByAlias);
        }

        internal static Expression Rewrite(Expression expr)
        {
            return new AggregateRewriter(expr).Visit(expr);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            // Children are visited first. In an outer select the base visits From before Columns,
            // so the group's select fills map before the aggregates that read it are reached.
            select = (SelectExpression)base.VisitSelect(select);
            if (lookup.Contains(select.Alias))
            {
                var aggColumns = new List<ColumnDeclaration>(select.Columns);
                foreach (var ae in lookup[select.Alias])
                {
                    // Names continue from the column count: a select with two columns gains agg2,
                    // then agg3.
                    var name = "agg" + aggColumns.Count;
                    aggColumns.Add(new ColumnDeclaration(name, ae.AggregateInGroupSelect));
                    map[ae] = new ColumnExpression(ae.Type, ae.GroupByAlias, name);
                }
                return new SelectExpression(select.Type, select.Alias, aggColumns, select.From, select.Where, select.OrderBy, select.GroupBy, select.IsDistinct, select.Skip, select.Take);
            }
            return select;
        }

        protected override Expression VisitAggregateSubquery(AggregateSubqueryExpression aggregate)
        {
            // An aggregate whose group select was not met first keeps its subquery form, visited
            // as usual.
            return map.TryGetValue(aggregate, out var mapped) ? mapped : Visit(aggregate.AggregateAsSubquery);
        }

        class AggregateGatherer : DbExpressionVisitor
        {
            readonly List<AggregateSubqueryExpression> aggregates = new List<AggregateSubqueryExpression>();

            internal static List<AggregateSubqueryExpression> Gather(Expression expression)
            {
                var gatherer = new AggregateGatherer();
                gatherer.Visit(expression);
                return gatherer.aggregates;
            }

            protected override Expression VisitAggregateSubquery(AggregateSubqueryExpression aggregate)
            {
                aggregates.Add(aggregate);
                return base.VisitAggregateSubquery(aggregate);
            }
        }
    }
}
