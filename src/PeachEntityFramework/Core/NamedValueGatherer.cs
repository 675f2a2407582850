/*
 * Collects the named values in an expression tree: Gather runs a new visitor over the tree,
 * VisitNamedValue records each NamedValueExpression it reaches, and the result comes back as a
 * read-only list.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    //used to gather lambda paramaters from liq expressions
    internal class NamedValueGatherer : DbExpressionVisitor
    {
        /// <summary>
        /// A set, so a value equal to one already recorded is not added twice.
        /// </summary>
        private HashSet<NamedValueExpression> namedValues = new HashSet<NamedValueExpression>();

        private NamedValueGatherer()
        {
        }

        internal static ReadOnlyCollection<NamedValueExpression> Gather(Expression expr)
        {
            NamedValueGatherer gatherer = new NamedValueGatherer();
            gatherer.Visit(expr);
            return gatherer.namedValues.ToList().AsReadOnly();
        }

        #region overrids

        protected override Expression VisitNamedValue(NamedValueExpression value)
        {
            namedValues.Add(value);
            return value;
        }

        #endregion overrids
    }
}
