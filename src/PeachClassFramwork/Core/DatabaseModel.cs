/*
 * Describes a database as serializable data: tables and views (Schema) with their columns
 * (SchemaField), child links, triggers and indexes, plus stored procedures, static lookup data,
 * enum mappings and generation settings. DatabaseModel round-trips the whole graph through
 * indented UTF-8 JSON. Members marked JsonIgnore are not stored; they are recomputed on each read,
 * turning the stored metadata into class names, C# type names, key lists and attribute text.
 * Schema and SchemaField find related tables by matching schema/name pairs through Schema.Is.
 * NamingConverter keeps one static switch that SchemaField.JSON_PROPERTY_NAME reads, so set it
 * before names are produced.
 */
using Newtonsoft.Json;
using PeachEntityFramework.ContextGenerator.Core;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PeachClassFramwork.Core
{
    [Serializable]
    public class EnumMapping
    {
        public string FieldName { get; set; }
        public string TableName { get; set; }
    }
    [Serializable]
    public class DatabaseModel
    {
        /// <summary>
        /// The lists start empty so a new model can be filled without null checks; the setters
        /// replace the whole list.
        /// </summary>
        List<StaticObject> _staticData = new List<StaticObject>();
        List<Schema> _schemas = new List<Schema>();
        List<Procedures> _procedures = new List<Procedures>();
        List<EnumMapping> _enums = new List<EnumMapping>();
        public DatabaseModel()
        {
            // Json.NET runs this constructor before it assigns stored values, so a GeneratedTime
            // in the JSON replaces this timestamp on Load.
            GeneratedTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
            // Starts as an empty array rather than null.
            _dacpacPath = new string[0];
        }

        public string ConnectionString { get; set; }
        public string ContextName { get; set; }
        public string GeneratedTime { get; set; }
        public string FolderName { get; set; }
        public string[] _dacpacPath { get; set; }
        public bool _isDacpacSource { get; set; }
        public List<Schema> Schemas {
            get { return _schemas; }
            set { _schemas = value; }
        }
        public List<StaticObject> StaticData
        {
            get { return _staticData; }
            set { _staticData = value; }
        }
        public List<Procedures> Procedures {
            get
            {
                return _procedures;
            }
            set
            {
                _procedures = value;
            }
        }

        public List<EnumMapping> Enums
        {
            get
            {
                return _enums;
            }
            set
            {
                _enums = value;
            }
        }
        public bool UseCamelCase { get; set; }
        public bool CombineClassesIntoSingleFile { get; set; }
        public byte[] Binary()
        {
            try
            {
                // Null properties are left out of the output. JsonIgnore members such as
                // Schema.CLASS_NAME and SchemaField.Schema are not written, so they do not survive
                // a Binary/Load round trip.
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented,new JsonSerializerSettings() {  NullValueHandling = NullValueHandling.Ignore}));
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static DatabaseModel Load(byte[] buffer)
        {
            try
            {
                // The buffer must be UTF-8 JSON in the shape Binary writes. CLASS_NAME comes back
                // null and must be assigned again before names that depend on it are read.
                return JsonConvert.DeserializeObject<DatabaseModel>(Encoding.UTF8.GetString(buffer));
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
    /// <summary>
    /// UseCamelCase here is a separate static flag from DatabaseModel.UseCamelCase, and ToCamelCase
    /// reads only this one. Being static, it applies to every model in the process.
    /// </summary>
    public static class NamingConverter
    {
        public static bool UseCamelCase { get; set; }
        /// <summary>
        /// Lowercases the leading run of capitals, except that a capital followed by a lowercase
        /// letter starts the next word. Traces: "Name" becomes "name", "ID" becomes "id", "IDValue"
        /// becomes "idValue". Null, empty or lowercase-first input is returned unchanged, and so is
        /// any input while the flag is off.
        /// </summary>
        public static string ToCamelCase(string s)
        {
            if (!UseCamelCase) { return s; }
            if (string.IsNullOrEmpty(s) || !char.IsUpper(s[0]))
            {
                return s;
            }

            char[] chars = s.ToCharArray();

            for (int i = 0; i < chars.Length; i++)
            {
                // A lowercase second character means the first word is a single capital, and that
                // capital has already been lowered at index 0.
                if (i == 1 && !char.IsUpper(chars[i]))
                {
                    break;
                }

                bool hasNext = (i + 1 < chars.Length);
                // Index 0 is always lowered. From index 1 on, a capital followed by a non-capital
                // is where the next word begins, so it stays upper.
                if (i > 0 && hasNext && !char.IsUpper(chars[i + 1]))
                {
                    // if the next character is a space, which is not considered uppercase 
                    // (otherwise we wouldn't be here...)
                    // we want to ensure that the following:
                    // 'FOO bar' is rewritten as 'foo bar', and not as 'foO bar'
                    // The code was written in such a way that the first word in uppercase
                    // ends when if finds an uppercase letter followed by a lowercase letter.
                    // now a ' ' (space, (char)32) is considered not upper
                    // but in that case we still want our current character to become lowercase
                    if (char.IsSeparator(chars[i + 1]))
                    {
                        chars[i] = ToLower(chars[i]);
                    }

                    break;
                }

                chars[i] = ToLower(chars[i]);
            }

            return new string(chars);
        }
        static char ToLower(char c)
        {
            // Invariant lowering gives the same result on every machine culture.
            c = char.ToLowerInvariant(c);
            return c;
        }
    }

    [Serializable]
    public class Parameter
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public string ParamName
        {
            get
            {
                return Name.Replace("@", "").ToLower();
            }
        }
    }
    [Serializable]
    public class Procedures
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string SqlDefinition { get; set; }
        public Procedures()
        {
            Parameters = new List<Parameter>();
        }
        public List<Parameter> Parameters { get; set; }
        public string ParameterString
        {
            get
            {
                // An empty parameter list reads as "N/A". Otherwise the raw names are joined with
                // spaces, "@" included.
                if (Parameters.Count == 0)
                    return "N/A";
                return string.Join(" ", Parameters.Select(x => x.Name));
            }
        }
        public string InputParameters
        {
            get
            {
                // Uses CLR type names, not C# keywords, for example "Int32 customerid,String
                // name". An empty list gives "". A parameter with a null Type throws.
                return string.Join(",", Parameters.Select(x => x.Type.Name + " " + x.ParamName));
            }
        }
    }
    [Serializable]
    public class Schema
    {
        string class_name;
        public List<Peach.Entity.Framework.Core.Core.Trigger> Triggers = new List<Peach.Entity.Framework.Core.Core.Trigger>();
        public List<Peach.Entity.Framework.Core.Core.SchemaIndex> Indexes { get; set; } = new List<Peach.Entity.Framework.Core.Core.SchemaIndex>();
        public Schema()
        {
            Fields = new List<SchemaField>();
            ChildrenLinks = new List<SchemaLink>();
        }
        public string TABLE_SCHEMA { get; set; }
        public string TABLE_NAME { get; set; }
        public string TABLE_TYPE { get; set; }
        public string Definition { get; set; }
        /// <summary>
        /// The setter replaces "$" and spaces with "_", for example "Order Detail$1" becomes
        /// "Order_Detail_1". It throws on null, and the value is not persisted.
        /// </summary>
        [JsonIgnore]
        public string CLASS_NAME { get { return class_name; } set { class_name = value.Replace("$","_").Replace(" ","_"); } }
        /// <summary>
        /// When the sanitized table name equals CLASS_NAME, the pluralized form is returned so the
        /// two names differ. Otherwise, including when CLASS_NAME is null after Load, the sanitized
        /// name is returned as is.
        /// </summary>
        [JsonIgnore]
        public string PROPERTY_NAME {
            get
            {
                string table_name = TABLE_NAME.Replace("$", "_").Replace(" ", "_");
                if (table_name.Replace(" ", "_").Equals(CLASS_NAME))
                    return Peach.Entity.Framework.Core.ContextGenerator.Helpers.Pluralizer.Pluralize(table_name);
                 return table_name;               
            }
        }
        /// <summary>
        /// A view is reported as "View" whatever its keys are. Only a non-view with more than one
        /// primary-key field is "AssociativeTable". A table with zero or one key is "Table".
        /// </summary>
        [JsonIgnore]
        public string SchemaType
        {
            get
            {
                if (TABLE_TYPE == "VIEW")
                    return "View";
                if (PrimaryKeys.Count > 1)
                    return "AssociativeTable";
                return "Table";
            }
        }
        public List<SchemaField> Fields { get; set; }
        /// <summary>
        /// Groups the links by schema and table name, so a child referenced by several links
        /// appears once, in order of first appearance. Links whose table is not in model.Schemas
        /// are skipped. An empty link schema matches the first table with that name in any schema.
        /// </summary>
        public List<Schema> GetChildren(DatabaseModel model)
        {
            var child = from x in ChildrenLinks
                        group x by new
                        {
                            x.TABLE_SCHEMA,
                            x.TABLE_NAME
                        };
            List<Schema> output = new List<Schema>();
            foreach (var name in child)
            {
                var sc = model.Schemas.FirstOrDefault(x => x.Is(name.Key.TABLE_SCHEMA, name.Key.TABLE_NAME));
                if (sc != null)
                {
                    output.Add(sc);
                }
            }
            return output;
        }
        public List<SchemaLink> ChildrenLinks { get; set; }
        [JsonIgnore]
        public List<SchemaField> PrimaryKeys
        {
            get
            {
                return Fields.Where(x => x.IsPrimaryKey).ToList();
            }
        }
        [JsonIgnore]
        public List<SchemaField> ForreignKeys
        {
            get
            {
                return Fields.Where(x => x.ForreignKey != null).ToList();
            }
        }
        public override string ToString()
        {
            return $"TABLE = {TABLE_NAME}, CLASS = {CLASS_NAME}, PROPERTY = {PROPERTY_NAME}";
        }

        [JsonIgnore]
        public bool HasPrimaryKey { get { return PrimaryKeys.Count > 0; } }
        [JsonIgnore]
        public SchemaField PRIMARY_KEY { get{ return PrimaryKeys.FirstOrDefault(); } }

        [JsonIgnore]
        public string KEY
        {
            get
            {
                return TABLE_SCHEMA + "." + TABLE_NAME;
            }
        }

        /// <summary>
        /// A null or empty schema acts as a wildcard. The name comparison is exact and
        /// case-sensitive.
        /// </summary>
        public bool Is(string schema, string name)
        {
            return (TABLE_NAME == name && (string.IsNullOrEmpty(schema)||TABLE_SCHEMA == schema));
        }

        /// <summary>
        /// Scans the other table's foreign keys for ones that point at this table and keeps the
        /// last match. If Orders has CustomerId and then BillingCustomerId both pointing at
        /// Customers, the result is "BillingCustomerId". With no match the result is "".
        /// </summary>
        public string Reference(Schema field)
        {
            string output = "";
            foreach(var x in field.ForreignKeys)
            {
                if (Is(x.ForreignKey.TableSchema, x.ForreignKey.TableName))
                {
                    output = x.COLUMN_NAME;
                }
            }
            return output;
        }
        public string Attribute
        {
            get
            {
                if (TABLE_TYPE == "VIEW")
                    return "DbView";
                else
                    return "DbTable";
            }
        }
    }
    [Serializable]
    public class SchemaField
    {
        string _propertyName;
        public string SchemaName { get; set; }
        public SchemaField()
        {
        }
        string defaultValue;
        bool isUniCode;

        /// <summary>
        /// Copies CLASS_NAME at construction time, so set the schema's CLASS_NAME first. Renaming
        /// the class later does not reach this field, and COLUMN_NAME's clash check uses this copy.
        /// </summary>
        public SchemaField(Schema schema)
        {
            SchemaName = schema.CLASS_NAME;
            Schema = schema;
        }
        public bool IsUniCode
        {
            get { return isUniCode; }
            set { isUniCode = value; }
        }
        /// <summary>
        /// A column named the same as its class gets "1" appended at set time: class "Status" and
        /// column "Status" store "Status1". SchemaName must already be set for this check to fire.
        /// The suffixed value is what is serialized and what GetAttributes writes into DbColumn.
        /// </summary>
        public string COLUMN_NAME {
            get { return _propertyName; }
            set {
                _propertyName = value;
                if (SchemaName == _propertyName)
                {
                    _propertyName += "1";
                }
            }
        }
        [JsonIgnore]
        public string PROPERTY_NAME
        {
            get
            {
                var replace_all = new string[] { " ", ")", "(", "/", "\\" };
                string output = COLUMN_NAME;
                foreach (var i in replace_all)
                {
                    output = output.Replace(i, "");
                }
                return output;
            }
        }
        [JsonIgnore]
        public string JSON_PROPERTY_NAME { get { return NamingConverter.ToCamelCase(PROPERTY_NAME); } }
        [JsonIgnore]
        public string ParameterName
        {
            get
            {
                var prop = PROPERTY_NAME.Substring(0, 1).ToLower() + PROPERTY_NAME.Substring(1);
                if (prop.Length == 2)
                    prop = prop.ToLower();
                return prop;
            }
        }
        [JsonIgnore]
        public string IsNullableString
        {
            get
            {
                return IsNullable.ToString().ToLower();
            }
        }
        [JsonIgnore]
        public string IsIdentityString
        {
            get
            {
                return IsIdentity.ToString().ToLower();
            }
        }
        [JsonIgnore]
        public string KeyType
        {
            get
            {
                if (IsPrimaryKey)
                    return "KeyType.PrimaryKey";
                if (ForreignKey == null)
                    return "KeyType.NormalKey";
                return "KeyType.ForreignKey";
            }
        }
        [JsonIgnore]
        public bool CanBeEnum
        {
            get
            {
                if (IsPrimaryKey)
                    return false;
                if (IsIdentity)
                    return false;
                switch(ProperType.Name)
                {
                    case "Int16":
                    case "Int64":
                    case "Int32":
                        return true;
                        
                }
                return false;
            }
        }
        [JsonIgnore]
        public string TypeName
        {
            get
            {
                string output = "object";
                if (IsEnum)
                    return SchemaName + "_" + PROPERTY_NAME + "Enum";
                switch (ProperType.Name)
                {
                    case "Int16":
                        output = "short";
                        break;
                    case "Int32":
                        output = "int";
                        break;
                    case "Int64":
                        output = "long";
                        break;
                    case "Decimal":
                        output = "decimal";
                        break;
                    case "String":
                        output = "string";
                        break;
                    case "DateTime":
                        output = "DateTime";
                        break;
                    case "Boolean":
                        output = "bool";
                        break;
                    default:
                        output = ProperType.Name;
                        break;
                }
                if (IsNullable)
                {
                    if (output != "string" && output != "Byte[]")
                        output = output + "?";
                    return output;
                }
                return output;
            }
        }
        [JsonIgnore]
        public string SubTypeName
        {
            get
            {
                string output = "object";
                if (IsEnum)
                {
                    switch (ProperType.Name)
                    {
                        case "Int16":
                            output = "short";
                            break;
                        case "Int32":
                            output = "int";
                            break;
                        case "Int64":
                            output = "long";
                            break;
                        case "Decimal":
                            output = "decimal";
                            break;
                        case "String":
                            output = "string";
                            break;
                        case "DateTime":
                            output = "DateTime";
                            break;
                        case "Boolean":
                            output = "bool";
                            break;
                        default:
                            output = ProperType.Name;
                            break;
                    }
                    if (IsNullable)
                    {
                        if (output != "string" && output != "Byte[]")
                            output = output + "?";
                        return " : " + output;
                    }
                    return " : " + output;
                }
                else
                    return "";
            }
        }
        public Type ProperType { get; set; }
        public bool IsEnum { get; set; }
        public bool IsNullable { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsPartitionColumn { get; set; }
        public string DefaultValue {
            get
            {
                return defaultValue;
            }
            set
            {
                defaultValue = value;
            }
        }
        public SchemaForeignField ForreignKey { get; set; }
        public int MaxLength { get; set; }
        public string IdentitySeed { get; set; }
        public string IdentityIncrement { get; set; }
        public int? DecimalScale { get; set; }
        public int? DecimalPrecision { get; set; }
        /// <summary>
        /// Builds a comma-separated attribute list in a fixed order: DbColumn, then PrimaryKey,
        /// ForeignKey, Identity, Unicode, DbNullable, StringLength and Decimal. An identity int key
        /// "Id" with seed "1" and increment "1" gives DbColumn("Id"), PrimaryKey, Identity("1",
        /// "1").
        /// </summary>
        public string GetAttributes(Schema[] Tables)
        {
            List<string> lst = new List<string>();
            if (string.IsNullOrWhiteSpace(DefaultValue))
                lst.Add("DbColumn(\"" + COLUMN_NAME + "\")");
            else
                lst.Add($"DbColumn(\"{COLUMN_NAME}\", \"{DefaultValue}\")");
            if (IsPrimaryKey)
            {
                if (IsPartitionColumn)
                    lst.Add("PrimaryKey(IsPartitionColumn = true)");
                else
                    lst.Add("PrimaryKey");
            }
            if (ForreignKey != null)
            {
                // ForeignKey is written only when the referenced table is found in Tables, and it
                // uses that table's TABLE_NAME.
                var fk = Tables.FirstOrDefault(x => x.Is(ForreignKey.TableSchema,ForreignKey.TableName));
                if (fk != null)
                {
                    lst.Add($"ForeignKey(\"{fk.TABLE_NAME}\",\"{ForreignKey.PropertyName}\")");
                }
            }
            if (IsIdentity)
            {
                lst.Add($"Identity(\"{IdentitySeed}\", \"{IdentityIncrement}\")");
            }
            if (IsUniCode)
            {
                lst.Add("Unicode");
            }
            if (IsNullable)
            {
                lst.Add("DbNullable");
            }
            
            // StringLength applies only when the type name contains "string", so a nullable string
            // still qualifies. A MaxLength of zero or less adds nothing.
            if (MaxLength > 0)
            {
                if (TypeName.Contains("string"))
                {
                    lst.Add($"StringLength({MaxLength})");
                }
            }
            // Decimal is emitted whenever a scale is set. A null precision prints as empty, giving
            // "Decimal(,2)".
            if (DecimalScale != null)
            {
                lst.Add($"Decimal({DecimalPrecision},{DecimalScale})");
            }
            return string.Join(", ",lst);
        }

        /// <summary>
        /// Set only by the Schema-taking constructor. It is null for fields created with the
        /// parameterless constructor, including every deserialized field.
        /// </summary>
        [JsonIgnore]
        public Schema Schema { get; }
       
        public override string ToString()
        {
            return COLUMN_NAME + "[" + TypeName + "]";
        }
    }
    /// <summary>
    /// Pairs a table with a display column for a key/display lookup; Values holds the resulting
    /// pairs as strings keyed by string.
    /// </summary>
    [Serializable]
    public class StaticObject
    {
        public StaticObject()
        {
            Values = new Dictionary<string, string>();
        }
        public Schema Schema { get; set; }
        /// <summary>
        /// Null when the table has no primary key. Throws if Schema is unset.
        /// </summary>
        public SchemaField PrimaryType {
            get
            {
                return Schema.PRIMARY_KEY;
            }
        }
        public string DisplayField { get; set; }
        /// <summary>
        /// With table "Order Status", key "Id" and DisplayField "Name", this gives SELECT [Id],
        /// [Name] FROM [Order Status]. TABLE_SCHEMA is not included. A table without a primary key
        /// throws here.
        /// </summary>
        public string QueryText
        {
            get
            {
                return @"SELECT " + QuoteName(Schema.PRIMARY_KEY.COLUMN_NAME) + ", " + QuoteName(DisplayField) + " FROM " + QuoteName(Schema.TABLE_NAME);
            }
        }
        /// <summary>
        /// Bracket-quotes an identifier and doubles any "]", so "a]b" becomes "[a]]b]". Null
        /// becomes "[]".
        /// </summary>
        static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }
        public Dictionary<string,string> Values { get; set; }
    }
}
