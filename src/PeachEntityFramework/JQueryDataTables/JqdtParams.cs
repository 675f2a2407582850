/*
 * Holds the request model of a jQuery DataTables server-side call: paging through Start and
 * Length, one global search, and per-column searches and orderings that refer to columns by index.
 * The generic subclass turns the column search values into a typed object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeachEntityFramework.JQueryDataTables;

public class JqdtColumn
{
    public string Data { get; set; }

    public bool Searchable { get; set; }

    public bool Orderable { get; set; }

    public JqdtColumnSearch Search { get; set; }

    public override string ToString()
    {
        return Data;
    }
}

public class JqdtColumnOrder
{
    /// <summary>
    /// Zero-based index into JqdtParams.Columns.
    /// </summary>
    public int Column { get; set; }

    public JqdtColumnOrderDirection Dir { get; set; }
}

public class JqdtColumnSearch
{
    /// <summary>
    /// Column searches default to substring matching on strings; set this to false to compare with
    /// Equals instead.
    /// </summary>
    private bool _contains = true;

    public string Value { get; set; }

    public bool Regex { get; set; }

    public bool Contains
    {
        get => _contains;
        set => _contains = value;
    }
}

public class JqdtParams<T> : JqdtParams where T : new()
{
    public T Value
    {
        get
        {
            // Each public property of T whose name exactly equals a column's Data, case included,
            // receives that column's search value converted with Convert.ChangeType. Properties
            // without a matching column keep T's defaults, and a value that doesn't convert
            // throws.
            var resultType = new T();
            var properties = typeof(T).GetProperties();
            foreach (var item in properties)
            {
                var column = Columns.FirstOrDefault(x => x.Data == item.Name);
                if (column is { Search: not null } && column.Search.Value != null)
                    item.SetValue(resultType, Convert.ChangeType(column.Search.Value, item.PropertyType));
            }

            return resultType;
        }
    }
}

public class JqdtParams
{
    public int Draw { get; set; }
    public int Start { get; set; }
    public int Length { get; set; }
    public JqdtColumnSearch Search { get; set; }
    public List<JqdtColumnOrder> Order { get; set; }
    public List<JqdtColumn> Columns { get; set; }
    public Dictionary<string, string> Data { get; set; }
}
