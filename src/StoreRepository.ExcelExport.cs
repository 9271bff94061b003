/*
 * Builds one Excel workbook for a date range from repository queries and saves it to the output
 * path. Date range, product matrix, per-day sales, expenses, damaged items, the financial summary
 * and the fixed-expense breakdown are all loaded up front. They then feed two visible, styled
 * sheets: a day-by-product sales matrix with per-day summary rows, and a summary sheet with
 * metrics and detail tables. Three very hidden sheets follow with the same sales, expense and
 * damage data as plain rows, each column named in a header row. The row cursor `row` is shared and
 * reset section by section, so each block's start depends on where the previous one ended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;

namespace RetailManager.Desktop;

public sealed partial class StoreRepository
{
    /// <summary>
    /// Short helper that looks up a translated label for the chosen language by delegating to
    /// Localization.Translate with the arguments swapped.
    /// </summary>
    private static string T(string language, string key) => Localization.Translate(key, language);

    /// <summary>
    /// Both dates are inclusive on input and are turned into a half-open range [from, to) for every
    /// query. periodKind decides which extra rows and labels appear: the monthly closing block,
    /// fixed expenses, tax reserve and the final result label.
    /// </summary>
    public void Export(DateTime from, DateTime toInclusive, string language, string output, ReportPeriodKind periodKind)
    {
        // Time parts are dropped so that day keys and ranges line up on midnight boundaries.
        from = from.Date;
        toInclusive = toInclusive.Date;
        // A reversed range throws. Equal dates are allowed and give a single day column.
        if (toInclusive < from) throw new ArgumentOutOfRangeException(nameof(toInclusive));
        // Exclusive upper bound. For from = Jan 1 and toInclusive = Jan 3, `to` is Jan 4.
        var to = toInclusive.AddDays(1);
        var settings = Settings();
        // One entry per calendar day in the range. For Jan 1 to Jan 3, (to - from).Days is 3,
        // which yields Jan 1, Jan 2 and Jan 3.
        var days = Enumerable.Range(0, (to - from).Days).Select(offset => from.AddDays(offset)).ToList();
        var products = ProductMatrix(from, to);
        // Keyed by midnight date so lookups with days[i] match. A range day with no entry reads as
        // null later and is written as 0. Two entries for the same date would make ToDictionary
        // throw.
        var dailySales = Days(from, to).ToDictionary(day => day.Date.Date);
        var expenses = Expenses(from, to);
        var damagedItems = DamagedItems(from, to);
        var financial = FinancialSummary(from, to, settings, periodKind);
        var fixedBreakdown = FixedExpenses(from, to);

        // The using disposes the workbook after SaveAs at the end of the method, or if any step
        // throws first.
        using var workbook = new XLWorkbook();
        workbook.Properties.Title = "Sellora";
        workbook.Properties.Company = "SYVATIA";
        var sales = workbook.AddWorksheet(T(language, "SalesMatrix"));
        // Arabic output flips the sheet to right-to-left. Every other language stays
        // left-to-right.
        sales.RightToLeft = language == "ar";
        // Column layout: column 1 is the product name, then one column per day, then three total
        // columns. With 3 days, the days take columns 2 to 4, units go in 5, sales in 6 and profit
        // in 7, which is also lastColumn.
        var firstDay = 2;
        var lastDay = firstDay + days.Count - 1;
        var totalUnits = lastDay + 1;
        var totalSales = lastDay + 2;
        var totalProfit = lastDay + 3;
        var lastColumn = totalProfit;
        // Row 1 is the title, row 2 is the date range and row 3 is the header. Product rows start
        // at 4.
        var headerRow = 3;
        var firstDataRow = 4;
        // Excel number format with two decimals and the base currency symbol appended as a quoted
        // literal, so the cells stay numeric.
        var money = "#,##0.00 \"" + CurrencyCatalog.Symbol(settings.BaseCurrency) + "\"";
        var orange = XLColor.FromHtml("#F28C28");
        var green = XLColor.FromHtml("#8BD348");
        var lightBlue = XLColor.FromHtml("#DCEEFF");
        var bandColor = XLColor.FromHtml("#F4F7FB");
        var borderColor = XLColor.FromHtml("#DCE4EE");
        sales.Range(1, 1, 1, lastColumn).Merge().Value = T(language, "SalesMatrix");
        sales.Range(1, 1, 1, lastColumn).Style.Fill.BackgroundColor = orange;
        sales.Range(1, 1, 1, lastColumn).Style.Font.Bold = true;
        sales.Range(1, 1, 1, lastColumn).Style.Font.FontColor = XLColor.Black;
        sales.Range(1, 1, 1, lastColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        // Both dates are rendered in the current culture's short date pattern.
        sales.Range(2, 1, 2, lastColumn).Merge().Value = $"{from:d} — {toInclusive:d}";
        sales.Range(2, 1, 2, lastColumn).Style.Fill.BackgroundColor = bandColor;
        sales.Range(2, 1, 2, lastColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        sales.Cell(headerRow, 1).Value = T(language, "ProductName");
        for (var i = 0; i < days.Count; i++)
        {
            var cell = sales.Cell(headerRow, firstDay + i);
            // Day headers are stored as real dates and only displayed as day-month, so Excel still
            // sees them as dates.
            cell.Value = days[i];
            cell.Style.DateFormat.Format = "dd-mmm";
        }
        sales.Cell(headerRow, totalUnits).Value = T(language, "TotalUnits");
        sales.Cell(headerRow, totalSales).Value = T(language, "TotalSales");
        sales.Cell(headerRow, totalProfit).Value = T(language, "TotalProfit");
        sales.Range(headerRow, 1, headerRow, lastColumn).Style.Fill.BackgroundColor = orange;
        sales.Range(headerRow, 1, headerRow, lastColumn).Style.Font.Bold = true;
        sales.Range(headerRow, 1, headerRow, lastColumn).Style.Font.FontColor = XLColor.Black;
        sales.Range(headerRow, 1, headerRow, lastColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        var row = firstDataRow;
        foreach (var product in products)
        {
            sales.Cell(row, 1).Value = product.ProductName;
            sales.Cell(row, 1).Style.Fill.BackgroundColor = orange;
            sales.Cell(row, 1).Style.Font.FontColor = XLColor.Black;
            for (var i = 0; i < days.Count; i++)
                sales.Cell(row, firstDay + i).Value = product.Quantities.GetValueOrDefault(days[i]);
            sales.Cell(row, totalUnits).Value = product.TotalUnits;
            sales.Cell(row, totalSales).Value = product.TotalSales;
            sales.Cell(row, totalProfit).Value = product.TotalProfit;
            row++;
        }
        // After the loop, row is one past the last product. With no products, Math.Max keeps
        // lastDataRow at firstDataRow, and the formatting below is skipped entirely.
        var lastDataRow = Math.Max(firstDataRow, row - 1);
        if (products.Count > 0)
        {
            sales.Range(firstDataRow, firstDay, lastDataRow, totalUnits).Style.NumberFormat.Format = "#,##0";
            sales.Range(firstDataRow, totalSales, lastDataRow, totalProfit).Style.NumberFormat.Format = money;
            sales.Range(firstDataRow, 1, lastDataRow, lastColumn).Style.Border.InsideBorder = XLBorderStyleValues.Hair;
            sales.Range(firstDataRow, 1, lastDataRow, lastColumn).Style.Border.InsideBorderColor = borderColor;
        }
        // Leaves one blank row between the product rows and the summary rows.
        row++;
        // Each key here doubles as a translation key and as the selector in both switches below. A
        // key missing from a switch falls to 0.
        var summaryRows = new[] { "OriginalSales", "TotalDiscount", "ActualSales", "GrossProfitBeforeDiscounts", "AdjustedGrossProfit", "Cash", "Card", "BaseSalary", "EmployeeBonus", "TotalEmployeeCost", "CardFee", "DailyExpenses", "DamagedItemsCost", "DailyNetProfit" };
        // The net profit total is the rounded sum of the per-day values. Most of the other totals
        // come from the financial summary instead.
        var netProfit = Calculations.Round(dailySales.Values.Sum(day => day.NetProfit));
        foreach (var label in summaryRows)
        {
            sales.Cell(row, 1).Value = T(language, label);
            sales.Cell(row, 1).Style.Font.SetBold();
            sales.Cell(row, 1).Style.Fill.BackgroundColor = label == "DailyNetProfit" ? lightBlue : green;
            for (var i = 0; i < days.Count; i++)
            {
                // A missing day leaves values null, so every field falls back to 0 through the
                // null-conditional and ?? chain.
                dailySales.TryGetValue(days[i], out var values);
                var value = label switch
                {
                    "OriginalSales" => values?.OriginalSales ?? 0,
                    "TotalDiscount" => values?.TotalDiscounts ?? 0,
                    "ActualSales" => values?.GrossSales ?? 0,
                    "GrossProfitBeforeDiscounts" => values?.OriginalGrossProfit ?? 0,
                    "AdjustedGrossProfit" => values?.GrossProfit ?? 0,
                    "Cash" => values?.Cash ?? 0,
                    "Card" => values?.Card ?? 0,
                    "BaseSalary" => values?.BaseSalary ?? 0,
                    "EmployeeBonus" => values?.EmployeeBonus ?? 0,
                    "TotalEmployeeCost" => values?.TotalEmployeeCost ?? 0,
                    "CardFee" => values?.CardFee ?? 0,
                    "DailyExpenses" => values?.DailyExpense ?? 0,
                    "DamagedItemsCost" => values?.DamagedItemsCost ?? 0,
                    "DailyNetProfit" => values?.NetProfit ?? 0,
                    _ => 0m
                };
                sales.Cell(row, firstDay + i).Value = value;
            }
            // The period total goes only in the TotalSales column. Cash and Card are summed from
            // the daily rows. The other labels use the financial summary fields, whose names do
            // not always match the label (ActualSales maps to TotalSales).
            var totalValue = label switch
            {
                "OriginalSales" => financial.OriginalSales,
                "TotalDiscount" => financial.TotalDiscounts,
                "ActualSales" => financial.TotalSales,
                "GrossProfitBeforeDiscounts" => financial.OriginalGrossProfit,
                "AdjustedGrossProfit" => financial.GrossProductProfit,
                "Cash" => dailySales.Values.Sum(day => day.Cash),
                "Card" => dailySales.Values.Sum(day => day.Card),
                "BaseSalary" => financial.BaseSalary,
                "EmployeeBonus" => financial.EmployeeBonus,
                "TotalEmployeeCost" => financial.EmployeeCost,
                "CardFee" => financial.CardFees,
                "DailyExpenses" => financial.DailyExpenses,
                "DamagedItemsCost" => financial.DamagedItemsCost,
                "DailyNetProfit" => netProfit,
                _ => 0m
            };
            sales.Cell(row, totalSales).Value = totalValue;
            // Currency format covers the day columns and all three total columns of this summary
            // row.
            sales.Range(row, firstDay, row, totalProfit).Style.NumberFormat.Format = money;
            row++;
        }
        // Computed back from the cursor, since row now sits one past the last summary row.
        var summaryFirstRow = row - summaryRows.Length;
        var summaryLastRow = row - 1;
        sales.Range(summaryFirstRow, 1, summaryLastRow, lastColumn).Style.Border.TopBorder = XLBorderStyleValues.Thin;
        sales.Range(summaryFirstRow, 1, summaryLastRow, lastColumn).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        sales.Range(summaryFirstRow, 1, summaryLastRow, lastColumn).Style.Border.TopBorderColor = borderColor;
        sales.Range(summaryFirstRow, 1, summaryLastRow, lastColumn).Style.Border.BottomBorderColor = borderColor;

        // Only monthly reports get the closing block. It is placed after a blank row, and its
        // values sit in the TotalSales column only.
        if (periodKind == ReportPeriodKind.Monthly)
        {
            row++;
            sales.Range(row, 1, row, lastColumn).Merge().Value = T(language, "MonthlyClosing");
            sales.Range(row, 1, row, lastColumn).Style.Fill.BackgroundColor = orange;
            sales.Range(row, 1, row, lastColumn).Style.Font.SetBold();
            sales.Range(row, 1, row, lastColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;
            foreach (var (label, value) in new[]
            {
                ("Rent", fixedBreakdown.Rent),
                ("Internet", fixedBreakdown.Internet),
                ("SecurityAlarm", fixedBreakdown.SecurityAlarm),
                ("PosSoftware", fixedBreakdown.PosSoftware),
                ("OtherFixedExpenses", fixedBreakdown.Other),
                ("MonthlyTaxReserve", financial.MonthlyTaxReserve),
                ("TotalFixedExpenses", fixedBreakdown.Total),
                ("FinalMonthlyNetProfit", financial.FinalNetProfit)
            })
            {
                sales.Cell(row, 1).Value = T(language, label);
                sales.Cell(row, totalSales).Value = value;
                sales.Cell(row, totalSales).Style.NumberFormat.Format = money;
                // The two result rows are emphasised: the fixed-expense total in light blue and
                // the final monthly profit in green.
                if (label is "TotalFixedExpenses" or "FinalMonthlyNetProfit")
                {
                    sales.Range(row, 1, row, totalSales).Style.Font.SetBold();
                    sales.Range(row, 1, row, totalSales).Style.Fill.BackgroundColor = label == "FinalMonthlyNetProfit" ? green : lightBlue;
                }
                row++;
            }
        }

        // Last row actually written, whether it ends the summary block or the monthly block.
        var lastSalesRow = row - 1;
        // Freezing the first three rows keeps the title, date and header visible while scrolling.
        // Freezing one column keeps product names visible.
        sales.SheetView.FreezeRows(headerRow);
        sales.SheetView.FreezeColumns(1);
        sales.Column(1).Width = 34;
        sales.Columns(firstDay, lastDay).Width = 10;
        sales.Column(totalUnits).Width = 13;
        sales.Columns(totalSales, totalProfit).Width = 15;
        // Centering starts at the header row, so the title and date rows keep their own alignment.
        sales.Range(headerRow, firstDay, lastSalesRow, lastColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        sales.Range(firstDataRow, 1, lastSalesRow, lastColumn).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sales.ShowGridLines = false;

        var summary = workbook.AddWorksheet(T(language, "Summary"));
        summary.RightToLeft = language == "ar";
        // The title key depends on the period. Any kind other than Monthly or Daily uses the
        // custom-range title.
        summary.Range(1, 1, 1, 4).Merge().Value = T(language, periodKind switch {
            ReportPeriodKind.Monthly => "MonthlyReport",
            ReportPeriodKind.Daily => "DailyReport",
            _ => "CustomRangeReport"
        });
        summary.Range(1, 1, 1, 4).Style.Fill.BackgroundColor = orange;
        summary.Range(1, 1, 1, 4).Style.Font.Bold = true;
        summary.Range(1, 1, 1, 4).Style.Font.FontColor = XLColor.Black;
        summary.Range(1, 1, 1, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        summary.Range(2, 1, 2, 4).Merge().Value = $"{from:d} — {toInclusive:d}";
        summary.Cell(4, 1).Value = T(language, "Metric");
        summary.Cell(4, 2).Value = T(language, "Amount");
        summary.Range(4, 1, 4, 2).Style.Fill.BackgroundColor = green;
        summary.Range(4, 1, 4, 2).Style.Font.Bold = true;
        summary.Range(4, 1, 4, 2).Style.Font.FontColor = XLColor.Black;
        // The metric table starts with fixed rows, and the rows added below depend on the period
        // kind.
        var metricRows = new List<(string Label, decimal Value)>
        {
            ("OriginalSales", financial.OriginalSales), ("TotalDiscount", financial.TotalDiscounts), ("ActualSales", financial.TotalSales),
            ("GrossProfitBeforeDiscounts", financial.OriginalGrossProfit), ("AdjustedGrossProfit", financial.GrossProductProfit),
            ("BaseSalary", financial.BaseSalary), ("EmployeeBonus", financial.EmployeeBonus), ("TotalEmployeeCost", financial.EmployeeCost),
            ("CardFees", financial.CardFees), ("DailyVariableExpenses", financial.DailyExpenses), ("DamagedItemsCost", financial.DamagedItemsCost)
        };
        // Fixed expenses appear for monthly and custom ranges but not for daily reports. The tax
        // reserve appears only for monthly reports.
        if (periodKind != ReportPeriodKind.Daily)
            metricRows.Add(("MonthlyFixedExpenses", financial.MonthlyFixedExpenses));
        if (periodKind == ReportPeriodKind.Monthly)
            metricRows.Add(("MonthlyTaxReserve", financial.MonthlyTaxReserve));
        metricRows.Add(("ActualTaxPayments", financial.ActualTaxPayments));
        // The final row's label depends on the period, but it always shows
        // financial.FinalNetProfit. The same label is matched below to highlight that row.
        var finalResultLabel = periodKind == ReportPeriodKind.Monthly ? "FinalMonthlyNetProfit" :
            periodKind == ReportPeriodKind.Daily ? "DailyNetProfit" : "OperationalNetResult";
        metricRows.Add((finalResultLabel, financial.FinalNetProfit));
        // Metrics start below the header in row 4.
        row = 5;
        foreach (var metric in metricRows)
        {
            summary.Cell(row, 1).Value = T(language, metric.Label);
            summary.Cell(row, 2).Value = metric.Value;
            if (metric.Label == finalResultLabel)
            {
                summary.Range(row, 1, row, 2).Style.Fill.BackgroundColor = green;
                summary.Range(row, 1, row, 2).Style.Font.SetBold();
            }
            row++;
        }
        // row - 1 is the last metric row, so the currency format and borders cover exactly the
        // table.
        summary.Range(5, 2, row - 1, 2).Style.NumberFormat.Format = money;
        summary.Range(4, 1, row - 1, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        summary.Range(4, 1, row - 1, 2).Style.Border.InsideBorder = XLBorderStyleValues.Hair;

        // Leaves two blank rows before the expense details table.
        row += 2;
        summary.Cell(row, 1).Value = T(language, "ExpenseDetails");
        summary.Range(row, 1, row, 4).Merge();
        summary.Range(row, 1, row, 4).Style.Fill.BackgroundColor = orange;
        summary.Range(row, 1, row, 4).Style.Font.Bold = true;
        summary.Range(row, 1, row, 4).Style.Font.FontColor = XLColor.Black;
        row++;
        var expenseHeaderRow = row;
        foreach (var header in new[] { (1, "Date"), (2, "Expense"), (3, "Type"), (4, "Amount") })
            summary.Cell(row, header.Item1).Value = T(language, header.Item2);
        summary.Range(row, 1, row, 4).Style.Fill.BackgroundColor = bandColor;
        summary.Range(row, 1, row, 4).Style.Font.SetBold();
        row++;
        foreach (var expense in expenses)
        {
            summary.Cell(row, 1).Value = expense.Date;
            summary.Cell(row, 1).Style.DateFormat.Format = "yyyy-mm-dd";
            summary.Cell(row, 2).Value = expense.Description;
            // Stored types map to display labels: "Monthly" to monthly fixed, "TaxPayment" to tax
            // payment tracking, and any other value, including null, to daily variable.
            summary.Cell(row, 3).Value = T(language, expense.Type switch { "Monthly" => "MonthlyFixed", "TaxPayment" => "TaxPaymentTracking", _ => "DailyVariable" });
            summary.Cell(row, 4).Value = expense.Amount;
            summary.Cell(row, 4).Style.NumberFormat.Format = money;
            row++;
        }
        // With no expenses a merged placeholder row is written, so the bordered range below still
        // spans at least the header and one row.
        if (expenses.Count == 0)
        {
            summary.Cell(row, 1).Value = T(language, "NoExpensesInPeriod");
            summary.Range(row, 1, row, 4).Merge();
            row++;
        }
        summary.Range(expenseHeaderRow, 1, row - 1, 4).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        summary.Range(expenseHeaderRow, 1, row - 1, 4).Style.Border.InsideBorder = XLBorderStyleValues.Hair;

        row += 2;
        // The damage table is five columns wide, one more than the expense table.
        summary.Range(row, 1, row, 5).Merge().Value = T(language, "DamageDetails");
        summary.Range(row, 1, row, 5).Style.Fill.BackgroundColor = orange;
        summary.Range(row, 1, row, 5).Style.Font.SetBold();
        row++;
        var damageHeaderRow = row;
        foreach (var header in new[] { (1, "Date"), (2, "Product"), (3, "DamagedQuantity"), (4, "PurchaseCostUnit"), (5, "TotalLoss") })
            summary.Cell(row, header.Item1).Value = T(language, header.Item2);
        summary.Range(row, 1, row, 5).Style.Fill.BackgroundColor = bandColor;
        summary.Range(row, 1, row, 5).Style.Font.SetBold();
        row++;
        foreach (var damage in damagedItems)
        {
            summary.Cell(row, 1).Value = damage.Date;
            summary.Cell(row, 1).Style.DateFormat.Format = "yyyy-mm-dd";
            summary.Cell(row, 2).Value = damage.ProductName;
            summary.Cell(row, 3).Value = damage.Quantity;
            summary.Cell(row, 4).Value = damage.UnitPurchasePriceSnapshot;
            summary.Cell(row, 5).Value = damage.TotalDamageCost;
            row++;
        }
        // Same placeholder rule as the expenses, so the border range never collapses to the header
        // alone.
        if (damagedItems.Count == 0)
        {
            summary.Cell(row, 1).Value = T(language, "NoDamagesInPeriod");
            summary.Range(row, 1, row, 5).Merge();
            row++;
        }
        summary.Range(damageHeaderRow, 1, row - 1, 5).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        summary.Range(damageHeaderRow, 1, row - 1, 5).Style.Border.InsideBorder = XLBorderStyleValues.Hair;
        // Currency format starts one row below the header on unit cost and total loss. With no
        // damages it lands on the placeholder row.
        summary.Range(damageHeaderRow + 1, 4, row - 1, 5).Style.NumberFormat.Format = money;
        summary.SheetView.FreezeRows(4);
        summary.Column(1).Width = 32;
        summary.Column(2).Width = 34;
        summary.Column(3).Width = 24;
        summary.Columns(4, 6).Width = 18;
        summary.ShowGridLines = false;

        // The import sheets have fixed English names and headers, not translated ones. Row 1 holds
        // a version marker, row 3 the headers and row 4 onward the data.
        var salesImport = workbook.AddWorksheet("RetailManager Import Sales");
        salesImport.Cell(1, 1).Value = "RetailManagerExportVersion";
        salesImport.Cell(1, 2).Value = "1";
        var salesHeaders = new[] { "Date", "ProductName", "CategoryId", "Quantity", "UnitSelling", "UnitPurchase", "Cash", "Card", "Discount", "EmployeePay", "CardFee", "DailyExpense", "DamageCost", "NetProfit", "Locked", "AlternativeName1", "AlternativeName2" };
        for (var i = 0; i < salesHeaders.Length; i++)
            salesImport.Cell(3, i + 1).Value = salesHeaders[i];
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            // Each sale item is joined to its day's totals by date, so day-level columns repeat on
            // every item of that day. The left join keeps items without a matching product, which
            // leaves the alternative names null.
            command.CommandText = """
SELECT i.SalesDate,i.Name,i.Category,i.Quantity,i.UnitSelling,i.UnitPurchase,d.Cash,d.Card,d.TotalDiscountAmount,d.EmployeePay,d.CardFee,d.DailyExpense,d.DamageCost,d.NetProfit,d.Locked,p.AlternativeName1,p.AlternativeName2
FROM SaleItems i JOIN DailySales d ON d.Date=i.SalesDate LEFT JOIN Products p ON p.Id=i.ProductId
WHERE i.SalesDate >= $from AND i.SalesDate < $to ORDER BY i.SalesDate,i.Id
""";
            // The bounds go through the same Day helper that formats dates for the import sheets,
            // and they form the same half-open range as the other queries.
            command.Parameters.AddWithValue("$from", Day(from));
            command.Parameters.AddWithValue("$to", Day(to));
            using var reader = command.ExecuteReader();
            row = 4;
            while (reader.Read())
            {
                // There are 17 columns, matching both the header array and the SELECT list.
                for (var i = 0; i < 17; i++)
                {
                    var cell = salesImport.Cell(row, i + 1);
                    switch (i)
                    {
                        case 0:
                        case 1:
                        case 2:
                        case 4:
                        case 5:
                        case 6:
                        case 7:
                        case 8:
                        case 9:
                        case 10:
                        case 11:
                        case 12:
                        case 13:
                            // Reader columns 0 to 13 are taken as strings, except 3 below. Only
                            // the last two columns get a null check, because only the left-joined
                            // product columns can be missing.
                            cell.Value = reader.GetString(i);
                            break;
                        case 3:
                        case 14:
                            // Quantity and the locked flag are read as integers and written with
                            // the invariant culture, so the text does not depend on the user's
                            // locale.
                            cell.Value = reader.GetInt32(i).ToString(CultureInfo.InvariantCulture);
                            break;
                        default:
                            // Alternative names that are null become empty strings.
                            cell.Value = reader.IsDBNull(i) ? "" : reader.GetString(i);
                            break;
                    }
                }
                row++;
            }
        }

        var expenseImport = workbook.AddWorksheet("RetailManager Import Expenses");
        // Select with index pairs each header with its zero-based position, which becomes column
        // index + 1.
        foreach (var header in new[] { "Date", "Description", "Amount", "Classification", "Note" }.Select((value, index) => (value, index)))
            expenseImport.Cell(1, header.index + 1).Value = header.value;
        row = 2;
        foreach (var expense in expenses)
        {
            // Unlike the visible sheets, the date and amount go through the Day and Money helpers
            // rather than being written as raw date and decimal cells.
            expenseImport.Cell(row, 1).Value = Day(expense.Date);
            expenseImport.Cell(row, 2).Value = expense.Description;
            expenseImport.Cell(row, 3).Value = Money(expense.Amount);
            expenseImport.Cell(row, 4).Value = expense.Type;
            expenseImport.Cell(row, 5).Value = expense.Note;
            row++;
        }

        var damageImport = workbook.AddWorksheet("RetailManager Import Damage");
        foreach (var header in new[] { "Date", "ProductName", "Quantity", "UnitPurchase" }.Select((value, index) => (value, index)))
            damageImport.Cell(1, header.index + 1).Value = header.value;
        row = 2;
        foreach (var damage in damagedItems)
        {
            damageImport.Cell(row, 1).Value = Day(damage.Date);
            damageImport.Cell(row, 2).Value = damage.ProductName;
            // The quantity is written as invariant-culture text, like the integer columns of the
            // sales import sheet.
            damageImport.Cell(row, 3).Value = damage.Quantity.ToString(CultureInfo.InvariantCulture);
            damageImport.Cell(row, 4).Value = Money(damage.UnitPurchasePriceSnapshot);
            row++;
        }

        // VeryHidden sheets are not listed in Excel's Unhide dialog and can only be revealed
        // programmatically. Visibility is set after the sheets are filled.
        salesImport.Visibility = XLWorksheetVisibility.VeryHidden;
        expenseImport.Visibility = XLWorksheetVisibility.VeryHidden;
        damageImport.Visibility = XLWorksheetVisibility.VeryHidden;
        // The target folder is created first, and existing folders are left as they are. The
        // null-forgiving operator relies on the full path having a parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        workbook.SaveAs(output);
    }
}
