/*
 * Writes categories into a zip package holding a manifest entry and a categories entry, reads such
 * a package back with size, entry and content checks, and classifies each packaged record against
 * local categories as New, Existing or Conflict without changing anything. Export always writes
 * format version 2, while reading accepts versions 1 and 2. In version 2, records are matched by
 * an optional stable transfer identity; version 1 records are matched by their three normalized
 * names. Preview validates the package again, so a package built without Read is still checked
 * before classification.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace RetailManager.Desktop;

public sealed record CategoryImportPreviewRow(CategoryTransferRecord Category, string Result);
public sealed record CategoryImportPreview(
    int TotalCategories, int NewCategories, int ExistingCategories, int ConflictCategories,
    IReadOnlyList<CategoryImportPreviewRow> Rows)
{
    /// <summary>
    /// Import is allowed only when the package has at least one category and no row was classified
    /// as Conflict.
    /// </summary>
    public bool CanImport => TotalCategories > 0 && ConflictCategories == 0;
}

/// <summary>Stable categories package boundary; version 2 uses an explicit optional transfer identity.</summary>
public static class CategoryTransferService
{
    private const string Format = "sellora-categories";
    private const int Version = 2;
    /// <summary>
    /// 2 * 1024 * 1024 is 2,097,152 bytes; this limit applies both to the package file and to each
    /// entry's uncompressed length.
    /// </summary>
    private const long MaximumPackageBytes = 2 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public static void Export(StoreRepository repository, string file)
    {
        // Only local ids that pass the stable identity check are exported as the transfer
        // identity; other categories are written with a null identity.
        var categories = repository.Categories("en", true).Select(category =>
            new CategoryTransferRecord(category.Id, category.EnglishName, category.RussianName,
                category.ArabicName, category.IconKey, category.Active,
                CategoryTransferIdentity.IsStable(category.Id) ? category.Id : null)).ToArray();
        // The full path is resolved first so that a bare file name still yields a directory to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // File.Create overwrites an existing file, and the zip is finished when the archive is
        // disposed at the end of the method.
        using var archive = new ZipArchive(File.Create(file), ZipArchiveMode.Create);
        WriteJson(archive, "manifest.json", new CategoryTransferManifest(
            Format, Version, "Sellora", DateTime.UtcNow, categories.Length));
        WriteJson(archive, "categories.json", categories);
    }

    public static CategoryTransferPackage Read(string file)
    {
        // Files that are missing, have another extension or exceed the size limit are rejected
        // before the zip is opened.
        if (!File.Exists(file) || !Path.GetExtension(file)
                .Equals(".selbetix-categories", StringComparison.OrdinalIgnoreCase)
            || new FileInfo(file).Length > MaximumPackageBytes)
            throw InvalidPackage();
        try
        {
            using var archive = ZipFile.OpenRead(file);
            // A valid package holds at most the two expected entries, and entry names containing
            // "..", rooted names and oversized entries are refused.
            if (archive.Entries.Count > 2 || archive.Entries.Any(entry =>
                    entry.FullName.Contains("..", StringComparison.Ordinal) ||
                    Path.IsPathRooted(entry.FullName) || entry.Length > MaximumPackageBytes))
                throw InvalidPackage();
            var manifest = ReadJson<CategoryTransferManifest>(archive, "manifest.json");
            // A categories entry that deserializes to null is treated as an empty list, which then
            // has to match the manifest count.
            var categories = ReadJson<List<CategoryTransferRecord>>(archive, "categories.json") ?? [];
            ValidatePackage(manifest, categories);
            return new CategoryTransferPackage(manifest, categories);
        }
        catch (InvalidDataException) { throw; }
        catch (Exception) { throw InvalidPackage(); }
    }

    /// <summary>Read-only preview.</summary>
    public static CategoryImportPreview Preview(StoreRepository repository, CategoryTransferPackage package)
    {
        ValidatePackage(package.Manifest, package.Categories);
        var local = repository.Categories("en", true);
        // With a version 1 package, two local categories sharing a record's name key make Match
        // throw, and that exception leaves Preview.
        var rows = package.Categories.Select(category => new CategoryImportPreviewRow(
            category, Classify(local, category, package.Manifest.FormatVersion))).ToArray();
        return new CategoryImportPreview(
            rows.Length,
            rows.Count(row => row.Result == "New"),
            rows.Count(row => row.Result == "Existing"),
            rows.Count(row => row.Result == "Conflict"),
            rows);
    }

    private static string Classify(
        IEnumerable<Category> categories, CategoryTransferRecord transfer, int formatVersion)
    {
        if (Match(categories, transfer, formatVersion) is not null) return "Existing";
        // A version 2 record without an identity whose names equal a local category's names counts
        // as Conflict, since nothing links it to that category; with version 1 it would have
        // matched by name and been Existing.
        return formatVersion >= 2 && transfer.TransferIdentity is null &&
            categories.Any(category => NameKey(category) == NameKey(transfer)) ? "Conflict" : "New";
    }

    internal static Category? Match(
        IEnumerable<Category> categories, CategoryTransferRecord transfer, int formatVersion)
    {
        // A version 2 record with an identity matches only a local category whose stable id is
        // equal; if none is found it returns null and never falls back to names.
        if (formatVersion >= 2 && transfer.TransferIdentity is not null &&
            categories.FirstOrDefault(category => CategoryTransferIdentity.IsStable(category.Id) &&
                category.Id == transfer.TransferIdentity) is { } stable) return stable;
        if (formatVersion >= 2) return null;
        var matches = categories.Where(category => NameKey(category) == NameKey(transfer)).ToArray();
        // For version 1 the names are the only key, so two local categories with the same key
        // leave no single match.
        if (matches.Length > 1) throw new InvalidDataException(Localization.T("CategoryTransferAmbiguous"));
        return matches.SingleOrDefault();
    }

    private static bool IsValid(CategoryTransferRecord category) =>
        EntityNamePolicy.IsCategoryNameValid(category.EnglishName) &&
        EntityNamePolicy.IsCategoryNameValid(category.RussianName) &&
        EntityNamePolicy.IsCategoryNameValid(category.ArabicName) &&
        CategoryIconCatalog.Options.Any(icon => icon.Key.Equals(
            category.IconKey, StringComparison.OrdinalIgnoreCase));

    private static string NameKey(Category category) =>
        $"{Normalize(category.EnglishName)}\u001F{Normalize(category.RussianName)}\u001F{Normalize(category.ArabicName)}";

    private static string NameKey(CategoryTransferRecord category) =>
        $"{Normalize(category.EnglishName)}\u001F{Normalize(category.RussianName)}\u001F{Normalize(category.ArabicName)}";

    private static string Normalize(string value) => EntityNamePolicy.Key(value);

    private static void ValidatePackage(
        CategoryTransferManifest manifest, IReadOnlyList<CategoryTransferRecord> categories)
    {
        // A null manifest, a different format, a version other than 1 or 2, or a count that
        // differs from the list all raise the unsupported-version error.
        if (manifest is null || manifest.Format != Format || manifest.FormatVersion is not (1 or Version) ||
            manifest.CategoryCount != categories.Count) throw Unsupported();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var transferIds = new HashSet<string>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var category in categories)
        {
            // Ids must be non-blank and unique, names and icon valid, and the combined name key
            // unique within the package.
            if (string.IsNullOrWhiteSpace(category.Id) || !ids.Add(category.Id) ||
                !IsValid(category) || !names.Add(NameKey(category))) throw InvalidPackage();
            // In version 2 an identity is optional, but when present it must be stable and unique;
            // version 1 records must not carry one.
            if (manifest.FormatVersion == 2 && category.TransferIdentity is not null &&
                (!CategoryTransferIdentity.IsStable(category.TransferIdentity) ||
                 !transferIds.Add(category.TransferIdentity))) throw InvalidPackage();
            if (manifest.FormatVersion == 1 && category.TransferIdentity is not null) throw InvalidPackage();
        }
    }

    private static InvalidDataException InvalidPackage() =>
        new(Localization.T("CategoryTransferInvalidPackage"));

    private static InvalidDataException Unsupported() =>
        new(Localization.T("CategoryTransferUnsupportedVersion"));

    private static void WriteJson<T>(ZipArchive archive, string name, T value)
    {
        using var writer = new StreamWriter(archive.CreateEntry(
            name, CompressionLevel.Optimal).Open());
        writer.Write(JsonSerializer.Serialize(value, Json));
    }

    private static T ReadJson<T>(ZipArchive archive, string name)
    {
        // A missing entry is reported as an invalid package.
        using var reader = new StreamReader((archive.GetEntry(name)
            ?? throw InvalidPackage()).Open());
        return JsonSerializer.Deserialize<T>(reader.ReadToEnd(), Json)!;
    }
}

internal static class CategoryTransferIdentity
{
    private const string Prefix = "Category-";
    /// <summary>
    /// A stable value is the prefix followed by a GUID in N format, that is 32 hex digits with no
    /// hyphens, which is the form Create produces.
    /// </summary>
    internal static bool IsStable(string? value) => value is not null &&
        value.StartsWith(Prefix, StringComparison.Ordinal) && Guid.TryParseExact(
            value[Prefix.Length..], "N", out _);
    internal static string Create() => $"{Prefix}{Guid.NewGuid():N}";
}

public sealed record Category(string Id, string DisplayName, string EnglishName, string RussianName,
    string ArabicName, string IconKey, int DisplayOrder, bool Active)
{
    /// <summary>
    /// The short form uses the display name for all three languages, the "tag" icon and an active
    /// state.
    /// </summary>
    public Category(string id, string displayName, int displayOrder)
        : this(id, displayName, displayName, displayName, displayName, "tag", displayOrder, true) { }

    public override string ToString() => DisplayName;
}

public sealed record CategoryReferenceOrphan(string CategoryId, bool ReferencedByProducts, bool ReferencedBySaleItems);
