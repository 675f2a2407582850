/*
 * Collects into a set the alias of every select and table node reached from a query source
 * expression. Gather runs one visit on a fresh instance. Both overrides return the node without
 * visiting its children, so aliases nested inside a select are not collected. Repeated aliases
 * collapse into one entry.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core;

/// <summary>
///     Gathers the aliases ‘produced’ by a query source (set of TableExpression or SelectExpression)
/// </summary>
internal class AliasesProduced : DbExpressionVisitor
{
    private readonly HashSet<string> aliases;

    private AliasesProduced()
    {
        aliases = new HashSet<string>();
    }

    internal static HashSet<string> Gather(Expression source)
    {
        var gatherer = new AliasesProduced();
        gatherer.Visit(source);
        return gatherer.aliases;
    }

    protected override Expression VisitSelect(SelectExpression select)
    {
        aliases.Add(select.Alias);
        return select;
    }

    protected override Expression VisitTable(TableExpression table)
    {
        aliases.Add(table.Alias);
        return table;
    }
}
