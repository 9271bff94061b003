using Microsoft.Data.Sqlite;

namespace RetailManager.Desktop;

// Temporary: members callers need, to be implemented and moved beside their siblings.
public sealed partial class StoreRepository
{
    public StoreSettings Settings() => throw new NotImplementedException();
    public void SaveSettings(StoreSettings settings) => throw new NotImplementedException();
    public string PasswordMetadata() => throw new NotImplementedException();
    public void SavePasswordMetadata(string metadata) => throw new NotImplementedException();
    public void ClearPasswordMetadata() => throw new NotImplementedException();
    public IReadOnlyList<Product> Products(string language, ProductFilter filter, string search) => throw new NotImplementedException();
    public IReadOnlyList<Product> Products(string language, bool includeArchived, string search) => throw new NotImplementedException();
    public IReadOnlyList<Product> Products() => throw new NotImplementedException();
    public void SaveProduct(Product product) => throw new NotImplementedException();
    public void SetProductActive(int id, bool active) => throw new NotImplementedException();
    public bool CanDeleteProduct(int id) => throw new NotImplementedException();
    public void DeleteProduct(int id) => throw new NotImplementedException();
    public string ImportProductImage(string path) => throw new NotImplementedException();
    public bool CanDeleteCategory(string id) => throw new NotImplementedException();
    public void DeleteCategory(string id) => throw new NotImplementedException();
    public IReadOnlyList<Expense> Expenses(DateTime from, DateTime toExclusive) => throw new NotImplementedException();
    public void SaveExpense(Expense expense) => throw new NotImplementedException();
    public string ResetData(ResetScope scope) => throw new NotImplementedException();
    public static string? NormalizeAlternativeName(string? value) => throw new NotImplementedException();
    private static string T(string language, string key) => throw new NotImplementedException();
}
