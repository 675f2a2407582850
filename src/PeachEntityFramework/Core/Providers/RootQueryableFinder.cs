using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core.Providers
{
    /// <summary>
    /// This visitor records the first node, in visit order, whose type implements IQueryable.
    /// </summary>
    internal class RootQueryableFinder : DbExpressionVisitor
    {
        private Expression root;

        /// <summary>
        /// Finds the specified expression.
        /// In simple terms, the Find method takes an expression tree as input 
        /// and uses an instance of RootQueryableFinder
        /// to locate and return the root queryable object within that expression tree.
        /// This root queryable object can then be
        /// further analyzed or operated upon as needed in your code.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>A Expression</returns>
        /// <remarks>This is a simple utility function for finding the root Expression in an expression tree</remarks> 
        internal static Expression Find(Expression expression)
        {
            // A new instance is made on each call because root keeps state. Reusing a finder would
            // return the earlier result.
            RootQueryableFinder finder = new RootQueryableFinder();
            finder.Visit(expression);
            // This returns null when no node in the tree is IQueryable.
            return finder.root;
        }

        /// <summary>
        /// Visits the specified exp.
        /// </summary>
        /// <param name="exp">The exp.</param>
        /// <returns>A Expression</returns>
        protected override Expression Visit(Expression exp)
        {
            // The base visit runs first, so child nodes are checked before this node. The node
            // that sets root is therefore the innermost queryable, not the outermost call.
            Expression result = base.Visit(exp);
            // Only the first match is kept. Later IQueryable nodes do not overwrite it.
            if (this.root == null && result != null && typeof(IQueryable).IsAssignableFrom(result.Type))
            {
                this.root = result;
            }
            return result;
        }
    }
}
