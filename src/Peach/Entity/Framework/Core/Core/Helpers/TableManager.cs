/*
 * Reflection helpers that read the entity attributes on a mapped type: table and schema names,
 * column, key, identity and child properties, and whether an expression's type is one of the query
 * source generic types. Attribute lookups pass inherit false, so only attributes declared on the
 * type or property itself count. Generic overloads forward to the Type extension methods, and
 * EntityTypeInfo caches one PeachClassType per type in a shared concurrent dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.Core;

namespace Peach.Entity.Framework.Core.Core.Helpers;

public static class TableManager
{
    /// <summary>
    /// First throws InvalidOperationException when the type has no DbEntityAttribute, so this
    /// method and GetQualifiedTableName require it.
    /// </summary>
    public static string GetTableName(this Type table)
    {
        return table.GetCustomAttributes(typeof(DbEntityAttribute), false)
            .OfType<DbEntityAttribute>()
            .First().Name;
    }

    public static string? GetSchemaName(this Type table)
    {
        var schemaAttribute = table.GetCustomAttributes(typeof(DbSchemaAttribute), false)
            .OfType<DbSchemaAttribute>()
            .FirstOrDefault();
        // A missing attribute and a null, empty or whitespace-only name all give null, which makes
        // GetQualifiedTableName leave out the schema part.
        if (!String.IsNullOrWhiteSpace(schemaAttribute?.Name))
        {
            return schemaAttribute.Name;
        }
            
        return null;
    }

    public static string GetQualifiedTableName(this Type table)
    {
        var schemaName = table.GetSchemaName();
        var tableName = table.GetTableName();

        // For example schema "dbo" and table "Users" give "[dbo].[Users]"; with no schema the
        // result is "[Users]".
        if (schemaName != null)
        {
            return $"[{schemaName}].[{tableName}]";
        }
        else
        {
            return $"[{tableName}]";
        }
    }

    public static string? GetSchemaName<T>()
    {
        return typeof(T).GetSchemaName();
    }

    public static string GetQualifiedTableName<T>()
    {
        return typeof(T).GetQualifiedTableName();
    }


    public static bool IsTable(this Expression expression)
    {
        // Non-generic types are rejected first because GetGenericTypeDefinition throws for them.
        if (!expression.Type.IsGenericType)
        {
            return false;
        }
            
        Type type = expression.Type.GetGenericTypeDefinition();
        // Only the open generic definition is compared, so any element type matches, such as
        // Table<Order>, while subclasses of these types do not.
        return type == typeof(Query<>) || type == typeof(Table<>) || type == typeof(View<>) || type == typeof(AssociativeTable<>);
    }

    public static IEnumerable<MemberInfo> GetMappedMembers(this Type rowType)
    {
        // A property counts as mapped only when it carries DbColumnAttribute directly; key or
        // identity properties without it are left out.
        return rowType.GetProperties().Where(x => x.GetCustomAttributes(typeof(DbColumnAttribute), false).Any());
    }

    public static List<PropertyInfo> GetMemberNames<T>(this Type rowType)
    {
        return rowType.GetProperties().ToList();
    }

    public static IEnumerable<PropertyInfo> GetMappedProperties<T>()
    {
        return typeof(T).GetMappedMembers().OfType<PropertyInfo>();
    }

    public static IEnumerable<PropertyInfo> GetMappedProperties(this Type rowType)
    {
        return rowType.GetMappedMembers().OfType<PropertyInfo>();
    }

    public static IEnumerable<PropertyInfo> GetChildren(this Type rowType)
    {
        return rowType.GetProperties()
            .Where(x => x.GetCustomAttributes(typeof(ChildFieldAttribute), false)
                .OfType<ChildFieldAttribute>()
                .FirstOrDefault() is not null).ToList();
    }

    public static PropertyInfo[] GetPrimaryKeys<T>()
    {
        return typeof(T).GetPrimaryKeys();
    }

    public static PropertyInfo[] GetPrimaryKeys(this Type rowType)
    {
        // The HasPrimaryKey check makes a keyless type throw ArgumentNullException carrying the
        // table name instead of returning an empty array; building that message itself calls
        // GetTableName.
        if (rowType.HasPrimaryKey())
        {
            return rowType.GetProperties().Where(x => x.GetCustomAttributes(typeof(PrimaryKeyAttribute), false).Any())
                .ToArray();
        }

        throw new ArgumentNullException(rowType.GetTableName() + " doesn't have a primary key");
    }

    public static PropertyInfo GetIdentityField<T>()
    {
        if (HasIdentityKey<T>())
        {
            return typeof(T).GetProperties()
                .First(x => x.GetCustomAttributes(typeof(IdentityAttribute), false).Any());
        }
        throw new ArgumentNullException(typeof(T).GetTableName() + " doesn't have an identity key");
    }

    public static PropertyInfo GetPrimaryKey<T>()
    {
        return typeof(T).GetPrimaryKey();
    }

    public static PropertyInfo GetPrimaryKey(this Type rowType)
    {
        // With a composite key this returns only the first key property in reflection order,
        // whereas GetPrimaryKeys returns all of them.
        if (rowType.HasPrimaryKey())
        {
            return rowType.GetProperties().First(x => x.GetCustomAttributes(typeof(PrimaryKeyAttribute), false).Any());
        }

        throw new ArgumentNullException(rowType.GetTableName() + " doesn't have a primary key");
    }

    public static bool HasIdentityKey(this Type rowType)
    {
        return rowType.GetProperties().Any(x => x.GetCustomAttributes(typeof(IdentityAttribute), false).Any());
    }

    public static bool HasPrimaryKey(this Type rowType)
    {
        return rowType.GetProperties().Any(x => x.GetCustomAttributes(typeof(PrimaryKeyAttribute), false).Any());
    }

    public static bool HasPrimaryKey<T>()
    {
        return typeof(T).HasPrimaryKey();
    }

    public static bool HasIdentityKey<T>()
    {
        return typeof(T).HasIdentityKey();
    }

    public static string GetTableName<T>()
    {
        return typeof(T).GetTableName();
    }

    /// <summary>
    /// True for Nullable&lt;T&gt; and for every reference type, so int? and string give true and
    /// int gives false; nullable reference annotations are not read.
    /// </summary>
    internal static bool IsNullable(this PropertyInfo propertyInfo)
    {
        var nullableType = propertyInfo.PropertyType;
        var isNullableType = Nullable.GetUnderlyingType(nullableType) != null;
        var isReferenceType = !nullableType.IsValueType;

        return isNullableType || isReferenceType;
    }

    internal static T? GetPropertyAttribute<T>(this PropertyInfo propertyInfo)
        where T : Attribute
    {
        // Returns null when the property lacks the attribute.
        return propertyInfo.GetCustomAttributes(typeof(T), false)
            .OfType<T>()
            .FirstOrDefault();
    }

    /// <summary>
    /// Shared by all threads and never cleared, so each type's PeachClassType is stored once and
    /// reused for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PeachClassType> TypeCache = new ConcurrentDictionary<Type, PeachClassType>();

    public static PeachClassType EntityTypeInfo<T>()
    {
        // On concurrent first calls GetOrAdd may run the factory more than once, but only one
        // result is stored and returned to every caller.
        return TypeCache.GetOrAdd(typeof(T), _ =>
        {
            var result = new PeachClassType();
            result.Extract<T>();
            return result;
        });
    }
}
