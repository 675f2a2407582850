/*
 * Attributes that describe how classes and properties map to database objects: tables, views,
 * schemas, indexes, triggers and columns. They also record keys, identity, length, precision and
 * nullability. PeachClassType reads the property-level ones through TableManager.
 * ForeignKeyAttribute<T> itself calls TableManager to resolve its table name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Peach.Entity.Framework.Core.Core.Helpers;

namespace PeachEntityFramework.ContextGenerator.Core.Attributes;

/// <summary>
/// Links a property to related data by naming a field on the parent and a field on the child.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class ChildFieldAttribute(string parentField, string childField)
    : Attribute
{
    public string ParentFieldName { get; } = parentField;

    public string ChildFieldName { get; } = childField;
}

[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
public sealed class DbColumnAttribute : Attribute
{
    public DbColumnAttribute(string name)
    {
        Name = name;
    }

    /// <summary>
    /// With the one-argument constructor DefaultValue stays null.
    /// </summary>
    public DbColumnAttribute(string name, string @default) : this(name)
    {
        DefaultValue = @default;
    }

    public string DefaultValue { get; }

    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public class DbEntityAttribute : Attribute
{
    /// <summary>
    /// The constructor is internal, so code outside this assembly applies it through
    /// DbTableAttribute or DbViewAttribute.
    /// </summary>
    internal DbEntityAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public sealed class DbIndexAttribute : Attribute
{
    /// <summary>
    /// Example: [DbIndex("IX_A", "A", "B")] gives Columns ["A","B"]; with no columns it is an empty
    /// array. The other members are set as named arguments and match SchemaIndex's fields.
    /// </summary>
    public DbIndexAttribute(string name, params string[] columns)
    {
        Name = name;
        Columns = columns;
    }

    public string Name { get; }
    public string[] Columns { get; }
    public bool IsUnique { get; set; }
    public string? Filter { get; set; }
    public string[]? Include { get; set; }
    public bool IsClustered { get; set; }
}

/// <summary>
/// Marker with no data; its presence alone is what PeachClassType records.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
public sealed class DbNullableAttribute : Attribute
{
    public DbNullableAttribute()
    {
    }
}

/// <summary>
/// Only one schema per class is allowed, unlike the table, view, index and trigger attributes.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class DbSchemaAttribute : Attribute
{
    public DbSchemaAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public sealed class DbTableAttribute : DbEntityAttribute
{
    public DbTableAttribute(string name) : base(name)
    {
    }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public sealed class DbTriggerAttribute : Attribute
{
    public string Name { get; }
    public string SqlDefinition { get; }


    /// <summary>
    /// When no definition is given, SqlDefinition is an empty string rather than null.
    /// </summary>
    public DbTriggerAttribute(string _name, string sqlDefinition = "")
    {
        Name = _name;
        SqlDefinition = sqlDefinition;
    }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public sealed class DbViewAttribute : DbEntityAttribute
{
    public string SqlDefinition { get; }

    public DbViewAttribute(string name, string sqlDefinition = "") : base(name)
    {
        SqlDefinition = sqlDefinition;
    }
}

[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
public class DecimalAttribute : Attribute
{
    public int Precision { get; }

    public int Scale { get; }

    /// <summary>
    /// Stored exactly as given; no check ties scale to precision.
    /// </summary>
    public DecimalAttribute(int precision, int scale)
    {
        Precision = precision;
        Scale = scale;
    }
}

[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
public class ForeignKeyAttribute : Attribute
{
    public ForeignKeyAttribute(string table, string field) =>
        (Table, Field) = (table, field);

    public string Table { get; }
    public string Field { get; }
}

[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
public sealed class ForeignKeyAttribute<T> : ForeignKeyAttribute
{
    /// <summary>
    /// The table name is resolved from T when the attribute is constructed, for example
    /// [ForeignKey&lt;Order&gt;("Id")] uses TableManager.GetTableName&lt;Order&gt;().
    /// </summary>
    public ForeignKeyAttribute(string field) : base(TableManager.GetTableName<T>(), field)
    {
    }
}

[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
public sealed class IdentityAttribute : Attribute
{
    /// <summary>
    /// Seed and increment are kept as strings, not numbers.
    /// </summary>
    public IdentityAttribute(string seed, string increment)
    {
        Seed = seed;
        Increment = increment;
    }

    public string Seed { get; }
    public string Increment { get; }
}

[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
public sealed class PrimaryKeyAttribute : Attribute
{
    public PrimaryKeyAttribute()
    {
    }

    /// <summary>
    /// Defaults to false and is set as a named argument, for example [PrimaryKey(IsPartitionColumn
    /// = true)].
    /// </summary>
    public bool IsPartitionColumn { get; set; }
}

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class ProcedureMapAttribute(string name)
    : Attribute
{
    public string Name { get; set; } = name;
}

[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
public class StringLengthAttribute : Attribute
{
    public StringLengthAttribute(int maximumLength)
    {
        MaximumLength = maximumLength;
    }

    /// <summary>
    /// The protected setter lets derived attributes change the limit after construction.
    /// </summary>
    public int MaximumLength { get; protected set; }
}
