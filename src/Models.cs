/*
 * Defines the desktop app's value records for products, expenses and daily summaries, plus helpers
 * that normalize names and expense types. EntityNamePolicy collapses whitespace so that validation
 * and duplicate checks compare names the same way.
 */
using System;

namespace RetailManager.Desktop
{
    public sealed record Product(int Id, string Name, string CategoryId, decimal Purchase, decimal Selling, bool Active, string? ImagePath = null, string CategoryName = "", string? AlternativeName1 = null, string? AlternativeName2 = null)
    {
        public decimal Profit => Calculations.Profit(Purchase, Selling);
        /// <summary>
        /// A blank or whitespace-only category name falls back to the raw category id.
        /// </summary>
        public string DisplayCategory => !string.IsNullOrWhiteSpace(CategoryName) ? CategoryName : CategoryId;
    }

    public static class EntityNamePolicy
    {
        public const int ProductNameMaximumLength = 120;
        public const int CategoryNameMaximumLength = 80;

        /// <summary>
        /// Splitting with a null separator breaks on any whitespace, and dropping empty pieces
        /// before rejoining with one space trims and collapses runs, so "  Red   Tea " becomes "Red
        /// Tea" and null becomes empty.
        /// </summary>
        public static string Normalize(string? value) => string.Join(" ", (value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        public static string Key(string? value) => Normalize(value).ToUpperInvariant();
        /// <summary>
        /// Keys compare case-insensitively after normalization, so "red  tea" and "RED TEA" count
        /// as the same name.
        /// </summary>
        public static bool Same(string? left, string? right) => Key(left) == Key(right);
        public static bool IsProductNameValid(string? value)
        {
            // Length is measured after normalization, so whitespace-only input counts as zero and
            // fails.
            var length = Normalize(value).Length;
            return length > 0 && length <= ProductNameMaximumLength;
        }

        public static bool IsCategoryNameValid(string? value)
        {
            var length = Normalize(value).Length;
            return length > 0 && length <= CategoryNameMaximumLength;
        }
    }

    public sealed record Expense(int Id, DateTime Date, string Description, decimal Amount, string Type, string? Note = "");

    public static class ExpenseTypes
    {
        /// <summary>
        /// Maps a stored or typed expense type to Daily, Monthly or TaxPayment, the same way the
        /// legacy upgrade classifies old rows; anything unknown is Daily.
        /// </summary>
        public static string Normalize(string? type) => (type ?? "").Trim().ToLowerInvariant() switch
        {
            "monthly" or "fixed" or "monthlyfixed" => "Monthly",
            "taxpayment" or "tax payment" or "tax" => "TaxPayment",
            _ => "Daily"
        };
    }

    public sealed record DaySummary(
        DateTime Date,
        decimal GrossSales,
        decimal GrossProfit,
        decimal EmployeePay,
        decimal CardFee,
        decimal DailyExpense,
        decimal NetProfit,
        decimal Cash = 0,
        decimal Card = 0,
        decimal TotalDiscounts = 0,
        decimal DamagedItemsCost = 0,
        decimal OriginalSales = 0,
        decimal OriginalGrossProfit = 0,
        decimal EmployeeBonus = 0)
    {
        /// <summary>
        /// EmployeePay already includes the bonus, so base salary is the difference: pay 500 with
        /// bonus 80 gives 420, while TotalEmployeeCost stays 500.
        /// </summary>
        public decimal BaseSalary => Calculations.Round(EmployeePay - EmployeeBonus);
        public decimal TotalEmployeeCost => EmployeePay;
    }
}
