/*
 * Collapses a select whose FROM is another select into one select, whenever CanMergeWithFrom finds
 * the merged SQL keeps the same meaning. The tree is merged bottom-up. SubqueryRemover lifts the
 * inner select out of the FROM and rewrites the outer column references into the inner column
 * expressions, and then the two selects' clauses are combined.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Merges a select into the select it is read from, wherever the SQL means the same after the
    /// merge, so one LINQ operator after another becomes one SELECT.
    /// </summary>
    internal class RedundantSubqueryRemover : DbExpressionVisitor
    {
        internal static Expression Remove(Expression expression)
        {
            return new RedundantSubqueryRemover().Visit(expression);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            // Children are visited first, so a chain such as Where(a).Where(b).Where(c) has
            // already shrunk below this select.
            select = (SelectExpression)base.VisitSelect(select);
            // This is a loop because after one merge the new FROM may itself be a select that can
            // be merged.
            while (select.From is SelectExpression fromSelect && CanMergeWithFrom(select, fromSelect))
            {
                select = (SelectExpression)SubqueryRemover.Remove(select, fromSelect);
                var where = select.Where;
                if (fromSelect.Where != null)
                    where = where != null ? Expression.AndAlso(fromSelect.Where, where) : fromSelect.Where;
                // CanMergeWithFrom rejects the case where both sides order, and likewise where
                // both group, so at most one side supplies each list; the same holds for Skip and
                // Take below.
                var orderBy = select.OrderBy.Count > 0 ? select.OrderBy : fromSelect.OrderBy;
                var groupBy = select.GroupBy.Count > 0 ? select.GroupBy : fromSelect.GroupBy;
                select = new SelectExpression(select.Type, select.Alias, select.Columns, select.From, where, orderBy, groupBy,
                    select.IsDistinct, select.Skip ?? fromSelect.Skip, select.Take ?? fromSelect.Take);
            }
            return select;
        }

        static bool HasAggregates(SelectExpression select)
        {
            return select.Columns.Any(c => c.Expression is AggregateExpression);
        }

        static bool CanMergeWithFrom(SelectExpression select, SelectExpression fromSelect)
        {
            bool selHasGroupOrAggregates = select.GroupBy.Count > 0 || HasAggregates(select);
            bool selIsFiltered = select.Where != null || select.OrderBy.Count > 0 || select.Skip != null || select.IsDistinct || selHasGroupOrAggregates;
            if (fromSelect.IsDistinct)
                return false;
            // a WHERE over grouped rows would have to be a HAVING
            if ((fromSelect.GroupBy.Count > 0 || HasAggregates(fromSelect)) && (select.Where != null || selHasGroupOrAggregates))
                return false;
            // LIMIT and OFFSET apply last, so nothing may follow them
            if (fromSelect.Take != null && (selIsFiltered || select.Take != null))
                return false;
            // Skip(10).Take(5) still merges, because the inner OFFSET 10 and the outer LIMIT 5
            // keep their order inside one SELECT.
            if (fromSelect.Skip != null && selIsFiltered)
                return false;
            // An inner ORDER BY survives the merge only while the outer select neither orders,
            // groups, aggregates nor is distinct.
            if (fromSelect.OrderBy.Count > 0 && (select.OrderBy.Count > 0 || selHasGroupOrAggregates || select.IsDistinct))
                return false;
            return true;
        }
    }

    /// <summary>
    /// Takes the given selects out of the FROM they stand in, reading their column expressions in
    /// place of their columns.
    /// </summary>
    internal class SubqueryRemover : DbExpressionVisitor
    {
        readonly HashSet<SelectExpression> selectsToRemove;
        readonly Dictionary<string, Dictionary<string, Expression>> map;

        SubqueryRemover(IEnumerable<SelectExpression> selectsToRemove)
        {
            this.selectsToRemove = new HashSet<SelectExpression>(selectsToRemove);
            // Maps alias to column name to the expression that column declares; duplicate aliases,
            // or duplicate column names within one select, make ToDictionary throw.
            map = this.selectsToRemove.ToDictionary(s => s.Alias, s => s.Columns.ToDictionary(c => c.Name, c => c.Expression));
        }

        internal static Expression Remove(SelectExpression outerSelect, params SelectExpression[] selectsToRemove)
        {
            return new SubqueryRemover(selectsToRemove).Visit(outerSelect);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            // A removed select is replaced by its own source, which is visited so that removals
            // nested inside it are resolved too.
            return selectsToRemove.Contains(select) ? Visit(select.From) : base.VisitSelect(select);
        }

        protected override Expression VisitColumn(ColumnExpression column)
        {
            // If the inner select declares Name as t0.Name, the outer t1.Name becomes t0.Name; the
            // result is visited again in case it names another removed select.
            return map.TryGetValue(column.Alias, out var nameMap) && nameMap.TryGetValue(column.Name, out var expression)
                ? Visit(expression)
                : column;
        }
    }
}
