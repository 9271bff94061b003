/*
 * Packs the store's products into a zip archive and reads such an archive back, checking it before
 * anything is imported. The archive holds a manifest, a camel-case JSON product list and one image
 * entry for each product that has a usable image. Export and Read are separate entry points, and
 * Read's package feeds Preview. Preview compares the package with the repository and counts new,
 * existing and archived products and the categories still to be created. Format version 2 packages
 * with a stable category id match categories by that id; all others match on the three localized
 * names. A small helper also builds localized Gregorian month choices for reports.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace RetailManager.Desktop;

/// <summary>
/// ArchivedProducts counts packaged products whose Active flag is false.
/// </summary>
public sealed record ProductImportPreview(
    int TotalProducts,
    int NewProducts,
    int ExistingProducts,
    int ArchivedProducts,
    int CategoriesToCreate,
    int ImageCount,
    IReadOnlyList<ProductImportPreviewRow> Rows)
{
    /// <summary>
    /// An empty package can still be previewed but not imported.
    /// </summary>
    public bool CanImport => TotalProducts > 0;
}

public static class ProductTransferService
{
    private const string Format = "sellora-products";
    private const int Version = 2;
    private const int MaximumProductCount = 10_000;
    /// <summary>
    /// Allows one entry per product image plus manifest.json and products.json, so 10,000 products
    /// permit at most 10,002 entries.
    /// </summary>
    private const int MaximumEntryCount = MaximumProductCount + 2;
    private const long MaximumMetadataBytes = 16L * 1024L * 1024L;
    private const long MaximumImageBytes = 10L * 1024L * 1024L;
    /// <summary>
    /// Bounds both the package file size on disk and the summed uncompressed size of all entries,
    /// limiting how far a small archive may expand when read.
    /// </summary>
    private const long MaximumExpandedBytes = 250L * 1024L * 1024L;
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private static string NameKey(string value) => EntityNamePolicy.Key(value);

    public static void Export(StoreRepository repository, string file)
    {
        var products = repository.Products();
        var transferProducts = products.Select(product =>
        {
            // Every exported product must resolve to a category; a dangling category id aborts the
            // export before the output file is created.
            var category = repository.Category(product.CategoryId) ?? throw new InvalidDataException(Localization.T("ProductCategoryMissing"));
            var imagePath = product.ImagePath; string imageEntry;
            // Each image gets a fresh random entry name with a lower-cased extension, so
            // same-named source files never collide and Read's lower-case extension check accepts
            // them; products without an existing supported image file get no entry.
            if (TryImageEntry(imagePath, out imageEntry))
                imageEntry = $"images/{Guid.NewGuid():N}{Path.GetExtension(imagePath).ToLowerInvariant()}";
            else imageEntry = null;
            return new ProductTransferRecord(product.Name, new(category.Id, category.EnglishName, category.RussianName, category.ArabicName, category.IconKey), product.Purchase, product.Selling, product.Active, imageEntry, product.AlternativeName1, product.AlternativeName2);
        }).ToList();

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        using var archive = new ZipArchive(File.Create(file), ZipArchiveMode.Create);
        // The manifest records the product count, which Read compares with the length of
        // products.json.
        WriteJson(archive, "manifest.json", new ProductTransferManifest(Format, Version, "Sellora", DateTime.UtcNow, transferProducts.Count));
        WriteJson(archive, "products.json", transferProducts);
        // transferProducts was built from products in the same order, so each index pairs a record
        // with its source path; only records given an image entry have a file copied.
        for (var index = 0; index < products.Count; index++)
            if (transferProducts[index].ImageEntry is string imageEntry && products[index].ImagePath is string image)
                AddImage(archive, imageEntry, image);
    }

    public static ProductTransferPackage Read(string file)
    {
        // Checked before opening, so a missing file, wrong extension or oversized file all fail
        // with the same invalid-package error.
        if (!File.Exists(file) || !string.Equals(Path.GetExtension(file), ".selbetix-products", StringComparison.OrdinalIgnoreCase) || new FileInfo(file).Length > MaximumExpandedBytes)
            throw InvalidPackage();

        // InvalidDataException from the checks below passes through unchanged, while any other
        // exception from zip or JSON handling becomes the invalid-package error.
        try
        {
            using var archive = ZipFile.OpenRead(file);
            // Entry.Length is the uncompressed size, so this sum bounds the data the reads below
            // can produce.
            if (archive.Entries.Count > MaximumEntryCount || archive.Entries.Sum(entry => entry.Length) > MaximumExpandedBytes)
                throw InvalidPackage();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names are compared case-insensitively, so "Images/a.png" and "images/a.png" in one
            // archive count as duplicates and reject the package.
            if (archive.Entries.Any(entry => !IsSafeArchivePath(entry.FullName) || !names.Add(entry.FullName)))
                throw InvalidPackage();
            var manifestEntry = archive.GetEntry("manifest.json");
            var productsEntry = archive.GetEntry("products.json");
            if (manifestEntry is null || manifestEntry.Length > MaximumMetadataBytes || productsEntry is null || productsEntry.Length > MaximumMetadataBytes)
                throw InvalidPackage();
            var manifest = ReadJson<ProductTransferManifest>(archive, "manifest.json");
            var products = ReadJson<List<ProductTransferRecord>>(archive, "products.json") ?? new();
            // Accepts format versions 1 through 2; a count mismatch between manifest and list is
            // reported as an unsupported version rather than as an invalid package.
            if (manifest is null || manifest.Format != Format || manifest.FormatVersion is < 1 or > Version || manifest.ProductCount != products.Count || products.Count > MaximumProductCount)
                throw new InvalidDataException(Localization.T("ProductTransferUnsupportedVersion"));
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var product in products)
            {
                // The keys set rejects two products whose names reduce to the same name key, so an
                // import never sees two rows for one product.
                if (!EntityNamePolicy.IsProductNameValid(product.Name) || (ProductTransferService.NormalizeAlternativeName(product.AlternativeName1)?.Length ?? 0) > EntityNamePolicy.ProductNameMaximumLength || (ProductTransferService.NormalizeAlternativeName(product.AlternativeName2)?.Length ?? 0) > EntityNamePolicy.ProductNameMaximumLength || product.Category is null
                    || !EntityNamePolicy.IsCategoryNameValid(product.Category.EnglishName)
                    || !EntityNamePolicy.IsCategoryNameValid(product.Category.RussianName)
                    || !EntityNamePolicy.IsCategoryNameValid(product.Category.ArabicName)
                    || product.Purchase < 0m || product.Selling < 0m || !keys.Add(NameKey(product.Name)))
                    throw InvalidPackage();
                if (product.ImageEntry is null)
                    continue;
                // An image entry may belong to only one product; a second reference to the same
                // entry rejects the package.
                if (!product.ImageEntry.StartsWith("images/", StringComparison.Ordinal) || !IsSafeArchivePath(product.ImageEntry) || images.ContainsKey(product.ImageEntry))
                    throw InvalidPackage();
                var imageEntry = archive.GetEntry(product.ImageEntry) ?? throw InvalidPackage();
                if (imageEntry.Length > MaximumImageBytes ||
                    Path.GetExtension(imageEntry.Name).ToLowerInvariant() is not (".png" or ".jpg" or ".jpeg" or ".webp"))
                    throw InvalidPackage();
                using var imageStream = imageEntry.Open();
                using var bytes = new MemoryStream();
                imageStream.CopyTo(bytes);
                images.Add(product.ImageEntry, bytes.ToArray());
            }
            // Every archive entry must be the manifest, the product list or an image some product
            // references, so any extra or unreferenced entry fails this set comparison.
            if (!names.SetEquals(images.Keys.Append("manifest.json").Append("products.json")))
                throw InvalidPackage();
            return new(manifest, products, images);
        }
        catch (InvalidDataException) { throw; }
        catch (Exception) { throw new InvalidDataException(Localization.T("ProductTransferInvalidPackage")); }
    }

    public static ProductImportPreview Preview(StoreRepository repository, ProductTransferPackage package)
    {
        // Grouping existing products by name key lets the check below find names shared by several
        // stored products.
        var existing = repository.Products().GroupBy(product => NameKey(product.Name), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var sellableCategories = repository.Categories();
        // Distinct reference keys make several products pointing at the same unknown category
        // count it once; MatchCategory throws if a category matches more than one stored category.
        var categoriesToCreate = package.Products.Select(product => product.Category).Where(category => MatchCategory(sellableCategories, category, package.Manifest.FormatVersion) is null).Select(category => CategoryReferenceKey(category, package.Manifest.FormatVersion)).Distinct(StringComparer.Ordinal).Count();
        // An imported name matching two or more stored products stops the preview, because it is
        // unclear which one would be updated.
        if (package.Products.Any(product => existing.TryGetValue(NameKey(product.Name), out var matches) && matches.Length > 1))
            throw new InvalidDataException(Localization.T("ProductTransferAmbiguous"));
        var rows = package.Products.Select(product => new ProductImportPreviewRow(product, existing.ContainsKey(NameKey(product.Name)) ? "Existing" : "New")).ToArray();
        // Example: three packaged products, one whose name key is already stored and one inactive,
        // give Total 3, New 2, Existing 1, Archived 1.
        return new(package.Products.Count, rows.Count(row => row.Result == "New"), rows.Count(row => row.Result == "Existing"), package.Products.Count(product => !product.Active), categoriesToCreate, package.Images.Count, rows);
    }

    private static IEnumerable<Category> FindCategory(IEnumerable<Category> categories, ProductTransferCategory transfer, int formatVersion)
    {
        var rows = categories.ToArray();
        // Portable identity compares stable ids only; otherwise all three localized names must
        // match under EntityNamePolicy.Same.
        return UsesPortableCategoryIdentity(transfer, formatVersion)
            ? rows.Where(category => CategoryTransferIdentity.IsStable(category.Id) && category.Id == transfer.Id)
            : rows.Where(category => EntityNamePolicy.Same(category.EnglishName, transfer.EnglishName) && EntityNamePolicy.Same(category.RussianName, transfer.RussianName) && EntityNamePolicy.Same(category.ArabicName, transfer.ArabicName));
    }

    private static bool TryImageEntry(string? path, out string value)
    {
        // The out value is assigned even when false is returned; Export replaces it in both cases.
        value = path ?? "";
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path) && Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp";
    }

    private static void AddImage(ZipArchive archive, string entry, string image)
    {
        var target = archive.CreateEntry(entry, CompressionLevel.Optimal);
        using var source = File.OpenRead(image); using var output = target.Open(); source.CopyTo(output);
    }

    private static void WriteJson<T>(ZipArchive archive, string name, T value)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(JsonSerializer.Serialize(value, Json));
    }

    private static T ReadJson<T>(ZipArchive archive, string name)
    {
        using var reader = new StreamReader((archive.GetEntry(name) ?? throw new InvalidDataException(Localization.T("ProductTransferInvalidPackage"))).Open());
        return JsonSerializer.Deserialize<T>(reader.ReadToEnd(), Json)!;
    }

    /// <summary>
    /// Rejects backslashes, rooted paths, colons and empty, "." or ".." segments, so
    /// "images/../x.png" and "images//x.png" both fail.
    /// </summary>
    private static bool IsSafeArchivePath(string path) => !string.IsNullOrWhiteSpace(path) && path.IndexOf('\\') < 0 && !path.StartsWith('/') && !path.Contains(':') && path.Split('/').All(part => part is not "" and not "." and not "..");
    private static InvalidDataException InvalidPackage() => new(Localization.T("ProductTransferInvalidPackage"));

    internal static string ProductKey(string name) => NameKey(name);
    internal static Category? MatchCategory(IEnumerable<Category> categories, ProductTransferCategory transfer, int formatVersion)
    {
        var matches = FindCategory(categories, transfer, formatVersion).ToArray();
        // Returns null when nothing matches and throws when more than one stored category matches.
        return matches.Length > 1 ? throw new InvalidDataException(Localization.T("CategoryTransferAmbiguous")) : matches.SingleOrDefault();
    }
    /// <summary>
    /// Version 1 packages always use name matching, even when their id is stable.
    /// </summary>
    internal static bool UsesPortableCategoryIdentity(ProductTransferCategory transfer, int formatVersion) =>
        formatVersion >= 2 && CategoryTransferIdentity.IsStable(transfer.Id);

    private static string CategoryReferenceKey(ProductTransferCategory transfer, int formatVersion)
    {
        // The unit-separator character joins the three name keys, so different name triples cannot
        // produce the same key through concatenation.
        return UsesPortableCategoryIdentity(transfer, formatVersion)
            ? "id:" + transfer.Id
            : $"name:{NameKey(transfer.EnglishName)}\u001F{NameKey(transfer.RussianName)}\u001F{NameKey(transfer.ArabicName)}";
    }
    internal static string? NormalizeAlternativeName(string? value) => StoreRepository.NormalizeAlternativeName(value);
}

public static class ReportPresentation
{
    public static IReadOnlyList<ReportMonthChoice> GregorianMonths(string language)
    {
        // Arabic uses the list below; every language except "ru" gets its culture from "en-US".
        var culture = CultureInfo.GetCultureInfo(language == "ru" ? "ru-RU" : "en-US");
        return Enumerable.Range(1, 12).Select(month => new ReportMonthChoice(month, language == "ar" ? ArabicMonths[month - 1] : culture.DateTimeFormat.GetMonthName(month))).ToArray();
    }
    /// <summary>
    /// Indexed by month minus one, starting with January.
    /// </summary>
    private static readonly string[] ArabicMonths = ["يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر"];
}
