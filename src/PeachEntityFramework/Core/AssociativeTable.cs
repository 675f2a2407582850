/*
 * A BaseTable subtype that adds only constructors, passing the provider and optional expression
 * straight to the base class.
 */
using System.Linq.Expressions;
using Peach.Entity.Framework.Core.Core.Helpers;

namespace PeachEntityFramework.Core;

public class AssociativeTable<TEntity> : BaseTable<TEntity>
{
    public AssociativeTable(DBContextProvider provider) : base(provider)
    {
    }

    public AssociativeTable(DBContextProvider provider, Expression expression) : base(provider, expression)
    {
    }
}
