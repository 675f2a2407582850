/*
 * Pairs a reflected property with the mapping attributes found on it, each null when absent, and
 * reads or writes the property's value through reflection.
 */
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace Peach.Entity.Framework.Core.Core.Helpers
{
    public class PeachClassProperty
    {
        public PropertyInfo Property { get; set; } = null!;

        public PrimaryKeyAttribute? PrimaryKey { get; set; }
        public DbColumnAttribute? Collumn { get; set; }
        public ForeignKeyAttribute? ForeignKey { get; set; }
        public IdentityAttribute? Identity { get; set; }
        public StringLengthAttribute? StringLength { get; set; }
        public DbNullableAttribute? Nullable { get; set; }
        public DecimalAttribute? Decimal { get; set; }
        public Unicode? Unicode { get; set; }

        public string Name => Property.Name;

        /// <summary>
        /// Nullability here depends only on a DbNullableAttribute being present, not on the CLR
        /// type, unlike TableManager.IsNullable.
        /// </summary>
        public bool IsNullable => Nullable != null;

        public Type PropertyType => Property.PropertyType;

        public object? GetValue<T>(T?obj)
        {
            return Property.GetValue(obj);
        }

        /// <summary>
        /// Only the target is null-checked here; GetValue passes its argument straight to
        /// reflection.
        /// </summary>
        public void SetValue<T>(T t, object? value)
        {
            if (t is null)
            {
                throw new ArgumentNullException(nameof(t));
            }
            Property.SetValue(t, value);
        }
    }

}
