/*
 * Prunes select columns by recording, in allColumnsUsed, every column reference it meets under the
 * alias it points at. Each select then keeps only the columns marked under its own alias. This
 * works only because of visit order: projectors, join conditions and a select's own clauses are
 * visited before the sources they read from, so the marks exist before an inner select is pruned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Drops the columns of inner selects that nothing outside them reads.
    /// </summary>
    internal class UnusedColumnRemover : DbExpressionVisitor
    {
        /// <summary>
        /// Maps alias to the column names read so far; VisitColumn and VisitSubquery fill it, and
        /// VisitSelect reads and clears it.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> allColumnsUsed = new Dictionary<string, HashSet<string>>();

        internal static Expression Remove(Expression expression)
        {
            return new UnusedColumnRemover().Visit(expression);
        }

        void MarkColumnAsUsed(string alias, string name)
        {
            if (!allColumnsUsed.TryGetValue(alias, out var columns))
                allColumnsUsed[alias] = columns = new HashSet<string>();
            columns.Add(name);
        }

        bool IsColumnUsed(string alias, string name)
        {
            return allColumnsUsed.TryGetValue(alias, out var columns) && columns.Contains(name);
        }

        protected override Expression VisitColumn(ColumnExpression column)
        {
            MarkColumnAsUsed(column.Alias, column.Name);
            return column;
        }

        protected override Expression VisitSubquery(SubqueryExpression subquery)
        {
            // the single column of a scalar or IN subquery is read by the expression around it
            if ((subquery is ScalarExpression || subquery is InExpression) && subquery.Select != null && subquery.Select.Columns.Count > 0)
                MarkColumnAsUsed(subquery.Select.Alias, subquery.Select.Columns[0].Name);
            return base.VisitSubquery(subquery);
        }

        /// <summary>
        /// The columns and clauses are visited before the source, so every use is marked before
        /// the inner selects are pruned.
        /// </summary>
        protected override Expression VisitSelect(SelectExpression select)
        {
            var columns = select.Columns;
            var alternate = new List<ColumnDeclaration>();
            bool changed = false;
            foreach (var decl in columns)
            {
                // A DISTINCT select keeps all of its columns, because every column decides which
                // rows count as distinct.
                if (select.IsDistinct || IsColumnUsed(select.Alias, decl.Name))
                {
                    // Only kept columns are visited, so nothing a dropped column reads is ever
                    // marked; if the outer select drops an Age column that read t0.Age, then t0's
                    // Age can be dropped as well.
                    var e = Visit(decl.Expression);
                    changed |= e != decl.Expression;
                    alternate.Add(e == decl.Expression ? decl : new ColumnDeclaration(decl.Name, e));
                }
                else
                {
                    // Dropping a column counts as a change even when nothing else in the select
                    // differs.
                    changed = true;
                }
            }
            var take = Visit(select.Take);
            var skip = Visit(select.Skip);
            var groupBy = VisitExpressionList(select.GroupBy);
            var orderBy = VisitOrderBy(select.OrderBy);
            var where = Visit(select.Where);
            var from = Visit(select.From);
            // This select's own columns were filtered above, so its marks are no longer needed and
            // are removed before returning.
            allColumnsUsed.Remove(select.Alias);
            // The select is rebuilt only when something changed, compared by reference; otherwise
            // the same instance goes back to the caller.
            if (changed || take != select.Take || skip != select.Skip || groupBy != select.GroupBy || orderBy != select.OrderBy || where != select.Where || from != select.From)
                return new SelectExpression(select.Type, select.Alias, alternate, from, where, orderBy, groupBy, select.IsDistinct, skip, take);
            return select;
        }

        protected override Expression VisitJoin(JoinExpression join)
        {
            // the condition reads columns of both sides, so it is marked first
            var condition = Visit(join.Condition);
            var right = VisitSource(join.Right);
            var left = VisitSource(join.Left);
            if (left != join.Left || right != join.Right || condition != join.Condition)
                return new JoinExpression(join.Type, join.Join, left, right, condition);
            return join;
        }

        protected override Expression VisitProjection(ProjectionExpression projection)
        {
            // The projector reads the top select's columns, so it is visited before the source;
            // otherwise the top select would find none of its columns marked and would drop them
            // all unless it is distinct.
            var projector = Visit(projection.Projector);
            // VisitSelect in this class returns a SelectExpression on both of its paths, so the
            // cast holds for a select source.
            var source = (SelectExpression)Visit(projection.Source);
            if (projector != projection.Projector || source != projection.Source)
                return new ProjectionExpression(source, projector, projection.Aggregator);
            return projection;
        }
    }
}
