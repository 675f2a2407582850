/*
 * Tests the code-generation model: building Schema, SchemaField, procedure, static-data and enum
 * entries by hand, writing them to binary and loading them back, and checking the names, attribute
 * text, type names and SQL that the generator derives from them. It also covers the configuration
 * reader's fallback to the "Default" connection string and the TypeConvertor and ValueConverter
 * mappings between .NET, DbType and SqlDbType. OrdersSchema is the shared fixture: an identity
 * key, a foreign key to Customer, a nullable decimal, a unique index and a trigger.
 * NamingConverter.UseCamelCase is static state that one test turns on and then back off.
 */
using System.Data;
using Microsoft.Extensions.Configuration;
using Peach.Entity.Framework.Core;
using Peach.Entity.Framework.Core.Core;
using PeachClassFramwork.Core;
using PeachEntityFramework.ContextGenerator;
using PeachEntityFramework.ContextGenerator.Core;

namespace PeachEntityFramework.Tests;

public class ModelTests
{
    /// <summary>
    /// Fresh instance per call, so tests that read or change it do not share state.
    /// </summary>
    static Schema OrdersSchema()
    {
        var schema = new Schema { TABLE_SCHEMA = "dbo", TABLE_NAME = "Order", TABLE_TYPE = "BASE TABLE", CLASS_NAME = "Order" };
        schema.Fields.Add(new SchemaField(schema) { COLUMN_NAME = "Id", ProperType = typeof(int), IsPrimaryKey = true, IsIdentity = true, IdentitySeed = "1", IdentityIncrement = "1" });
        schema.Fields.Add(new SchemaField(schema) { COLUMN_NAME = "CustomerId", ProperType = typeof(int), ForreignKey = new SchemaForeignField("Customer") { PropertyName = "Id", TableSchema = "dbo" } });
        schema.Fields.Add(new SchemaField(schema) { COLUMN_NAME = "Total", ProperType = typeof(decimal), IsNullable = true, DecimalPrecision = 10, DecimalScale = 2 });
        schema.Indexes.Add(new SchemaIndex { Name = "IX_Customer", Columns = new[] { "CustomerId" }, IsUnique = true });
        schema.Triggers.Add(new Trigger { Name = "TR_Order", ParentTableName = "Order", Definition = "SELECT 1" });
        return schema;
    }

    [Fact]
    public void LoadReadsBackWhatBinaryWrote()
    {
        var model = new DatabaseModel { ContextName = "Shop", UseCamelCase = true };
        var orders = OrdersSchema();
        model.Schemas.Add(orders);
        model.Schemas.Add(new Schema { TABLE_NAME = "OpenOrders", TABLE_TYPE = "VIEW", Definition = "SELECT * FROM Order" });
        var procedure = new Procedures { ID = 7, Name = "GetOrders" };
        procedure.Parameters.Add(new Parameter { Name = "@OrderId", Type = typeof(int) });
        model.Procedures.Add(procedure);
        model.StaticData.Add(new StaticObject { Schema = orders, DisplayField = "Total", Values = { ["1"] = "One" } });
        model.Enums.Add(new EnumMapping { FieldName = "Status", TableName = "Order" });

        // Round trip: the model is written with Binary, read with Load, and written again.
        var loaded = DatabaseModel.Load(model.Binary());

        // Equal bytes show that every entry survived the round trip, not only the ones checked
        // below.
        Assert.Equal(model.Binary(), loaded.Binary());
        Assert.Equal(typeof(int), loaded.Procedures[0].Parameters[0].Type);
        // ForreignKeys is derived from the fields; only CustomerId has a ForreignKey set.
        Assert.Equal("CustomerId", loaded.Schemas[0].ForreignKeys.Single().COLUMN_NAME);
        // A TABLE_TYPE of "VIEW" is reported as SchemaType "View".
        Assert.Equal("View", loaded.Schemas[1].SchemaType);
    }

    /// <summary>
    /// Cases: plain "s", "y" to "ies", "x" and "ss" to "es", with the case of the input kept.
    /// </summary>
    [Theory]
    [InlineData("Order", "Orders")]
    [InlineData("Category", "Categories")]
    [InlineData("Box", "Boxes")]
    [InlineData("Address", "Addresses")]
    [InlineData("ADDRESS", "ADDRESSES")]
    [InlineData("category", "categories")]
    public void SchemaPropertyNameIsThePlural(string table, string plural)
    {
        Assert.Equal(plural, new Schema { TABLE_NAME = table, CLASS_NAME = table }.PROPERTY_NAME);
    }

    [Fact]
    public void SchemaLinkNamesTheChildCollection()
    {
        var schema = OrdersSchema();
        // The key column gives the plain plural; CustomerId gives the column name minus "Id"
        // followed by the plural.
        Assert.Equal("Orders", new SchemaLink(schema, new SchemaField { COLUMN_NAME = "Id" }).PROPERTY_NAME);
        Assert.Equal("CustomerOrders", new SchemaLink(schema, new SchemaField { COLUMN_NAME = "CustomerId" }).PROPERTY_NAME);
    }

    [Fact]
    public void ConfigurationReaderFallsBackToDefaultThenFails()
    {
        var file = Path.GetTempFileName();
        // A named entry is returned directly; an unknown name falls back to "Default".
        File.WriteAllText(file, "{\"ConnectionStrings\":{\"Named\":\"named\",\"Default\":\"default\"}}");
        var reader = new DotNetConfigurationReader(new ConfigurationBuilder().AddJsonFile(file).Build());
        Assert.Equal("named", reader.GetConnectionString("Named"));
        Assert.Equal("default", reader.GetConnectionString("Other"));

        File.WriteAllText(file, "{\"ConnectionStrings\":{}}");
        var empty = new DotNetConfigurationReader(new ConfigurationBuilder().AddJsonFile(file).Build());
        // With no Default entry, an unknown name throws.
        Assert.Contains("Default not specified", Assert.Throws<Exception>(() => empty.GetConnectionString("Other")).Message);
        // Instance reads the test project's own configuration, which points at the peach_test
        // database.
        Assert.Contains("Database=peach_test", DotNetConfigurationReader.Instance.GetConnectionString("Default"));
    }

    [Fact]
    public void FieldAttributesComeInTheirFixedOrder()
    {
        var schema = OrdersSchema();
        var tables = new[] { schema, new Schema { TABLE_SCHEMA = "dbo", TABLE_NAME = "Customer" } };
        // Fixed order: DbColumn, PrimaryKey, Identity(seed, increment).
        Assert.Equal("DbColumn(\"Id\"), PrimaryKey, Identity(\"1\", \"1\")", schema.Fields[0].GetAttributes(tables));
        Assert.Equal("DbColumn(\"CustomerId\"), ForeignKey(\"Customer\",\"Id\")", schema.Fields[1].GetAttributes(tables));
        // ForeignKey is written only when the referenced table is among the tables passed in;
        // without Customer it is left out.
        Assert.Equal("DbColumn(\"CustomerId\")", schema.Fields[1].GetAttributes(new[] { schema }));
        Assert.Equal("DbColumn(\"Total\"), DbNullable, Decimal(10,2)", schema.Fields[2].GetAttributes(tables));
        var name = new SchemaField { COLUMN_NAME = "Name", ProperType = typeof(string), MaxLength = 50, DefaultValue = "x", IsUniCode = true };
        // A default value becomes DbColumn's second argument, and Unicode comes before
        // StringLength.
        Assert.Equal("DbColumn(\"Name\", \"x\"), Unicode, StringLength(50)", name.GetAttributes(tables));
    }

    [Fact]
    public void FieldTypeNamesFollowNullabilityAndEnums()
    {
        // Only nullable value types get "?"; string and byte[] are already nullable, and byte[]
        // prints as "Byte[]".
        Assert.Equal("decimal?", new SchemaField { ProperType = typeof(decimal), IsNullable = true }.TypeName);
        Assert.Equal("string", new SchemaField { ProperType = typeof(string), IsNullable = true }.TypeName);
        Assert.Equal("Byte[]", new SchemaField { ProperType = typeof(byte[]), IsNullable = true }.TypeName);
        var status = new SchemaField { SchemaName = "Order", COLUMN_NAME = "Status", ProperType = typeof(short), IsEnum = true };
        // Enum fields are named schema_column plus "Enum", and SubTypeName carries the underlying
        // type only for enums.
        Assert.Equal("Order_StatusEnum", status.TypeName);
        Assert.Equal(" : short", status.SubTypeName);
        Assert.Equal("", new SchemaField { ProperType = typeof(short) }.SubTypeName);
    }

    [Fact]
    public void NamesAreCleanedForCode()
    {
        // Spaces and parentheses are removed from property names.
        Assert.Equal("UnitPriceUSD", new SchemaField { COLUMN_NAME = "Unit Price (USD)" }.PROPERTY_NAME);
        // A column with the same name as its schema gets "1" appended, so the member cannot share
        // its class's name.
        Assert.Equal("Status1", new SchemaField { SchemaName = "Status", COLUMN_NAME = "Status" }.COLUMN_NAME);
        // ParameterName lower-cases the leading capital run: "OrderID" becomes "orderID", and an
        // all-caps "ID" becomes "id".
        Assert.Equal("orderID", new SchemaField { COLUMN_NAME = "OrderID" }.ParameterName);
        Assert.Equal("id", new SchemaField { COLUMN_NAME = "ID" }.ParameterName);
        // ToCamelCase changes text only while this static flag is true; it is switched back off so
        // later tests see the default.
        NamingConverter.UseCamelCase = true;
        // An uppercase run keeps its last letter as the next word's start ("HTMLParser" to
        // "htmlParser"); "FOO bar" only loses the capitals.
        Assert.Equal("htmlParser", NamingConverter.ToCamelCase("HTMLParser"));
        Assert.Equal("foo bar", NamingConverter.ToCamelCase("FOO bar"));
        NamingConverter.UseCamelCase = false;
        Assert.Equal("HTMLParser", NamingConverter.ToCamelCase("HTMLParser"));
    }

    [Fact]
    public void SchemaTypeAndQueriesOfTheModel()
    {
        var link = new Schema { TABLE_NAME = "Link" };
        link.Fields.Add(new SchemaField { COLUMN_NAME = "A", IsPrimaryKey = true });
        link.Fields.Add(new SchemaField { COLUMN_NAME = "B", IsPrimaryKey = true });
        // Two primary-key fields mark the table as associative; one key leaves it a plain Table.
        Assert.Equal("AssociativeTable", link.SchemaType);
        Assert.Equal("Table", OrdersSchema().SchemaType);
        // A "]" inside an identifier is doubled, so "a]b" becomes "[a]]b]"; the primary key column
        // comes first.
        Assert.Equal("SELECT [Id], [a]]b] FROM [Order]", new StaticObject { Schema = OrdersSchema(), DisplayField = "a]b" }.QueryText);
        var procedure = new Procedures { Parameters = { new Parameter { Name = "@OrderId", Type = typeof(int) }, new Parameter { Name = "@Name", Type = typeof(string) } } };
        // Parameters lose "@", are lower-cased and are prefixed by their .NET type name, separated
        // by commas without spaces.
        Assert.Equal("Int32 orderid,String name", procedure.InputParameters);
        Assert.Equal("N/A", new Procedures().ParameterString);
    }

    [Fact]
    public void TypeConvertorTakesTheFirstMatchingEntry()
    {
        // Mapped from .NET to SQL Server types: DateTime to DateTime2, an enum to its underlying
        // Int, and long? to Int64 with the nullable wrapper removed.
        Assert.Equal(SqlDbType.DateTime2, TypeConvertor.ToSqlDbType(typeof(DateTime)));
        Assert.Equal(SqlDbType.Int, TypeConvertor.ToSqlDbType(typeof(DayOfWeek)));
        Assert.Equal(DbType.Int64, TypeConvertor.ToDbType(typeof(long?)));
        Assert.Equal(typeof(decimal), TypeConvertor.ToNetType(SqlDbType.Money, "t"));
        Assert.Equal(typeof(byte[]), TypeConvertor.ToNetType(SqlDbType.Timestamp, "t"));
        // ChangeType turns the int 5 into a nullable enum (Friday) and into a nullable long.
        Assert.Equal((DayOfWeek?)DayOfWeek.Friday, ValueConverter.ChangeType(5, typeof(DayOfWeek?)));
        Assert.Equal((long?)5, ValueConverter.ChangeType(5, typeof(long?)));
        Assert.Equal(SqlDbType.NVarChar, TypeConvertor.ToSqlDbType(DbType.String));
        Assert.Equal("VarChar(MAX)", TypeConvertor.ToSqlDbTypeString(typeof(string)));
        Assert.Equal("Image", TypeConvertor.ToSqlDbTypeString(typeof(byte[])));
        // Types without a mapping throw; for SQL types the message names the table.
        Assert.Throws<ApplicationException>(() => TypeConvertor.ToDbType(typeof(uint)));
        Assert.Contains("on Table: t", Assert.Throws<ApplicationException>(() => TypeConvertor.ToNetType(SqlDbType.Udt, "t")).Message);
    }
}
