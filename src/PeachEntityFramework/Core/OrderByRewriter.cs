/*
 * Carries ORDER BY terms up the select tree in one visit. Each select first visits its sources,
 * which leave their orderings in a shared list. It then puts its own orderings in front, decides
 * whether it may keep an ORDER BY, and rebinds what is left to its own alias so the enclosing
 * select can use them. A flag, saved and restored around each select, tells the outermost select
 * from nested ones. Subqueries and the two sides of a join keep their gathered orderings apart.
 * Rewrite uses a new rewriter per tree because both fields carry state through the visit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Moves the ORDER BY of inner selects out to the outermost select, where SQL keeps it; an
    /// inner select keeps its own only when a LIMIT or OFFSET needs it.
    /// </summary>
    internal class OrderByRewriter : DbExpressionVisitor
    {
        /// <summary>
        /// Orderings collected from the selects below the one being visited, already bound to the
        /// alias of the last select that passed them on; null when there are none.
        /// </summary>
        List<OrderExpression> gatheredOrderings;
        /// <summary>
        /// Starts true and is cleared on entering each select, so only the first select reached
        /// sees it as true and counts as outermost.
        /// </summary>
        bool isOuterMostSelect = true;

        internal static Expression Rewrite(Expression expression)
        {
            return new OrderByRewriter().Visit(expression);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            // The caller's value tells this select whether it is outermost; the field is cleared
            // for its children and restored in finally even if the visit throws.
            bool saveIsOuterMostSelect = isOuterMostSelect;
            try
            {
                isOuterMostSelect = false;
                select = (SelectExpression)base.VisitSelect(select);
                bool hasOrderBy = select.OrderBy.Count > 0;
                bool hasGroupBy = select.GroupBy.Count > 0;
                // Only the outermost select, or one whose LIMIT or OFFSET depends on row order,
                // may keep an ORDER BY at all.
                bool canHaveOrderBy = saveIsOuterMostSelect || select.Take != null || select.Skip != null;
                // Gathered orderings may be placed only where they still mean row order: not after
                // a GROUP BY, DISTINCT or aggregate column.
                bool canReceiveOrderings = canHaveOrderBy && !hasGroupBy && !select.IsDistinct && !select.Columns.Any(c => c.Expression is AggregateExpression);
                // The select's own orderings go in front of the gathered ones, so they are sorted
                // on first.
                if (hasOrderBy)
                    PrependOrderings(select.OrderBy);
                IEnumerable<OrderExpression> orderings = null;
                // A select that can receive takes its own orderings plus the gathered ones, one
                // that can only keep an ORDER BY keeps just its own, and any other select loses
                // its ORDER BY.
                if (canReceiveOrderings)
                    orderings = gatheredOrderings;
                else if (canHaveOrderBy)
                    orderings = select.OrderBy;
                // Orderings travel upward only from an inner select whose rows are not regrouped
                // or deduplicated.
                bool canPassOnOrderings = !saveIsOuterMostSelect && !hasGroupBy && !select.IsDistinct;
                var columns = select.Columns;
                if (gatheredOrderings != null)
                {
                    if (canPassOnOrderings)
                    {
                        // Rebinding makes the orderings read through this select's columns, adding
                        // any column they need, so the enclosing select can refer to them by this
                        // select's alias.
                        var producedAliases = AliasesProduced.Gather(select.From);
                        var rebound = RebindOrderings(gatheredOrderings, select.Alias, producedAliases, ref columns);
                        gatheredOrderings = null;
                        PrependOrderings(rebound);
                    }
                    else
                    {
                        // A select that cannot pass them on drops the gathered orderings here.
                        gatheredOrderings = null;
                    }
                }
                // A new select is built only when the orderings or the columns object changed.
                if (orderings != select.OrderBy || columns != select.Columns)
                    select = new SelectExpression(select.Type, select.Alias, columns, select.From, select.Where, orderings?.ToList(), select.GroupBy, select.IsDistinct, select.Skip, select.Take);
                return select;
            }
            finally
            {
                isOuterMostSelect = saveIsOuterMostSelect;
            }
        }

        protected override Expression VisitSubquery(SubqueryExpression subquery)
        {
            // A subquery's orderings stay its own: the gathered list is set aside while it is
            // visited and restored afterwards, so none cross between the subquery and the
            // enclosing select.
            var saveOrderings = gatheredOrderings;
            gatheredOrderings = null;
            var result = base.VisitSubquery(subquery);
            gatheredOrderings = saveOrderings;
            return result;
        }

        protected override Expression VisitJoin(JoinExpression join)
        {
            // keep the orderings of the left side while the right side is visited
            var left = VisitSource(join.Left);
            var leftOrders = gatheredOrderings;
            gatheredOrderings = null;
            var right = VisitSource(join.Right);
            // Left orderings go in front of the right ones, so rows sort by the left side's terms
            // first.
            PrependOrderings(leftOrders);
            var condition = Visit(join.Condition);
            if (left != join.Left || right != join.Right || condition != join.Condition)
                return new JoinExpression(join.Type, join.Join, left, right, condition);
            return join;
        }

        void PrependOrderings(IList<OrderExpression> newOrderings)
        {
            if (newOrderings == null)
                return;
            gatheredOrderings ??= new List<OrderExpression>();
            // New orderings take the front, ahead of those gathered before.
            gatheredOrderings.InsertRange(0, newOrderings);
            // trim off the same column named twice
            var unique = new HashSet<string>();
            // RemoveAll keeps the first occurrence, so [a, b] prepended to [b] gives [a, b];
            // orderings that are not plain columns are never removed.
            gatheredOrderings.RemoveAll(o => o.Expression is ColumnExpression column && !unique.Add(column.Alias + ":" + column.Name));
        }

        /// <summary>
        /// Re-expresses the orderings through the columns of the select that carries alias, adding
        /// a column for each one that is not there yet.
        /// </summary>
        static List<OrderExpression> RebindOrderings(IEnumerable<OrderExpression> orderings, string alias, HashSet<string> existingAliases, ref System.Collections.ObjectModel.ReadOnlyCollection<ColumnDeclaration> existingColumns)
        {
            List<ColumnDeclaration> newColumns = null;
            var newOrderings = new List<OrderExpression>();
            foreach (var ordering in orderings)
            {
                var expr = ordering.Expression;
                var column = expr as ColumnExpression;
                // An ordering on a column from outside this select's sources cannot be expressed
                // through it and is dropped.
                if (column != null && !existingAliases.Contains(column.Alias))
                    continue;
                foreach (var decl in existingColumns)
                {
                    // An ordering matches a declared column by being the same expression object,
                    // or a column with the same alias and name.
                    if (decl.Expression == ordering.Expression ||
                        (column != null && decl.Expression is ColumnExpression declColumn && column.Alias == declColumn.Alias && column.Name == declColumn.Name))
                    {
                        expr = new ColumnExpression(ordering.Expression.Type, alias, decl.Name);
                        break;
                    }
                }
                if (expr == ordering.Expression)
                {
                    // Columns are copied once, on the first ordering that needs a new one; the
                    // name is the column's name, or c for other expressions, plus the count: with
                    // three columns, Name becomes Name3.
                    newColumns ??= new List<ColumnDeclaration>(existingColumns);
                    var name = (column?.Name ?? "c") + newColumns.Count;
                    newColumns.Add(new ColumnDeclaration(name, ordering.Expression));
                    expr = new ColumnExpression(expr.Type, alias, name);
                }
                newOrderings.Add(new OrderExpression(ordering.OrderType, expr));
            }
            // The caller's columns are replaced only when some were added.
            if (newColumns != null)
                existingColumns = newColumns.AsReadOnly();
            return newOrderings;
        }
    }
}
