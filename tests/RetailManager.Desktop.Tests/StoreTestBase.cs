using RetailManager.Desktop;

namespace RetailManager.Desktop.Tests;

/// <summary>
/// Each test gets its own data root under the temp folder, initialized and removed afterwards.
/// </summary>
public abstract class StoreTestBase : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "store-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly StoreRepository Store;
    protected static readonly DateTime Day = new(2024, 3, 5);

    protected StoreTestBase()
    {
        Store = new StoreRepository(Root);
        Store.Initialize();
    }

    public void Dispose()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        GC.SuppressFinalize(this);
    }

    protected Product AddProduct(string name, string categoryId, decimal purchase, decimal selling)
    {
        Store.SaveProduct(new Product(0, name, categoryId, purchase, selling, true));
        return Store.Products().Single(product => EntityNamePolicy.Same(product.Name, name));
    }

    protected static SaleLine Line(Product product, int quantity) => new()
    {
        ProductId = product.Id, Name = product.Name, CategoryId = product.CategoryId,
        Price = product.Selling, Profit = product.Profit, Quantity = quantity
    };

    /// <summary>
    /// A day with 3 × (6→10) and 4 × (3→5): sales 50, profit 20, discount 5, card 20, bonus 1, and
    /// one damaged unit costing 3; pay is 1 + 2 per full 20 of sales.
    /// </summary>
    protected (Product First, Product Second, StoreSettings Settings) SaveSampleDay()
    {
        var category = Store.CreateCategory("Drinks", "Напитки", "مشروبات");
        var first = AddProduct("Tea", category.Id, 6, 10);
        var second = AddProduct("Juice", category.Id, 3, 5);
        var settings = new StoreSettings { BasePay = 1, Threshold = 20, Bonus = 2, CardFeePercent = 2 };
        Store.SaveSale(Day, 25, 20, [Line(first, 3), Line(second, 4)], settings, 5, 1,
            [new DamagedItem(0, Day, second.Id, second.Name, 1, 3, DateTime.UtcNow)]);
        return (first, second, settings);
    }
}
