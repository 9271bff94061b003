/*
 * Immutable report records: per-category totals with chart values, per-product quantities keyed by
 * date with period totals, and a financial breakdown.
 */
namespace RetailManager.Desktop;

public sealed record CategorySummary(
    string CategoryId,
    string CategoryName,
    int Units,
    decimal Sales,
    decimal GrossProfit)
{
    /// <summary>
    /// BarHeight and Percentage sit outside the positional constructor, so they stay zero unless
    /// set by an initializer or a with expression.
    /// </summary>
    public double BarHeight { get; init; }
    public decimal Percentage { get; init; }
}

public sealed record ProductPeriodSummary(
    int ProductId,
    string ProductName,
    IReadOnlyDictionary<DateTime, int> Quantities,
    int TotalUnits,
    decimal TotalSales,
    decimal TotalProfit);

/// <summary>
/// Every parameter from FinalNetProfit onward defaults to zero, so callers may omit them.
/// </summary>
public sealed record FinancialSummary(
    decimal TotalSales,
    decimal GrossProductProfit,
    decimal EmployeeCost,
    decimal CardFees,
    decimal DailyExpenses,
    decimal MonthlyFixedExpenses,
    decimal MonthlyTaxReserve,
    decimal ActualTaxPayments,
    decimal FinalNetProfit = 0m,
    decimal TotalDiscounts = 0m,
    decimal DamagedItemsCost = 0m,
    decimal OriginalSales = 0m,
    decimal OriginalGrossProfit = 0m,
    decimal BaseSalary = 0m,
    decimal EmployeeBonus = 0m);
