/*
 * Runs a small shop against ShopContext: raw SQL recreates two tables, then rows are added, read
 * with LINQ, updated, removed and paged with a DataTables-style request. The table and column
 * names in the SQL must match the DbTable and DbColumn attributes below.
 */
using PeachEntityFramework;
using PeachEntityFramework.ContextGenerator.Core.Attributes;
using PeachEntityFramework.Core;
using PeachEntityFramework.JQueryDataTables;

var shop = new ShopContext();
// Both tables are dropped and recreated, so every run starts from empty tables.
shop.ExecuteNonQuery(@"DROP TABLE IF EXISTS shop_products, shop_categories;
CREATE TABLE shop_categories (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50) NOT NULL);
CREATE TABLE shop_products (id INT AUTO_INCREMENT PRIMARY KEY, category_id INT NOT NULL, name VARCHAR(50) NOT NULL, price DECIMAL(10,2) NOT NULL);");

var fruit = shop.Categories.Add(new Category { Name = "Fruit" });
// Each CategoryId comes from the category that Add returned, so the category has to be added
// before its products.
shop.Products.AddRange(new[]
{
    new Product { CategoryId = fruit.Id, Name = "Apple", Price = 0.50m },
    new Product { CategoryId = fruit.Id, Name = "Mango", Price = 1.80m },
    new Product { CategoryId = fruit.Id, Name = "Cherry", Price = 4.20m },
});

// Apple (0.50) fails Price > 1, so Cherry (4.20) and then Mango (1.80) are printed, in name order.
foreach (var product in shop.Products.Where(p => p.Price > 1).OrderBy(p => p.Name))
    Console.WriteLine($"{product.Id} {product.Name} {product.Price}");

var mango = shop.Products.Single(p => p.Name == "Mango");
mango.Price = 1.60m;
shop.Products.Update(mango);
shop.Products.Remove(shop.Products.Single(p => p.Name == "Apple"));

// Order column 1 is the second entry of Columns, which is Price, sorted ascending. Price is not
// searchable, so the search text applies only to Name.
var page = shop.Products.Filter(new JqdtParams
{
    Draw = 1,
    Length = 10,
    Search = new JqdtColumnSearch { Value = "an" },
    Order = new List<JqdtColumnOrder> { new JqdtColumnOrder { Column = 1, Dir = JqdtColumnOrderDirection.Asc } },
    Columns = new List<JqdtColumn>
    {
        new JqdtColumn { Data = "Name", Searchable = true, Search = new JqdtColumnSearch() },
        new JqdtColumn { Data = "Price", Searchable = false, Search = new JqdtColumnSearch() },
    }
});
Console.WriteLine($"{page.recordsFiltered} of {page.recordsTotal} match 'an':");
foreach (Product product in page.data)
    Console.WriteLine($"{product.Name} {product.Price}");

public class ShopContext : MariaDBContextProvider
{
    public ShopContext() : base("Default")
    {
        // The tables are set up in the constructor, so they exist before any of the code above
        // uses them.
        Categories = InitializeTable<Category>();
        Products = InitializeTable<Product>();
    }

    public Table<Category> Categories { get; }
    public Table<Product> Products { get; }
}

[DbTable("shop_categories")]
public class Category
{
    [DbColumn("id"), PrimaryKey, Identity("1", "1")] public int Id { get; set; }
    [DbColumn("name"), StringLength(50)] public string Name { get; set; }
}

[DbTable("shop_products")]
public class Product
{
    [DbColumn("id"), PrimaryKey, Identity("1", "1")] public int Id { get; set; }
    [DbColumn("category_id"), ForeignKey("shop_categories", "id")] public int CategoryId { get; set; }
    [DbColumn("name"), StringLength(50)] public string Name { get; set; }
    [DbColumn("price"), Decimal(10, 2)] public decimal Price { get; set; }
}
