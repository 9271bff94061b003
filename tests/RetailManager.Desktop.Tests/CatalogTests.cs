/*
 * Exercises the catalog side of StoreRepository on a fresh store from the test base: the product
 * lifecycle, categories with their order and archiving, image import, and the product and category
 * transfer files. Each test creates its own categories and products through the store. It then
 * reads the results back through the store's queries. For transfer files it reads them through a
 * second repository or by opening the zip archive directly.
 */
using RetailManager.Desktop;
using Xunit;

namespace RetailManager.Desktop.Tests;

public sealed class CatalogTests : StoreTestBase
{
    [Fact]
    public void ProductsAreAddedEditedArchivedRestoredAndDeletedUntilSold()
    {
        // CreateCategory takes English, Russian and Arabic names; Products resolves CategoryName
        // in the requested language, so the "ru" lookup below returns "Еда".
        var category = Store.CreateCategory("Food", "Еда", "طعام");
        // The padded name with doubled inner spaces is stored trimmed and collapsed to single
        // spaces, and profit is selling minus purchase, 3 - 2 = 1.
        var tea = AddProduct("  Green   Tea ", category.Id, 2, 3);
        Assert.Equal(("Green Tea", "Food", 1m), (tea.Name, tea.CategoryName, tea.Profit));
        // Product names clash without regard to case, so "green tea" is refused against the stored
        // "Green Tea"; a negative purchase price is refused as well.
        Assert.Throws<InvalidOperationException>(() => AddProduct("green tea", category.Id, 1, 1));
        Assert.Throws<InvalidOperationException>(() => AddProduct("Bad", category.Id, -1, 1));

        // Alternative names are trimmed, and a whitespace-only one comes back as null after the
        // reload.
        Store.SaveProduct(tea with { Selling = 4, AlternativeName1 = "  Matcha ", AlternativeName2 = " " });
        // The search text also matches the alternative name, found here in lower case as "matcha".
        tea = Store.Products("ru", ProductFilter.All, "matcha").Single();
        Assert.Equal((4m, "Matcha", null, "Еда"), (tea.Selling, tea.AlternativeName1, tea.AlternativeName2, tea.CategoryName));

        Store.SetProductActive(tea.Id, false);
        // The overload taking false leaves the archived tea out, while the Archived filter still
        // finds it.
        Assert.Empty(Store.Products("en", false, ""));
        Assert.Single(Store.Products("en", ProductFilter.Archived, ""));
        Store.SetProductActive(tea.Id, true);
        Assert.Single(Store.Products("en", ProductFilter.Active, "tea"));

        var coffee = AddProduct("Coffee", category.Id, 1, 2);
        // Once a sale line refers to tea it can no longer be deleted; coffee, never sold, can be,
        // leaving only tea in the list.
        Store.SaveSale(Day, 3, 0, [Line(tea, 1)], new StoreSettings());
        Assert.False(Store.CanDeleteProduct(tea.Id));
        Assert.Throws<InvalidOperationException>(() => Store.DeleteProduct(tea.Id));
        Assert.True(Store.CanDeleteProduct(coffee.Id));
        Store.DeleteProduct(coffee.Id);
        Assert.Equal([tea.Id], Store.Products().Select(product => product.Id));
    }

    [Fact]
    public void ProductKeepsItsArchivedCategoryButCannotMoveIntoOne()
    {
        var kept = Store.CreateCategory("Kept", "Оставлено", "محفوظ");
        var archived = Store.CreateCategory("Old", "Старое", "قديم");
        var product = AddProduct("Soap", archived.Id, 1, 2);
        // A product already in a category that is then archived can still be saved with other
        // changes, but moving another product into that category is refused.
        Store.ArchiveCategory(archived.Id);
        Store.SaveProduct(product with { Selling = 3 });
        var moved = AddProduct("Brush", kept.Id, 1, 2);
        Assert.Throws<InvalidOperationException>(() => Store.SaveProduct(moved with { CategoryId = archived.Id }));
    }

    [Fact]
    public void ProductImageIsCopiedIntoTheImagesFolder()
    {
        // The upper-case extension checks that the copy placed in ProductImagesFolder gets a
        // lower-case ".png" and keeps the original bytes.
        var source = Path.Combine(Root, "photo.PNG");
        File.WriteAllBytes(source, [1, 2, 3]);
        var stored = Store.ImportProductImage(source);
        Assert.Equal(Path.GetFullPath(Store.ProductImagesFolder), Path.GetDirectoryName(stored));
        Assert.Equal(".png", Path.GetExtension(stored));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(stored));
        // A file without an image extension is refused.
        File.WriteAllText(Path.Combine(Root, "notes.txt"), "x");
        Assert.Throws<InvalidOperationException>(() => Store.ImportProductImage(Path.Combine(Root, "notes.txt")));
    }

    [Fact]
    public void CategoriesAreCreatedReorderedArchivedAndDeletedWhenUnused()
    {
        var food = Store.CreateCategory("Food", "Еда", "طعام", "food");
        // A whitespace-only icon key falls back to "tag".
        var tools = Store.CreateCategory("Tools", "Инструменты", "أدوات", " ");
        Assert.Equal("tag", tools.IconKey);
        // A category whose names differ from an existing one only by case is refused.
        Assert.Throws<InvalidOperationException>(() => Store.CreateCategory("food", "ЕДА", "طعام"));
        Store.UpdateCategory(food with { EnglishName = "Groceries" });
        // Reordering sets the display order; a list that leaves out an existing category is
        // refused.
        Store.ReorderCategories([tools.Id, food.Id]);
        Assert.Equal(["Инструменты", "Еда"], Store.Categories("ru").Select(category => category.DisplayName));
        Assert.Throws<InvalidOperationException>(() => Store.ReorderCategories([food.Id]));

        Store.ArchiveCategory(tools.Id);
        // With no arguments Categories leaves out archived ones and shows English names, here the
        // rename to "Groceries".
        Assert.Equal(["Groceries"], Store.Categories().Select(category => category.DisplayName));
        Assert.False(Store.CanAssignCategory(tools.Id));
        Store.RestoreCategory(tools.Id);
        Assert.Equal(2, Store.Categories("ar").Count);

        // A category holding a product cannot be deleted, while the unused Tools can.
        AddProduct("Bread", food.Id, 1, 2);
        Assert.False(Store.CanDeleteCategory(food.Id));
        Assert.Throws<InvalidOperationException>(() => Store.DeleteCategory(food.Id));
        Store.DeleteCategory(tools.Id);
        Assert.Equal([food.Id], Store.Categories("en", true).Select(category => category.Id));
    }

    [Fact]
    public void ProductTransferFileIsExportedAndImportedIntoAnotherStore()
    {
        var category = Store.CreateCategory("Food", "Еда", "طعام");
        var image = Path.Combine(Root, "bread.png");
        File.WriteAllBytes(image, [9, 8, 7]);
        // The product is built directly so it can carry an imported image path and an alternative
        // name, which AddProduct does not set.
        Store.SaveProduct(new Product(0, "Bread", category.Id, 1, 2, true, Store.ImportProductImage(image), "", "Loaf"));
        AddProduct("Milk", category.Id, 3, 4);
        Store.SetProductActive(Store.Products().Single(product => product.Name == "Milk").Id, false);
        var file = Path.Combine(Root, "catalog.selbetix-products");
        // The user has confirmed replacing a file that is already there.
        File.WriteAllBytes(file, [1]);
        // Export replaces the one-byte file already at the path.
        ProductTransferService.Export(Store, file);

        // A second repository under its own folder is the destination store.
        var target = new StoreRepository(Path.Combine(Root, "target"));
        target.Initialize();
        var package = ProductTransferService.Read(file);
        var preview = ProductTransferService.Preview(target, package);
        // Two products, both new to the target; one archived (Milk); one category to create; one
        // image (Bread's).
        Assert.Equal((2, 2, 1, 1, 1), (preview.TotalProducts, preview.NewProducts, preview.ArchivedProducts, preview.CategoriesToCreate, preview.ImageCount));
        target.ImportProductTransfer(package, ProductImportConflictMode.SkipExisting);

        var bread = target.Products().Single(product => product.Name == "Bread");
        // The created category keeps the source Id, Milk stays archived, and Bread's image bytes
        // arrive at a path the target can read.
        Assert.Equal(("Loaf", category.Id, false), (bread.AlternativeName1, bread.CategoryId, target.Products().Single(product => product.Name == "Milk").Active));
        Assert.Equal([9, 8, 7], File.ReadAllBytes(bread.ImagePath!));
        // A path with the .zip extension is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ProductTransferService.Read(Path.ChangeExtension(file, ".zip")));
    }

    [Fact]
    public void CategoryTransferFileIsExported()
    {
        var food = Store.CreateCategory("Food", "Еда", "طعام", "food");
        var file = Path.Combine(Root, "categories.selbetix-categories");
        File.WriteAllBytes(file, [1]);
        // The export overwrites the placeholder with a zip holding exactly manifest.json then
        // categories.json, in that order, and each category carries its Id as transferIdentity.
        CategoryTransferService.Export(Store, file);
        using var archive = System.IO.Compression.ZipFile.OpenRead(file);
        Assert.Equal(["manifest.json", "categories.json"], archive.Entries.Select(entry => entry.FullName));
        using var reader = new StreamReader(archive.GetEntry("categories.json")!.Open());
        Assert.Contains($"\"transferIdentity\": \"{food.Id}\"", reader.ReadToEnd());
    }
}
