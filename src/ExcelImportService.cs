using ClosedXML.Excel;

namespace RetailManager.Desktop;

// ═══════════════════════════════════════════════════════════════
// DATA MODELS
// ═══════════════════════════════════════════════════════════════

/// <summary>Preview returned by pre-flight validation—no data is written to DB.</summary>
public sealed record ExcelImportPreview(
    string FileName,
    int Version,
    DateTime? FromDate,
    DateTime? ToDate,
    int ProductCount,
    int SalesDays,
    int QuantityRecords,
    int ExpenseCount,
    IReadOnlyList<DateTime> ConflictingDates,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Import is allowed only when the file declares format version 1 and validation produced no
    /// warnings. Conflicting dates do not block import on their own. Any other version number, or
    /// even a single warning, leaves the preview viewable but blocks writing to the database.
    /// </summary>
    public bool CanImport => Version == 1 && Warnings.Count == 0;
};

/// <summary>One parsed Sales row (one per date × product).</summary>
internal sealed record ImportSaleLine(
    DateTime Date,
    string Name,
    string Category,
    int Quantity,
    decimal Selling,
    decimal Purchase,
    decimal Cash,
    decimal Card,
    decimal Discount,
    decimal EmployeePay,
    decimal CardFee,
    decimal DailyExpense,
    decimal DamageCost,
    decimal NetProfit,
    bool Locked,
    string? AlternativeName1 = null,
    string? AlternativeName2 = null,
    bool HasAliasMetadata = false);

/// <summary>One parsed Expenses row.</summary>
internal sealed record ImportExpense(
    DateTime Date,
    string Description,
    decimal Amount,
    string Classification,
    string Note);

/// <summary>One parsed Damage row.</summary>
internal sealed record ImportDamage(
    DateTime Date,
    string Name,
    int Quantity,
    decimal Purchase);
