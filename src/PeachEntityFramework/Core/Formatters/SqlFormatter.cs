/*
 * Turns a translated query tree into one SQL string. Format replaces the shared builder, walks the
 * tree with this visitor and ends the text with a semicolon. Each override appends its own
 * fragment and visits its children in the order the SQL needs them, so the text is built left to
 * right in a single pass. Only a null constant is written inline, as NULL; any other constant
 * throws, so every value has to reach this class already as a named value. Parameters, object
 * construction and nested projections have no SQL form here and throw NotSupportedException.
 */
using System.Linq.Expressions;
using System.Text;

namespace PeachEntityFramework.Core.Formatters
{
    /// <summary>
    /// Writes a translated query as SQL: names in brackets, every value as a @parameter, LIMIT and
    /// OFFSET for paging, each statement ended by a semicolon so statements can run in one batch.
    /// </summary>
    internal class SqlFormatter : DbExpressionVisitor, IQueryFormatter
    {
        /// <summary>
        /// Output buffer shared by every visit method; it is replaced on each Format call, so one
        /// instance writes one query at a time.
        /// </summary>
        StringBuilder sb;

        public string Format(Expression expression)
        {
            sb = new StringBuilder();
            Visit(expression);
            return sb.Append(';').ToString();
        }

        static string Quote(string name) => "[" + name + "]";

        /// <summary>
        /// Looks through Convert nodes so that a null cast to a nullable or object type still
        /// counts as null.
        /// </summary>
        static bool IsNull(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert)
                e = ((UnaryExpression)e).Operand;
            return e is ConstantExpression { Value: null };
        }

        static bool IsBool(Expression e) => (Nullable.GetUnderlyingType(e.Type) ?? e.Type) == typeof(bool);

        /// <summary>
        /// Nullable types are unwrapped first. Integer means any primitive except bool, char, float
        /// and double, which leaves decimal out because decimal is not primitive.
        /// </summary>
        static bool IsInteger(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive && type != typeof(bool) && type != typeof(char) && type != typeof(float) && type != typeof(double);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            sb.Append("SELECT ");
            if (select.IsDistinct)
                sb.Append("DISTINCT ");
            // With no columns, SELECT 1 keeps the statement valid, for example inside an EXISTS
            // subquery.
            if (select.Columns.Count == 0)
                sb.Append('1');
            for (int i = 0; i < select.Columns.Count; i++)
            {
                var column = select.Columns[i];
                if (i > 0)
                    sb.Append(", ");
                Visit(column.Expression);
                // AS is written only when the result name differs from the column being read:
                // [t0].[Name] named Name is written bare, while the same column named Title
                // becomes [t0].[Name] AS [Title].
                if (column.Name != "" && !(column.Expression is ColumnExpression c && c.Name == column.Name))
                    sb.Append(" AS ").Append(Quote(column.Name));
            }
            if (select.From != null)
            {
                sb.Append(" FROM ");
                VisitSource(select.From);
            }
            if (select.Where != null)
            {
                sb.Append(" WHERE ");
                Visit(select.Where);
            }
            for (int i = 0; i < select.GroupBy.Count; i++)
            {
                sb.Append(i == 0 ? " GROUP BY " : ", ");
                Visit(select.GroupBy[i]);
            }
            for (int i = 0; i < select.OrderBy.Count; i++)
            {
                sb.Append(i == 0 ? " ORDER BY " : ", ");
                Visit(select.OrderBy[i].Expression);
                if (select.OrderBy[i].OrderType == OrderType.Descending)
                    sb.Append(" DESC");
            }
            // OFFSET is only written after a LIMIT, so Skip without Take writes LIMIT
            // 18446744073709551615, the largest ulong, followed by OFFSET and the skip value.
            if (select.Take != null || select.Skip != null)
            {
                sb.Append(" LIMIT ");
                if (select.Take != null)
                    Visit(select.Take);
                else
                    sb.Append(ulong.MaxValue);
                if (select.Skip != null)
                {
                    sb.Append(" OFFSET ");
                    Visit(select.Skip);
                }
            }
            return select;
        }

        protected override Expression VisitSource(Expression source)
        {
            switch (source)
            {
                case TableExpression table:
                    // The table name is written exactly as stored; only the alias is put in
                    // brackets.
                    sb.Append(table.Name).Append(" AS ").Append(Quote(table.Alias));
                    break;
                case SelectExpression select:
                    sb.Append('(');
                    Visit(select);
                    sb.Append(") AS ").Append(Quote(select.Alias));
                    break;
                case JoinExpression join:
                    VisitJoin(join);
                    break;
                default:
                    // Any source other than a table, a nested select or a join stops formatting.
                    throw new NotSupportedException($"The source '{source.NodeType}' is not supported");
            }
            return source;
        }

        protected override Expression VisitJoin(JoinExpression join)
        {
            VisitSource(join.Left);
            switch (join.Join)
            {
                case JoinType.CrossJoin: sb.Append(" CROSS JOIN "); break;
                case JoinType.LeftOuter: sb.Append(" LEFT OUTER JOIN "); break;
                case JoinType.InnerJoin: sb.Append(" INNER JOIN "); break;
                default: throw new NotSupportedException($"The join '{join.Join}' is not supported");
            }
            VisitSource(join.Right);
            // A cross join has no condition, so ON is written only when there is one.
            if (join.Condition != null)
            {
                sb.Append(" ON ");
                Visit(join.Condition);
            }
            return join;
        }

        protected override Expression VisitColumn(ColumnExpression column)
        {
            // An empty alias writes just the bracketed column name, with no table prefix.
            if (!string.IsNullOrEmpty(column.Alias))
                sb.Append(Quote(column.Alias)).Append('.');
            sb.Append(Quote(column.Name));
            return column;
        }

        protected override Expression VisitNamedValue(NamedValueExpression value)
        {
            sb.Append('@').Append(value.Name);
            return value;
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            // Only null may be written inline; any other value throws here.
            if (c.Value != null)
                throw new NotSupportedException($"The value '{c.Value}' must be sent as a parameter");
            sb.Append("NULL");
            return c;
        }

        protected override Expression VisitAggregate(AggregateExpression aggregate)
        {
            // Every aggregate type other than Count, Min, Max and Sum is written as AVG.
            sb.Append(aggregate.AggregateType switch
            {
                AggregateType.Count => "COUNT",
                AggregateType.Min => "MIN",
                AggregateType.Max => "MAX",
                AggregateType.Sum => "SUM",
                _ => "AVG"
            }).Append('(');
            if (aggregate.IsDistinct)
                sb.Append("DISTINCT ");
            // A missing argument writes *, as in COUNT(*).
            if (aggregate.Argument != null)
                Visit(aggregate.Argument);
            else
                sb.Append('*');
            sb.Append(')');
            return aggregate;
        }

        protected override Expression VisitSubquery(SubqueryExpression subquery)
        {
            switch (subquery)
            {
                case ExistsExpression exists:
                    sb.Append("EXISTS(");
                    Visit(exists.Select);
                    sb.Append(')');
                    break;
                case InExpression @in:
                    Visit(@in.Expression);
                    sb.Append(" IN (");
                    // An empty value list writes IN (NULL), which in SQL is never true, so the
                    // test matches no row instead of being invalid SQL.
                    if (@in.Select != null)
                        Visit(@in.Select);
                    else if (@in.Values.Count == 0)
                        sb.Append("NULL");
                    // The Select check keeps the value list from being written when a subquery
                    // fills the parentheses.
                    for (int i = 0; @in.Select == null && i < @in.Values.Count; i++)
                    {
                        if (i > 0)
                            sb.Append(", ");
                        Visit(@in.Values[i]);
                    }
                    sb.Append(')');
                    break;
                default:
                    // Any other subquery is a scalar subquery and is written as a bracketed
                    // SELECT.
                    sb.Append('(');
                    Visit(subquery.Select);
                    sb.Append(')');
                    break;
            }
            return subquery;
        }

        protected override Expression VisitUnary(UnaryExpression u)
        {
            switch (u.NodeType)
            {
                case ExpressionType.Not:
                    sb.Append("NOT (");
                    Visit(u.Operand);
                    sb.Append(')');
                    break;
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                    sb.Append("-(");
                    Visit(u.Operand);
                    sb.Append(')');
                    break;
                // Conversions and quotes write only their operand, so the SQL has no cast.
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.Quote:
                    Visit(u.Operand);
                    break;
                default:
                    throw new NotSupportedException($"The operator '{u.NodeType}' is not supported");
            }
            return u;
        }

        protected override Expression VisitBinary(BinaryExpression b)
        {
            // In SQL, = NULL is never true, so a comparison with null becomes IS NULL or IS NOT
            // NULL on the other side: x == null writes ([x] IS NULL).
            if ((b.NodeType == ExpressionType.Equal || b.NodeType == ExpressionType.NotEqual) && (IsNull(b.Left) || IsNull(b.Right)))
            {
                sb.Append('(');
                Visit(IsNull(b.Left) ? b.Right : b.Left);
                sb.Append(b.NodeType == ExpressionType.Equal ? " IS NULL)" : " IS NOT NULL)");
                return b;
            }
            if (b.NodeType == ExpressionType.Coalesce)
            {
                sb.Append("COALESCE(");
                Visit(b.Left);
                sb.Append(", ");
                Visit(b.Right);
                sb.Append(')');
                return b;
            }
            string op;
            switch (b.NodeType)
            {
                // On bool operands And and Or are logical; on other types they are bitwise & and
                // |.
                case ExpressionType.And: op = IsBool(b.Left) ? "AND" : "&"; break;
                case ExpressionType.AndAlso: op = "AND"; break;
                case ExpressionType.Or: op = IsBool(b.Left) ? "OR" : "|"; break;
                case ExpressionType.OrElse: op = "OR"; break;
                case ExpressionType.Equal: op = "="; break;
                case ExpressionType.NotEqual: op = "<>"; break;
                case ExpressionType.LessThan: op = "<"; break;
                case ExpressionType.LessThanOrEqual: op = "<="; break;
                case ExpressionType.GreaterThan: op = ">"; break;
                case ExpressionType.GreaterThanOrEqual: op = ">="; break;
                case ExpressionType.Add:
                // When the result is a string, + becomes || so the operands are joined as text.
                case ExpressionType.AddChecked: op = b.Type == typeof(string) ? "||" : "+"; break;
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked: op = "-"; break;
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked: op = "*"; break;
                // Integer division is written as DIV, so 7 / 2 gives 3 as it does in C#, while
                // other types use /.
                case ExpressionType.Divide: op = IsInteger(b.Type) ? "DIV" : "/"; break;
                case ExpressionType.Modulo: op = "%"; break;
                default: throw new NotSupportedException($"The operator '{b.NodeType}' is not supported");
            }
            // Every binary operation is bracketed, so operator precedence in SQL can never regroup
            // the operands.
            sb.Append('(');
            Visit(b.Left);
            sb.Append(' ').Append(op).Append(' ');
            Visit(b.Right);
            sb.Append(')');
            return b;
        }

        protected override Expression VisitConditional(ConditionalExpression c)
        {
            sb.Append("CASE WHEN ");
            Visit(c.Test);
            sb.Append(" THEN ");
            Visit(c.IfTrue);
            sb.Append(" ELSE ");
            Visit(c.IfFalse);
            sb.Append(" END");
            return c;
        }

        protected override Expression VisitMemberAccess(MemberExpression m)
        {
            if (m.Member.DeclaringType == typeof(string) && m.Member.Name == "Length")
                return Function("CHAR_LENGTH", m.Expression);
            // DateTime.Year, Month and Day become YEAR, MONTH and DAY called on the date.
            if (m.Member.DeclaringType == typeof(DateTime) && (m.Member.Name == "Year" || m.Member.Name == "Month" || m.Member.Name == "Day"))
                return Function(m.Member.Name.ToUpperInvariant(), m.Expression);
            // Nullable.Value writes the nullable operand itself, because SQL has no wrapper to
            // unwrap.
            if (m.Member.Name == "Value" && Nullable.GetUnderlyingType(m.Expression.Type) != null)
                return Visit(m.Expression);
            // HasValue is rewritten as a comparison with null and goes through VisitBinary, which
            // writes IS NOT NULL.
            if (m.Member.Name == "HasValue" && Nullable.GetUnderlyingType(m.Expression.Type) != null)
                return VisitBinary(Expression.NotEqual(m.Expression, Expression.Constant(null, m.Expression.Type)));
            throw new NotSupportedException($"The member '{m.Member.Name}' is not supported");
        }

        Expression Function(string name, params Expression[] args)
        {
            sb.Append(name).Append('(');
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                Visit(args[i]);
            }
            sb.Append(')');
            // The arguments are visited in order and separated by commas, so each one is appended
            // into the function's brackets.
            return args[0];
        }

        /// <summary>
        /// The searched value matches only itself: its %, _ and the escape character ! are escaped.
        /// </summary>
        void Like(Expression value, Expression pattern, bool before, bool after)
        {
            sb.Append('(');
            Visit(value);
            sb.Append(" LIKE ");
            if (before)
                sb.Append("'%' || ");
            sb.Append("REPLACE(REPLACE(REPLACE(");
            Visit(pattern);
            // The ! characters must be doubled first, or the ! put before % and _ would be doubled
            // again. Traced: 50%_! becomes 50%_!!, then 50!%_!!, then 50!%!_!!.
            sb.Append(", '!', '!!'), '%', '!%'), '_', '!_')");
            if (after)
                sb.Append(" || '%'");
            // The LIKE is bracketed so that the || concatenations around the pattern stay part of
            // it.
            sb.Append(" ESCAPE '!')");
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            if (m.Method.DeclaringType == typeof(string))
            {
                switch (m.Method.Name)
                {
                    // Contains, StartsWith and EndsWith differ only in where the % wildcards are
                    // added.
                    case "Contains" when m.Arguments.Count == 1:
                        Like(m.Object, m.Arguments[0], true, true);
                        return m;
                    case "StartsWith" when m.Arguments.Count == 1:
                        Like(m.Object, m.Arguments[0], false, true);
                        return m;
                    case "EndsWith" when m.Arguments.Count == 1:
                        Like(m.Object, m.Arguments[0], true, false);
                        return m;
                    // Instance and static string.Equals both become a plain =, with the same null
                    // handling as ==.
                    case "Equals" when m.Object != null && m.Arguments.Count == 1:
                        return VisitBinary(Expression.Equal(m.Object, m.Arguments[0]));
                    case "Equals" when m.Object == null && m.Arguments.Count == 2:
                        return VisitBinary(Expression.Equal(m.Arguments[0], m.Arguments[1]));
                    case "ToUpper" when m.Arguments.Count == 0:
                        return Function("UPPER", m.Object);
                    case "ToLower" when m.Arguments.Count == 0:
                        return Function("LOWER", m.Object);
                    case "Trim" when m.Arguments.Count == 0:
                        return Function("TRIM", m.Object);
                    // The argument is visited twice, so its SQL appears twice: once for the null
                    // test and once for the comparison with ''.
                    case "IsNullOrEmpty":
                        sb.Append('(');
                        Visit(m.Arguments[0]);
                        sb.Append(" IS NULL OR ");
                        Visit(m.Arguments[0]);
                        sb.Append(" = '')");
                        return m;
                }
            }
            else if (m.Method.Name == "Equals" && m.Object != null && m.Arguments.Count == 1)
            {
                sb.Append('(');
                Visit(m.Object);
                sb.Append(" = ");
                Visit(m.Arguments[0]);
                sb.Append(')');
                return m;
            }
            // Any other method call, string or not, stops formatting.
            throw new NotSupportedException($"The method '{m.Method.Name}' is not supported");
        }

        protected override Expression VisitProjection(ProjectionExpression projection)
        {
            // Nested sequences have to be split into separate queries before they reach this
            // class.
            throw new NotSupportedException("A nested sequence cannot be written as SQL");
        }

        protected override Expression VisitParameter(ParameterExpression p)
        {
            throw new NotSupportedException($"The parameter '{p.Name}' is not supported");
        }

        protected override Expression VisitNew(NewExpression nex)
        {
            throw new NotSupportedException($"The construction of '{nex.Type.Name}' cannot be written as SQL");
        }

        protected override Expression VisitMemberInit(MemberInitExpression init)
        {
            throw new NotSupportedException($"The construction of '{init.Type.Name}' cannot be written as SQL");
        }
    }
}
