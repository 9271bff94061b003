/*
 * Checks the sales and reporting side of StoreRepository: saving a day's sale, day summaries with
 * pay, card fee and damage, expenses, locking, financial summaries by period kind, and Excel
 * export and import read with ClosedXML. Most tests start from SaveSampleDay in the test base,
 * whose figures the assertions trace. The Excel tests export a month, then read the workbook
 * directly or through the store's preview and import.
 */
using ClosedXML.Excel;
using RetailManager.Desktop;
using Xunit;

namespace RetailManager.Desktop.Tests;

public sealed class SalesAndReportTests : StoreTestBase
{
    [Fact]
    public void SavedDayReadsBackWithTotalsPayAndNetAndFollowsItsExpenses()
    {
        var (first, second, _) = SaveSampleDay();
        // Items records each line's unit purchase price at the time of sale.
        var sale = Store.Sale(Day)!;
        Assert.Equal((25m, 20m, false, 5m, 1m), (sale.Cash, sale.Card, sale.Locked, sale.TotalDiscountAmount, sale.EmployeeBonus));
        Assert.Equal(3, sale.Quantities[first.Id]);
        Assert.Equal(4, sale.Quantities[second.Id]);
        Assert.Equal(6m, sale.Items[first.Id].UnitPurchase);
        // Original sales 3 × 10 + 4 × 5 = 50, less discount 5 gives gross 45; profit 3 × 4 + 4 × 2
        // = 20, less the discount gives 15.
        var day = Store.DaySummary(Day)!;
        // Pay: 1 + floor(45 / 20) × 2 + bonus 1 = 6; fee 2% of 20; net 15 - 6 - 0.4 - 3.
        Assert.Equal((50m, 45m, 15m, 6m, 5m, 0.4m, 3m, 5.6m),
            (day.OriginalSales, day.GrossSales, day.GrossProfit, day.EmployeePay, day.BaseSalary, day.CardFee, day.DamagedItemsCost, day.NetProfit));
        Assert.Single(Store.DamagedItems(Day));

        // A daily expense of 2 comes off the net, 5.6 - 2 = 3.6; the stored net is rounded before
        // comparing.
        Store.SaveExpense(new Expense(0, Day, "Cleaning", 2, "daily"));
        Assert.Equal((2m, 3.6m), (Store.DaySummary(Day)!.DailyExpense, Calculations.Round(Store.DaySummary(Day)!.NetProfit)));
        var expense = Store.Expenses(Day, Day.AddDays(1)).Single();
        // Moving the expense to the next day takes it out of this day's summary, restoring 5.6.
        Store.SaveExpense(expense with { Date = Day.AddDays(1) });
        Assert.Equal(5.6m, Calculations.Round(Store.DaySummary(Day)!.NetProfit));
    }

    [Fact]
    public void LockedDayRefusesChangesUntilUnlocked()
    {
        var (first, _, settings) = SaveSampleDay();
        // ToggleLock flips the flag, so the second call unlocks.
        Store.ToggleLock(Day);
        Assert.True(Store.Sale(Day)!.Locked);
        Assert.Throws<InvalidOperationException>(() => Store.SaveSale(Day, 0, 0, [Line(first, 1)], settings));
        Store.ToggleLock(Day);
        // A threshold of zero counts as 1: pay is 1 + 10 × 2.
        settings.Threshold = 0;
        // Cash 10 with one tea gives gross sales of 10.
        Store.SaveSale(Day, 10, 0, [Line(first, 1)], settings);
        Assert.Equal((10m, 21m), (Store.DaySummary(Day)!.GrossSales, Store.DaySummary(Day)!.EmployeePay));
    }

    [Fact]
    public void DayWhoseNetComesToZeroReadsBackAsZero()
    {
        var category = Store.CreateCategory("Bakery", "Выпечка", "مخبوزات");
        var bun = AddProduct("Bun", category.Id, 0.40m, 1.10m);
        var loaf = AddProduct("Loaf", category.Id, 1.00m, 2.50m);
        var settings = new StoreSettings { BasePay = 10, Threshold = 1000 };
        // Profit is 7 × 0.70 + 4 × 1.50 = 10.90, and with a threshold of 1000 no bonus step is
        // reached, so pay is the base 10.
        Store.SaveSale(Day, 17.70m, 0, [Line(bun, 7), Line(loaf, 4)], settings);
        // Profit 10.90 less pay 10 less the expense 0.90 leaves a float residue in the stored net.
        Store.SaveExpense(new Expense(0, Day, "Bags", 0.90m, "Daily"));
        var month = new DateTime(2024, 3, 1);
        var summary = Store.FinancialSummary(month, month.AddMonths(1), settings, ReportPeriodKind.Monthly);
        // Both the day and the month must come back as exactly 0, not a tiny residue.
        Assert.Equal((0m, 0m), (Store.DaySummary(Day)!.NetProfit, summary.FinalNetProfit));
    }

    [Fact]
    public void SaveRejectsDiscountAboveSalesAndNegativeBonus()
    {
        var (first, _, settings) = SaveSampleDay();
        // A discount of 11 is more than the 10 of sales from one tea, and a bonus of -1 is
        // negative; both are refused.
        Assert.Throws<InvalidOperationException>(() => Store.SaveSale(Day, 0, 0, [Line(first, 1)], settings, 11m));
        Assert.Throws<InvalidOperationException>(() => Store.SaveSale(Day, 0, 0, [Line(first, 1)], settings, 0m, -1m));
    }

    [Fact]
    public void FinancialSummaryTakesMonthlyCostsAndTaxReserveOnlyForAMonth()
    {
        var (_, _, settings) = SaveSampleDay();
        // A quarterly tax of 90 gives a monthly reserve of 30.
        settings.TaxReserveEnabled = true; settings.QuarterlyTaxAmount = 90;
        Store.SaveExpense(new Expense(0, new DateTime(2024, 3, 1), "Rent", 2, "Monthly"));
        Store.SaveExpense(new Expense(0, Day, "Tax", 4, "TaxPayment"));
        var month = new DateTime(2024, 3, 1);

        // A Monthly period takes rent 2 and reserve 30 off the 5.6 net; the tax payment of 4 is
        // reported but not subtracted again.
        var monthly = Store.FinancialSummary(month, month.AddMonths(1), settings, ReportPeriodKind.Monthly);
        Assert.Equal((2m, 30m, 4m, 5.6m - 2m - 30m), (monthly.MonthlyFixedExpenses, monthly.MonthlyTaxReserve, monthly.ActualTaxPayments, monthly.FinalNetProfit));
        // Custom and Daily periods leave out both monthly items, keeping the day's 5.6.
        var custom = Store.FinancialSummary(month, month.AddMonths(1), settings, ReportPeriodKind.Custom);
        Assert.Equal((0m, 0m, 5.6m), (custom.MonthlyFixedExpenses, custom.MonthlyTaxReserve, custom.FinalNetProfit));
        var daily = Store.FinancialSummary(Day, Day.AddDays(1), settings, ReportPeriodKind.Daily);
        Assert.Equal((45m, 15m, 6m, 0.4m, 5.6m), (daily.TotalSales, daily.GrossProductProfit, daily.EmployeeCost, daily.CardFees, daily.FinalNetProfit));
        // The rent counts in its own month but not the next, and neither the rent nor the tax
        // payment is a daily expense.
        Assert.Equal((2m, 0m, 0m), (Store.FixedExpenses(month, month.AddMonths(1)).Rent, Store.MonthlyFixed(Day.AddMonths(1)), Store.DailyExpenses(Day)));
    }

    [Fact]
    public void MonthExportOpensAgainWithItsSheets()
    {
        SaveSampleDay();
        Store.SaveExpense(new Expense(0, Day, "Rent", 2, "Monthly"));
        var file = Path.Combine(Root, "out", "month.xlsx");
        // Visible sheets take localized names while the import sheets have fixed English names.
        Store.Export(Day, false, "en", file);

        using var workbook = new XLWorkbook(file);
        var matrix = workbook.Worksheet(Localization.Translate("SalesMatrix", "en"));
        // Day columns start at 2, so 5 March is column 6; products are sorted by name.
        Assert.Equal("Juice", matrix.Cell(4, 1).GetString());
        // Row 4 holds Juice, first by name, and row 5 holds Tea, with their quantities 4 and 3 on
        // the sample day.
        Assert.Equal(4, matrix.Cell(4, 6).GetValue<int>());
        Assert.Equal(3, matrix.Cell(5, 6).GetValue<int>());
        var sales = workbook.Worksheet("RetailManager Import Sales");
        // VeryHidden sheets cannot be unhidden from Excel's normal Unhide command, keeping import
        // data out of sight.
        Assert.Equal(XLWorksheetVisibility.VeryHidden, sales.Visibility);
        // Dates are written as text in yyyy-MM-dd form.
        Assert.Equal("2024-03-05", sales.Cell(4, 1).GetString());
        Assert.Equal("Rent", workbook.Worksheet("RetailManager Import Expenses").Cell(2, 2).GetString());
        Assert.Equal("1", workbook.Worksheet("RetailManager Import Damage").Cell(2, 3).GetString());
    }

    [Fact]
    public void ExcelImportPreviewsThenSkipsOrReplacesAConflictingDay()
    {
        var (first, _, settings) = SaveSampleDay();
        var file = Path.Combine(Root, "month.xlsx");
        Store.Export(Day, false, "en", file);
        // Resaving the day with a smaller sale makes it conflict with the exported one.
        Store.SaveSale(Day, 10, 0, [Line(first, 1)], settings, []);

        var preview = Store.PreviewExcelImport(file);
        Assert.True(preview.CanImport);
        Assert.Equal((2, 1, 7), (preview.ProductCount, preview.SalesDays, preview.QuantityRecords));
        Assert.Equal([Day], preview.ConflictingDates);

        // Skip keeps the resaved gross of 10; Replace restores gross 45, net 5.6 and damage 3
        // without adding products.
        Store.ImportExcel(file, ImportConflictPolicy.Skip);
        Assert.Equal(10m, Store.DaySummary(Day)!.GrossSales);
        Store.ImportExcel(file, ImportConflictPolicy.Replace);
        Assert.Equal((45m, 5.6m, 3m), (Store.DaySummary(Day)!.GrossSales, Store.DaySummary(Day)!.NetProfit, Store.DamagedItemsTotal(Day, Day.AddDays(1))));
        Assert.Equal(2, Store.Products().Count);
    }

    [Fact]
    public void ExcelPreviewReportsAFileWithoutImportSheets()
    {
        var file = Path.Combine(Root, "plain.xlsx");
        // A workbook without the import sheets cannot be imported and reports the invalid-metadata
        // warning.
        using (var workbook = new XLWorkbook()) { workbook.AddWorksheet("Sheet1"); workbook.SaveAs(file); }
        var preview = Store.PreviewExcelImport(file);
        Assert.False(preview.CanImport);
        Assert.Contains(Localization.T("ImportInvalidMetadata"), preview.Warnings);
    }
}
