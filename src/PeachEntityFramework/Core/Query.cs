/*
 * Query<T> is a queryable whose expression is either a constant holding the instance itself, for a
 * root table, or a tree built by the provider. Enumerating it hands that expression to the
 * provider, which runs it. Filter answers a JqdtParams request with one batch of three statements:
 * a total count, a count of rows matching the search, and the paged rows. It then reads the three
 * result sets in that order into a Result. ToString and ToQueryText show the query without running
 * it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using PeachEntityFramework.JQueryDataTables;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Represent a database entity
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Query<T> : IQuery<T>
    {
        #region Cons

        /// <summary>
        /// Initalizes a new QueryProvider
        /// </summary>
        /// <param name="provider"></param>
        public Query(QueryProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            this.provider = provider;
            // The root expression is a constant that refers to this instance, which is how
            // ToString tells a bare table from a built query.
            expression = Expression.Constant(this);
        }

        /// <summary>
        /// Only the expression is set here; the provider stays unset.
        /// </summary>
        public Query()
        {
            expression = Expression.Constant(this);
        }

        public Query(QueryProvider provider, Expression expression)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // The tree must yield IQueryable<T>; for example, a Where over Query<Order> has type
            // IQueryable<Order>, and any other type is rejected.
            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }

            this.provider = provider;
            this.expression = expression;
        }

        #endregion Cons

        QueryProvider? provider;

        Expression expression;

        Expression IQueryable.Expression
        {
            get { return expression; }
        }

        Type IQueryable.ElementType
        {
            get { return typeof(T); }
        }

        IQueryProvider IQueryable.Provider
        {
            get { return provider!; }
        }

        /// <summary>
        /// Executes a Queyr that returns  an enumerator
        /// </summary>
        /// <returns>An IEnumerator ready to iterete results</returns>
        public IEnumerator<T> GetEnumerator()
        {
            // Each enumeration runs the expression again through the provider; nothing is cached
            // here.
            return ((IEnumerable<T>)provider!.Execute(expression)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)provider!.Execute(expression)).GetEnumerator();
        }

        /// <summary>
        /// Executes a DbQuery and returns a DbDataReader ready to iterate through results and columns
        /// </summary>
        /// <param name="querry"></param>
        /// <returns></returns>
        public DbDataReader ExecuteQuery(string querry)
        {
            return provider!.ExecuteQuery(querry);
        }

        /// <summary>
        /// A friendly printable version of the query
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // True only for the untouched root, whose expression is the constant holding this
            // instance.
            if (
                expression.NodeType == ExpressionType.Constant &&
                ((ConstantExpression)expression).Value == this)
            {
                return "Table(" + typeof(T) + ")";
            }
            return expression.ToString();
        }
        #region Deffered

        internal bool LazyInsert => provider!.LazyInsert;

        #endregion Deffered



        #region IQOI

        public Result Filter(JqdtParams parameters, bool optimized = false)
        {
            // The isolation level found in the expression is passed to ExecuteQuery below, so the
            // whole batch runs under it.
            IsolationLevelExtractor.Extract(expression, out var isolationLevel);
            // The full request is applied here, while searched keeps only Search and Columns, so
            // its count covers every matching row and not just one page.
            var filtered     = (Query<T>)this.Where(parameters);
            // Without an order, Where applies the search alone, with no paging.
            var searched     = (Query<T>)this.Where(new JqdtParams { Search = parameters.Search, Columns = parameters.Columns });
            var filteredCountSql = provider!.GetAggerateQueryText(searched.expression, PeachAggerateFunction.Count);
            // The total count uses the unfiltered expression of this query.
            var queryCountSql    = provider!.GetAggerateQueryText( expression, PeachAggerateFunction.Count);

            IQueryable query = filtered;
            // When optimized is set, a Select built from the request is placed on top of the
            // filtered query, and both the row SQL and the row reader use that projection.
            if (optimized)
            {
                query = filtered.Select(parameters);
            }
            var queryText = provider.GetQueryText(query.Expression);

            // The order of the statements matters: the loop below reads result set 0 as the total,
            // 1 as the filtered count and 2 as the rows.
            var sql = $"{queryCountSql}\r\n            {filteredCountSql}\r\n            {queryText}";

            var result = new Result() { draw=parameters.Draw };

            using (var reader = ((DBContextProvider)provider!).ExecuteQuery(sql, queryText.Parameters, out var connection, isolationLevel))
            {
                for (var resultIndex = 0; resultIndex < 3; resultIndex++)
                {
                    switch (resultIndex)
                    {
                        case 0:
                            // Each count yields one row; if there were more, the last value read
                            // would be kept.
                            while (reader.Read())
                            {
                                result.recordsTotal = Convert.ToInt32(reader[0]);
                            }
                            break;
                        case 1:
                            while (reader.Read())
                            {
                                result.recordsFiltered = Convert.ToInt32(reader[0]);
                            }
                            break;
                        case 2:
                            // The rows are read with the same expression that produced queryText,
                            // so the columns match the optional projection.
                            var enumerator = provider.CompileReader(reader, connection, query.Expression);
                            var en         = new List<dynamic>();
                            foreach (var item in enumerator)
                            {
                                en.Add(item);
                            }
                            result.data = en;
                            break;
                    }

                    // Moves to the next result set; once the reader is closed, no further set is
                    // requested.
                    if (!reader.IsClosed)
                    {
                        reader.NextResult();
                    }
                }
            }

            return result;
        }
        #endregion IQOI

        /// <summary>
        /// Converts the query to a querytext object that represents the query and the paramaters
        /// </summary>
        /// <returns></returns>
        public QueryText ToQueryText()
        {
           // The cast reaches the explicit IQueryable.Expression, which returns this query's
           // expression field.
           return provider!.GetQueryText(((IQueryable<T>)this).Expression);
        }
    }

}
