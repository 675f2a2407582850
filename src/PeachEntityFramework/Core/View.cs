using Peach.Entity.Framework.Core.Core.Helpers;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    public class View<T> : Query<T>, IView<T>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="View{T}"/> class.
        /// </summary>
        /// <param name="provider">The provider.</param>

        public View(QueryProvider provider) : base(provider)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="View{T}"/> class.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <param name="expression">The expression.</param>
        public View(QueryProvider provider, Expression expression) : base(provider, expression)
        {
        }


        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {

            // The text shows the mapped table name of T, not the query expression, so two views
            // over the same entity print the same.
            return string.Format("View({0})", TableManager.GetTableName<T>());
        }

    }
}
