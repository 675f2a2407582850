/*
 * Describes a navigation link to a schema's class, naming the property after a foreign key column
 * with the key column's name removed.
 */
using System;
using PeachClassFramwork.Core;
using Peach.Entity.Framework.Core.ContextGenerator.Helpers;

#nullable enable
namespace PeachEntityFramework.ContextGenerator.Core;

[Serializable]
public class SchemaLink
{
    public SchemaLink()
    {
    }
    public SchemaLink(Schema schema, SchemaField field)
    {
        CLASS_NAME = schema.CLASS_NAME;
        TABLE_SCHEMA = schema.TABLE_SCHEMA;

        // For example column "ManagerUserId" with primary key column "UserId" leaves the prefix
        // "Manager"; a column named exactly like the key leaves an empty prefix.
        var prefix = field.COLUMN_NAME;
        if (schema.PRIMARY_KEY is not null)
        {
            prefix = prefix.Replace(schema.PRIMARY_KEY.COLUMN_NAME, "");
        }

        #region قواعد التسمية لخصائص التنقل
        if (prefix != "")
        {
            // The prefix is removed from the pluralized class name before being put in front, so
            // it does not appear twice.
            PROPERTY_NAME = prefix + schema.CLASS_NAME.Pluralize().Replace(prefix, "");
        }
        else
        {
            PROPERTY_NAME = schema.CLASS_NAME.Pluralize();
        }
        #endregion
        TABLE_NAME = schema.TABLE_NAME;
    }

    public string CLASS_NAME { get; set; }

    public string PROPERTY_NAME { get; set; }

    public string TABLE_NAME { get; set; }

    public string TABLE_SCHEMA { get; set; }
}
