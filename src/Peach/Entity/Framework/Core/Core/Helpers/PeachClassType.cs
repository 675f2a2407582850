/*
 * Builds a reflection snapshot of an entity type from TableManager. Extract<T> asks TableManager
 * for T's table name, schema name, qualified name and mapped properties. For each mapped property
 * it looks up eight attributes and packs them into a PeachClassProperty. Callers then read
 * TableName, SchemaName, QualifiedTableName and PropertyInformation. Extract must run first,
 * because these stay unset until it does.
 */
using Peach.Entity.Framework.Core.Core.Exceptions;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Peach.Entity.Framework.Core.Core.Helpers
{
    public class PeachClassType
    {
        private PropertyInfo[] Properties { get; set; }
        public string TableName { get; set; }
        public string SchemaName { get; set; }

        public string QualifiedTableName { get; set; }

        public List<PeachClassProperty> PropertyInformation { get; set; }

        /// <summary>
        /// Calling Extract again replaces PropertyInformation with a fresh list rather than
        /// appending, so an instance describes only the last type extracted.
        /// </summary>
        internal void Extract<T>()
        {
            TableName = TableManager.GetTableName(typeof(T));
            SchemaName = TableManager.GetSchemaName(typeof(T));
            QualifiedTableName = TableManager.GetQualifiedTableName(typeof(T));
            PropertyInformation = new List<PeachClassProperty>();
            // Materialised to an array so the loop below walks a fixed set of properties.
            Properties = TableManager.GetMappedProperties(typeof(T)).ToArray();
            foreach (var property in Properties)
            {
                // Each lookup is independent, so a property can carry any mix of these attributes,
                // for example both PrimaryKey and Identity.
                var Collumn = TableManager.GetPropertyAttribute<DbColumnAttribute>(property);
                var PrimaryKey = TableManager.GetPropertyAttribute<PrimaryKeyAttribute>(property);
                var ForeignKey = TableManager.GetPropertyAttribute<ForeignKeyAttribute>(property);
                var Identity = TableManager.GetPropertyAttribute<IdentityAttribute>(property);
                var StringLength = TableManager.GetPropertyAttribute<StringLengthAttribute>(property);
                var Nullable = TableManager.GetPropertyAttribute<DbNullableAttribute>(property);
                var unicode = TableManager.GetPropertyAttribute<Unicode>(property);
                var Decimal = TableManager.GetPropertyAttribute<DecimalAttribute>(property);

                PeachClassProperty pcp = new()
                {
                    Property = property,
                    Collumn = Collumn,
                    PrimaryKey = PrimaryKey,
                    ForeignKey = ForeignKey,
                    Identity = Identity,
                    StringLength = StringLength,
                    Nullable = Nullable,
                    Unicode = unicode,
                    Decimal = Decimal,
                };
                // List order follows the order TableManager.GetMappedProperties yields.
                PropertyInformation.Add(pcp);
            }
        }
    }
}
