/*
 * Immutable shapes of a category export: a manifest with format, version, source application,
 * export time and count, plus per-category records with three localized names and an optional
 * transfer identity.
 */
namespace RetailManager.Desktop;

public sealed record CategoryTransferManifest(string Format, int FormatVersion, string Application, DateTime ExportedAt, int CategoryCount);
public sealed record CategoryTransferRecord(string Id, string EnglishName, string RussianName, string ArabicName, string IconKey, bool Active, string? TransferIdentity = null);
public sealed record CategoryTransferPackage(CategoryTransferManifest Manifest, IReadOnlyList<CategoryTransferRecord> Categories);
