/*
 * Applies a jQuery DataTables request to an IQueryable by building dynamic LINQ strings: Where
 * adds ordering, search filters and paging, Count applies only the search, and Select projects to
 * the requested columns. Filter and FilterOptimized combine these into a Result holding the
 * unfiltered total, the searched count and one page of rows, unless the static UseOneConnection
 * switch hands the whole request to the source's own Query<T>.Filter. Column names from the
 * request are resolved against the element type's public properties before they enter a string,
 * and search values travel as positional parameters. LinqRuntimeTypeBuilder emits runtime
 * property-bag classes and caches them by their field list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Newtonsoft.Json;
using Peach.Entity.Framework.Core.Core.Helpers;
using PeachEntityFramework.Core;

namespace PeachEntityFramework.JQueryDataTables;

public static class JqdtQueryable
{
    /// <summary>
    /// Shared by every caller of Filter and FilterOptimized; when true, both require the source to
    /// be a Query&lt;T&gt; and skip the three-query path below.
    /// </summary>
    public static bool UseOneConnection;

    public static Result Filter<T>(this IQueryable<T> source, JqdtParams predicate)
    {
        try
        {
            if (UseOneConnection)
            {
                // Any other IQueryable, and a null source as well, fails here instead of falling
                // back to the separate-query path.
                if (source is not Query<T> i) throw new InvalidOperationException("Table cannot be null");

                return i.Filter(predicate, false);
            }

            source.AsEnumerable();
            // Three separate queries run: the searched count without paging, the full count, and
            // the ordered, searched and paged rows, which ToList materializes here.
            return new Result
            {
                draw = predicate.Draw,
                recordsFiltered = Count(source, predicate),
                recordsTotal = source.Count(),
                data = source.Where(predicate).ToList()
            };
        }
        catch (PeachSqlException ex)
        {
            throw ex;
        }
        catch
        {
            throw;
        }
    }

    public static Result FilterOptimized<T>(this IQueryable<T> source, JqdtParams predicate)
    {
        try
        {
            if (UseOneConnection)
            {
                if (source is not Query<T> i) throw new InvalidOperationException("Table cannot be null");

                return i.Filter(predicate, true);
            }

            // The projection is built but not run here; data holds the deferred query, which
            // executes only when Result.data is enumerated.
            var computed = source
                .Where(predicate)
                .Select(predicate);

            return new Result
            {
                draw = predicate.Draw,
                recordsFiltered = Count(source, predicate),
                recordsTotal = source.Count(),
                data = computed
            };
        }
        catch (PeachSqlException ex)
        {
            throw ex;
        }
        catch
        {
            throw;
        }
    }

    public static IQueryable<T> Where<T>(this IQueryable<T> source, JqdtParams predicate)
    {
        // Without an Order list nothing is sorted, and further down no paging is applied either.
        if (predicate.Order != null)
            foreach (var jqdtColumnOrder in predicate.Order)
            {
                // Column is an index into Columns, so an out-of-range index throws here, outside
                // the try below.
                var fieldName = predicate.Columns[jqdtColumnOrder.Column].Data;
                var orderString = $"{fieldName} {jqdtColumnOrder.Dir}";
                try
                {
                    // ColumnName maps the request name onto a real public property and the
                    // direction is one of two keywords, so only declared property names enter the
                    // dynamic ordering string; an unknown name throws. Each later order breaks the
                    // ties of the ones before it.
                    var ordering = $"{ColumnName(typeof(T), fieldName)} {(jqdtColumnOrder.Dir == JqdtColumnOrderDirection.Desc ? "desc" : "asc")}";
                    source = jqdtColumnOrder == predicate.Order[0] ? source.OrderBy(ordering) : ((IOrderedQueryable<T>)source).ThenBy(ordering);
                }
                catch (Exception ex)
                {
                    // Ordering failures, unknown column names from ColumnName among them, are
                    // rethrown as PeachSqlException carrying the raw request field and direction.
                    throw new PeachSqlException(ex, "Where - " + ex.Message + " - " + orderString);
                }
            }

        // The search comes after ordering so filtering keeps the chosen order, and paging comes
        // last so Skip and Take count only matching rows.
        source = source.AddSearch(predicate, predicate.Search);
        if (predicate.Order != null)
        {
            source = source.Skip(predicate.Start);
            // Example: Start 20 and Length 10 return rows 21 to 30, while a Length of 0 or a
            // negative value such as -1 returns every row from Start on.
            if (predicate.Length > 0) source = source.Take(predicate.Length);
        }

        return source;
    }

    public static int Count<T>(this IQueryable<T> source, JqdtParams predicate)
    {
        // With no columns nothing is searchable, so the result equals the total count.
        if (predicate.Columns == null) return source.Count();

        source = source.AddSearch(predicate, predicate.Search);
        return source.Count();
    }

    private static IQueryable<T> AddSearch<T>(this IQueryable<T> source, JqdtParams predicate,
        JqdtColumnSearch predicateSearch)
    {
        if (predicate.Columns == null) return source;

        // Only mapped properties are candidates. Each is matched to a request column by
        // case-insensitive name, and properties without a searchable column are ignored.
        var properties = TableManager.GetMappedProperties(typeof(T));
        // The global search becomes one clause per property joined with ||, each column search
        // becomes one clause joined with &&, and both groups must hold.
        var filtersOr = new List<string>();
        var filtersAnd = new List<string>();
        // A clause's placeholder number is values.Count at the moment the clause is added, so @n
        // refers to values[n].
        var values = new List<object>();
        foreach (var memberInfo in properties)
        {
            var column = predicate.Columns.FirstOrDefault(x =>
                string.Equals(x.Data, memberInfo.Name, StringComparison.OrdinalIgnoreCase));
            if (column is not { Searchable: true }) continue;

            try
            {
                if (memberInfo.ReflectedType == null) continue;

                // Nullable properties are unwrapped so that an int? property converts and compares
                // like int.
                var type = Nullable.GetUnderlyingType(memberInfo.PropertyType) != null
                    ? Nullable.GetUnderlyingType(memberInfo.PropertyType)
                    : memberInfo.PropertyType;
                if (type == null) continue;

                if (predicate.Search != null && !string.IsNullOrWhiteSpace(predicateSearch.Value))
                {
                    // For Guid properties, a global value that doesn't parse as a Guid adds no
                    // clause instead of failing.
                    if (type == typeof(Guid))
                    {
                        if (Guid.TryParse(predicateSearch.Value, out var guid))
                        {
                            filtersOr.Add($"({memberInfo.Name} == @{values.Count})");
                            values.Add(guid);
                        }
                    }
                    else
                        try
                        {
                            // Example: a global search "abc" over string Name and int Id gives
                            // "(Name.Contains(@0))" with values ["abc"]. Converting "abc" to int
                            // throws FormatException, which the filter below swallows, so Id adds
                            // no clause.
                            var searchValue = Convert.ChangeType(predicateSearch.Value, type);
                            var method = "Contains";
                            // Contains versus Equals matters only for string properties; every
                            // other type is compared with ==.
                            if (!predicateSearch.Contains) method = "Equals";

                            filtersOr.Add(type == typeof(string)
                                ? $"({memberInfo.Name}.{method}(@{values.Count}))"
                                : $"({memberInfo.Name} == @{values.Count})");
                            values.Add(searchValue);
                        }
                        catch (Exception ex) when (ex is OverflowException or FormatException or InvalidCastException)
                        {
                        }
                }

                // A global search value that doesn't convert adds no condition for this property;
                // a column search value that doesn't convert skips its column filter.
                if (column != null && !string.IsNullOrWhiteSpace(column.Search.Value))
                {
                    var value = column.Search.Value;
                    var method = "Contains";
                    if (!column.Search.Contains) method = "Equals";

                    // Strings pass through unchanged, Guids go through Guid.Parse, and other types
                    // go through Convert.ChangeType.
                    var typedValue = type == typeof(string) ? value : type == typeof(Guid) ? Guid.Parse(value) : Convert.ChangeType(value, type);
                    filtersAnd.Add(type == typeof(string)
                        ? $"({memberInfo.Name}.{method}(@{values.Count}))"
                        : $"({memberInfo.Name} == @{values.Count})");
                    values.Add(typedValue);
                }
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException)
            {
            }
        }

        // With no clauses at all, the query is returned untouched.
        if (filtersOr.Count <= 0 && filtersAnd.Count <= 0) return source;

        // Example: OR clauses A and B with AND clause C build "(A || B) && (C)". When only one
        // group exists, the outer parentheses simply wrap that group.
        var filter = "(";
        foreach (var filterOr in filtersOr)
        {
            filter += filterOr;
            if (filterOr != filtersOr.Last()) filter += " || ";
        }

        if (filtersAnd.Count > 0 && filtersOr.Count > 0) filter += ") && (";

        foreach (var filterAnd in filtersAnd)
        {
            filter += filterAnd;
            if (filterAnd != filtersAnd.Last()) filter += " && ";
        }

        filter += ")";
        // The clause string and the values array go to the dynamic Where together, so search text
        // stays out of the expression text.
        source = source.Where(filter, values.ToArray());
        return source;
    }

    /// <summary>
    /// Resolves column names against the runtime ElementType, for sources whose static element type
    /// isn't known.
    /// </summary>
    public static IQueryable Select(this IQueryable source, JqdtParams predicate)
    {
        if (predicate.Columns == null) return source;
        // Example: columns "name" and "Id" on a type with properties Name and Id give "new
        // (Name,Id)"; an unknown column throws ArgumentException.
        var selector = $"new ({string.Join(",", predicate.Columns.Select(x => ColumnName(source.ElementType, x.Data)))})";
        return source.Select(selector);
    }

    public static IQueryable Select<T>(this IQueryable<T> source, JqdtParams predicate)
    {
        if (predicate.Columns == null) return source;
        var selector = $"new ({string.Join(",", predicate.Columns.Select(x => ColumnName(typeof(T), x.Data)))})";
        return source.Select(selector);
    }

    private static string ColumnName(Type type, string data)
    {
        // An exact, case-sensitive match wins over a case-insensitive one, so on a type with both
        // Name and NAME, "NAME" resolves to NAME. Null or blank data matches nothing and throws.
        var name = data?.Trim() ?? string.Empty;
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var property = properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal))
                       ?? properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (property == null) throw new ArgumentException($"Unknown column '{data}'", nameof(data));
        return property.Name;
    }

    private static Delegate CreateNewStatement<T>(IEnumerable<string> fields)
    {
        var dynamicProperties = fields
            .Select(o => o.Trim())
            .ToDictionary(x => x, y => typeof(T).GetProperty(y).PropertyType);
        var type = GetDynamicType(dynamicProperties);

        // new statement "new Data()"
        var xNew = Expression.New(type);

        var anonymousClassInstance = Activator.CreateInstance(type);

        // input parameter "o"
        var xParameter = Expression.Parameter(type, "o");

        var assignExpressions = fields
            .Select(o => o.Trim())
            .Select(o =>
            {
                // o.Something
                var mi = type.GetProperty(o);
                var xOriginal = Expression.Property(xParameter, mi);
                return Expression.Bind(mi, xOriginal);
            });

        var bindings = assignExpressions.ToArray();

        // initialization "new Data { Property = o.Something }"
        var xInit = Expression.MemberInit(xNew, bindings);

        var lambda = Expression.Lambda(xInit, xParameter);

        var delegateFunc = lambda.Compile();

        return null;
    }

    /// <summary>
    /// Compiles and runs a lambda returning default(type): null for reference and nullable types,
    /// the zero value for other value types.
    /// </summary>
    private static object GetTypedNull(Type type)
    {
        var constExpMethod = Expression.Lambda(Expression.Default(type)).Compile().DynamicInvoke();
        return constExpMethod;
    }

    #region DynamicJqdt

    public static Type GetDynamicType(Dictionary<string, Type> fields)
    {
        return LinqRuntimeTypeBuilder.GetDynamicType(fields);
    }

    public static class LinqRuntimeTypeBuilder
    {
        private static AssemblyName assemblyName;
        private static ModuleBuilder moduleBuilder;
        /// <summary>
        /// Cache of emitted types keyed by GetTypeKey's field string; every read and write happens
        /// under the lock on this dictionary.
        /// </summary>
        private static Dictionary<string, Type> builtTypes;

        static LinqRuntimeTypeBuilder()
        {
            // All emitted types go into one run-only dynamic assembly and module, created once per
            // process; its types can execute but cannot be saved.
            assemblyName = new AssemblyName { Name = "DynamicLinqTypes" };

            moduleBuilder = null;

            builtTypes = new Dictionary<string, Type>();
            moduleBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName,
                    AssemblyBuilderAccess.Run)
                .DefineDynamicModule(assemblyName.Name);
        }

        /// <summary>
        /// Example: {Name: string, Id: int} gives "Name;System.String;Id;System.Int32;". The key
        /// follows dictionary order and uses the full type name, type arguments included.
        /// </summary>
        private static string GetTypeKey(Dictionary<string, Type> fields)
        {
            var key = string.Empty;
            foreach (var field in fields)
                key += field.Key + ";" + field.Value + ";";

            return key;
        }

        /// <summary>
        ///     Dynamically creates a class for the current fields/types map.
        /// </summary>
        /// <param name="fields">Dictionary with fields names and types</param>
        /// <returns>Class Type</returns>
        public static Type GetDynamicType(Dictionary<string, Type> fields)
        {
            if (null == fields)
                throw new ArgumentNullException("fields");

            if (0 == fields.Count)
                throw new ArgumentOutOfRangeException("fields", "fields must have at least 1 field definition");

            try
            {
                // The lock on builtTypes serializes both the cache lookup and each use of the
                // shared ModuleBuilder.
                Monitor.Enter(builtTypes);
                // The key doubles as the emitted class name, so equal field lists in the same
                // order reuse one type.
                var className = GetTypeKey(fields);

                if (builtTypes.ContainsKey(className)) return builtTypes[className];

                var typeBuilder =
                    moduleBuilder.DefineType(className, TypeAttributes.Public | TypeAttributes.Serializable);

                foreach (var field in fields)
                {
                    // Each field becomes a public read-write property backed by a private field
                    // with a leading underscore; for example, Name gets _Name, get_Name and
                    // set_Name.
                    var propertyBuilder =
                        typeBuilder.DefineProperty(field.Key, PropertyAttributes.None, field.Value, null);

                    var fieldBuilder = typeBuilder.DefineField("_" + field.Key, field.Value, FieldAttributes.Private);

                    var getMethodBuilder = typeBuilder.DefineMethod("get_" + field.Key,
                        MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
                        field.Value, new Type[0]);

                    // Getter body: load this, load the backing field, return it.
                    var getIl = getMethodBuilder.GetILGenerator();
                    getIl.Emit(OpCodes.Ldarg_0);
                    getIl.Emit(OpCodes.Ldfld, fieldBuilder);
                    getIl.Emit(OpCodes.Ret);

                    var setMethodBuilder = typeBuilder.DefineMethod("set_" + field.Key,
                        MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
                        null, new Type[] { field.Value });

                    // Setter body: load this and the value argument, then store the value in the
                    // backing field.
                    var setIl = setMethodBuilder.GetILGenerator();
                    setIl.Emit(OpCodes.Ldarg_0);
                    setIl.Emit(OpCodes.Ldarg_1);
                    setIl.Emit(OpCodes.Stfld, fieldBuilder);
                    setIl.Emit(OpCodes.Ret);

                    propertyBuilder.SetGetMethod(getMethodBuilder);
                    propertyBuilder.SetSetMethod(setMethodBuilder);
                }

                // CreateType finalizes the builder. The type is cached before the lock is
                // released, so later calls with the same key get the same Type.
                var generatedType = typeBuilder.CreateType();

                builtTypes[className] = generatedType;
                return builtTypes[className];
            }
            catch
            {
            }
            finally
            {
                Monitor.Exit(builtTypes);
            }

            // Reached only when building threw; the caller then gets null instead of an exception.
            return null;
        }

        private static string GetTypeKey(IEnumerable<PropertyInfo> fields)
        {
            return GetTypeKey(fields.ToDictionary(f => f.Name, f => f.PropertyType));
        }

        public static Type GetDynamicType(IEnumerable<PropertyInfo> fields)
        {
            // Property names become field names, and two properties with the same name make
            // ToDictionary throw before any type is built.
            return GetDynamicType(fields.ToDictionary(f => f.Name, f => f.PropertyType));
        }
    }

    #endregion
}
