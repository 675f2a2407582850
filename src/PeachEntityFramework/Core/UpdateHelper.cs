/*
 * Turns LINQ predicate expression trees into SQL WHERE text. GetWhereClause walks the lambda body
 * through HandleNode, which picks a handler by node kind: binary nodes become "(left op right)",
 * members of the lambda parameter become bare column names, and captured values, static members
 * and method calls are evaluated in process and emitted as quoted literals with single quotes
 * doubled. An instance Contains call on a captured collection becomes an IN list. GetValueAsString
 * builds comparison text by a separate route, and GetPropertyName reads the member name from a
 * selector lambda.
 */
using System;
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using PeachEntityFramework.ContextGenerator;

namespace PeachEntityFramework.Core;

internal sealed class UpdateHelper
{
    public static string GetWhereClause<T>(Expression<Func<T, bool>> expression)
    {
        return HandleNode(expression.Body);
    }

    private static string CreateWhereString(Expression expression)
    {
        var key = GetEqualty(expression.NodeType);
        var leftNode = GetLeftNode(expression);
        var rightNode = GetRightNode(expression);

        var left = HandleNode(leftNode);
        var right = HandleNode(rightNode);
        // A comparison with NULL is written IS NULL or IS NOT NULL.
        if (right == "NULL") key = GetNullEqualty(key);

        // Constants are always quoted, even numbers, so x => x.Age > 5 gives "(Age > '5')".
        var initString = string.Format("({0} {1} {2})", left, key, right);

        return initString;
    }

    private static string HandleNode(Expression expression)
    {
        if (expression is ConstantExpression)
        {
            var constExp = (ConstantExpression)expression;
            // A null constant stays unquoted so CreateWhereString can recognise it, while a string
            // "NULL" renders as "'NULL'" and keeps the "=" operator.
            if (constExp.Value == null) return "NULL";
            return string.Format("'{0}'", EscapeSqlValue(constExp.Value));
        }

        if (expression is MemberExpression)
        {
            return FromMemberExpression((MemberExpression)expression);
        }

        if (expression is BinaryExpression)
        {
            return CreateWhereString(expression);
        }

        if (expression is UnaryExpression)
        {
            return FromUnaryExpression((UnaryExpression)expression);
        }

        if (expression is MethodCallExpression)
        {
            return FromMethodExpression((MethodCallExpression)expression, expression.NodeType);
        }

        // Node kinds with no branch here, such as a bare parameter, render as empty text.
        return "";
    }


    private static string FromMethodExpression(MethodCallExpression expression, ExpressionType expressionType)
    {
        if (expression.Arguments.Count > 0)
        {
            var memberExpression = expression.Arguments[0] as MemberExpression;

            if (memberExpression != null)
            {
                // Matches calls like ids.Contains(x.Id): the result is "Id  IN ('1','2')", or "Id
                // NOT IN (...)" when FromUnaryExpression passes Not; from HandleNode the type is
                // Call, so no NOT is added.
                if (memberExpression.Expression.NodeType == ExpressionType.Parameter &&
                    expression.Method.Name == "Contains")
                {
                    var str = FromMemberExpression((MemberExpression)expression.Object);

                    str = string.Format("{0} {1} IN ({2})", memberExpression.Member.Name,
                        (expressionType == ExpressionType.Not ? "NOT" : ""), str);

                    return str;
                }
            }
        }

        // Any other call is compiled into a parameterless lambda and run, so it must not refer to
        // the lambda parameter.
        dynamic result = Expression.Lambda(expression, []).Compile().DynamicInvoke();
        return string.Format("'{0}'", EscapeSqlValue(result));
    }


    private static string FromMemberExpression(MemberExpression expression)
    {
        // A captured local appears as a field of a closure object held in a constant; its value is
        // read by reflection from that instance.
        if (expression.Expression is ConstantExpression)
        {
            var constantExpression = (ConstantExpression)expression.Expression;

            var type = expression.Member.ReflectedType;

            if (type != null)
            {
                var val = expression.Member is FieldInfo field
                    ? field.GetValue(constantExpression.Value)
                    : ((PropertyInfo)expression.Member).GetValue(constantExpression.Value);
                // Strings are tested before IEnumerable because a string is also a sequence of
                // chars and would otherwise be split.
                if (val is string)
                {
                    return string.Format("'{0}'", EscapeSqlValue(val));
                }

                // A collection renders as "'a','b'" with no parentheses, which the Contains branch
                // adds; an empty collection yields "", giving "IN ()".
                if (val is IEnumerable)
                {
                    var list = (IEnumerable)val;
                    var valAsStr = "";
                    var isFirst = true;

                    foreach (var current in list)
                    {
                        if (!isFirst)
                        {
                            valAsStr += ",";
                        }

                        valAsStr += string.Format("'{0}'", EscapeSqlValue(current));
                        isFirst = false;
                    }

                    return valAsStr;
                }

                return string.Format("'{0}'", EscapeSqlValue(val));
            }
        }

        // A static member has no instance expression and is read like a nested one.
        if (expression.Expression is MemberExpression || expression.Expression == null)
        {
            // Covers chains like filter.Id or DateTime.Now by compiling and running the member
            // access.
            dynamic result = Expression.Lambda(expression, []).Compile().DynamicInvoke();
            return string.Format("'{0}'", EscapeSqlValue(result));
        }

        if (expression.Expression is ParameterExpression)
        {
            // A member of the lambda parameter is emitted unquoted as a column named after the
            // member.
            return expression.Member.Name;
        }

        throw new Exception($"Problem with {expression}");
    }

    private static string FromUnaryExpression(UnaryExpression expression)
    {
        var operand = expression.Operand;
        // The SQL type name for the CAST comes from the conversion's target type via
        // TypeConvertor.
        var asString = TypeConvertor.ToSqlDbType(expression.Type).ToString();
        if (operand.NodeType == ExpressionType.MemberAccess)
        {
            dynamic name = ((MemberExpression)operand).Member.Name;
            try
            {
                // Running the conversion works only for captured values; if it refers to the
                // lambda parameter, the exception is swallowed and the column name is kept, giving
                // "CAST(Status AS ...)".
                var value = Expression.Lambda(expression, []).Compile().DynamicInvoke();
                name = string.Format("'{0}'", EscapeSqlValue(value));
            }
            catch (Exception)
            {
            }

            return $"CAST({name} AS {asString})";
        }

        if (operand.NodeType == ExpressionType.Call)
        {
            // The unary node type is passed on so a Not over Contains produces NOT IN.
            return FromMethodExpression((MethodCallExpression)operand, expression.NodeType);
        }

        throw new Exception($"Need To Handle {operand.NodeType}");
    }

    private static object? GetObject(MemberExpression? expression)
    {
        if (expression == null)
        {
            return null;
        }

        try
        {
            // Evaluates the object that owns the member, not the member itself; any failure is
            // replaced by a generic exception without the original one.
            var result = Expression.Lambda(expression.Expression, []).Compile().DynamicInvoke();

            return result;
        }
        catch (Exception)
        {
            throw new Exception($"GetObject does not undertand type: {expression.Expression.GetType()} Please fix it");
        }
    }


    public static string GetValueAsString(Expression expression)
    {
        var str = "";

        var key = GetEqualty(expression.NodeType);

        var leftNode = GetLeftNode(expression);
        var rightNode = GetRightNode(expression);

        // first do the left node
        if (leftNode is MemberExpression)
        {
            var me = leftNode as MemberExpression;
            // Builds a template such as "(Name = '{0}')" whose placeholder is filled by one of the
            // branches below.
            str = string.Format("({0} {1} '{2}')", me.Member.Name, key, "{0}");
        }

        if (rightNode is ConstantExpression { Value: null } && leftNode is MemberExpression column)
        {
            // A null right-hand constant replaces the template with "(Name IS NULL)" or "(Name IS
            // NOT NULL)".
            str = $"({column.Member.Name} {GetNullEqualty(key)} NULL)";
        }
        else if (rightNode is ConstantExpression)
        {
            var ce = rightNode as ConstantExpression;
            str = string.Format(str, EscapeSqlValue(ce.Value));
        }
        else if (rightNode is MemberExpression)
        {
            var me = rightNode as MemberExpression;

            var ce = me.Expression as ConstantExpression;

            if (ce != null)
            {
                var type = me.Member.ReflectedType;

                if (type != null)
                {
                    var val = me.Member is FieldInfo field
                        ? field.GetValue(ce.Value)
                        : ((PropertyInfo)me.Member).GetValue(ce.Value);

                    str = string.Format(str, EscapeSqlValue(val));
                }
            }

            // Nested or static members are evaluated by compiling the member access.
            if (me.Expression is MemberExpression || me.Expression == null)
            {
                var value = Expression.Lambda(me, []).Compile().DynamicInvoke();

                str = string.Format(str, EscapeSqlValue(value));
            }
        }
        else if (rightNode is MethodCallExpression)
        {
            var value = Expression.Lambda(rightNode as MethodCallExpression, []).Compile().DynamicInvoke();
            str = string.Format(str, EscapeSqlValue(value));
        }

        // When the left side is not a member, for example an AndAlso of two comparisons, both
        // sides are built recursively: x.A == 1 && x.B == 2 gives "((A = '1') AND (B = '2'))".
        if (str == "")
        {
            var left = GetValueAsString(leftNode);
            var right = GetValueAsString(rightNode);

            str = string.Format("({0} {1} {2})", left, key, right);
        }

        return str;
    }

    private static string? EscapeSqlValue(object? value)
    {
        // Doubles single quotes, so O'Brien becomes O''Brien; a null value returns null, which
        // string.Format renders as empty text.
        return value?.ToString()?.Replace("'", "''");
    }

    private static Expression GetLeftNode(Expression expression)
    {
        dynamic dExpr = expression;

        // For a call with two or more arguments, such as a static two-argument comparison, the
        // first argument is the left side; a call with fewer arguments is used as both sides.
        if (expression.NodeType == ExpressionType.Call)
        {
            if (dExpr.Arguments.Count > 1)
            {
                return dExpr.Arguments[0];
            }

            return expression;
        }

        // Resolved at run time, so a node with no Left member, such as a unary node, throws a
        // binder exception here.
        return (Expression)dExpr.Left;
    }


    private static Expression GetRightNode(Expression expression)
    {
        dynamic dExpr = expression;

        if (expression.NodeType == ExpressionType.Call)
        {
            if (dExpr.Arguments.Count > 1)
            {
                return dExpr.Arguments[1];
            }

            return expression;
        }

        return (Expression)dExpr.Right;
    }

    /// <summary>
    /// Node types with no case, including Call, yield an empty operator.
    /// </summary>
    private static string GetEqualty(ExpressionType expressionType)
    {
        switch (expressionType)
        {
            case ExpressionType.Equal:
                return "=";
            case ExpressionType.AndAlso:
                return "AND";
            case ExpressionType.OrElse:
                return "OR";
            case ExpressionType.NotEqual:
                return "<>";
            case ExpressionType.GreaterThan:
                return ">";
            case ExpressionType.LessThan:
                return "<";
            case ExpressionType.GreaterThanOrEqual:
                return ">=";
            case ExpressionType.LessThanOrEqual:
                return "<=";
            default:
                return "";
        }
    }

    private static string GetNullEqualty(string key)
    {
        // Only "=" and "<>" change for NULL comparisons; any other operator is returned unchanged.
        return key == "=" ? "IS" : key == "<>" ? "IS NOT" : key;
    }

    public static string GetPropertyName<P, T>(Expression<Func<P, T>> expression)
    {
        MemberExpression? memberExpression = null;

        // A value-type member selected into an object result is wrapped in a Convert node, such as
        // x => (object)x.Age, so the operand is unwrapped; a body that is not a member access
        // throws InvalidCastException.
        var unary = expression.Body as UnaryExpression;
        if (unary != null)
        {
            memberExpression = (MemberExpression)unary.Operand;
        }
        else
        {
            memberExpression = (MemberExpression)expression.Body;
        }

        return memberExpression.Member.Name;
    }
}
