/*
 * Pairs a projector expression with the column declarations it reads, as one unchangeable result:
 * both are set once by the internal constructor and only read back through internal properties, so
 * only this assembly uses it.
 */
using Peach.Entity.Framework.Core.Core.Helpers;
using System.Collections.ObjectModel;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    internal sealed class ProjectedColumns
    {
        Expression projector;
        ReadOnlyCollection<ColumnDeclaration> columns;

        internal ProjectedColumns(Expression projector, ReadOnlyCollection<ColumnDeclaration> columns)
        {
            this.projector = projector;
            this.columns = columns;
        }

        internal Expression Projector
        {
            get { return this.projector; }
        }

        internal ReadOnlyCollection<ColumnDeclaration> Columns
        {
            get { return this.columns; }
        }
    }
}
