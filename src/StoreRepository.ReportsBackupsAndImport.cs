/*
 * Builds financial summaries and fixed-expense breakdowns from per-day records, runs and logs
 * backups, dispatches restores, and imports sales from a workbook into SQLite. Summaries add up
 * the rows from Days and the totals from ExpenseTotal, and subtract monthly costs and a tax
 * reserve only for a Monthly report that covers exactly one calendar month. Import has two steps:
 * PreviewExcelImport reads the workbook and lists dates that already exist without writing
 * anything. ImportExcel reads the workbook again, validates it, takes a safety backup and writes
 * everything in one transaction, then sets HasMeaningfulChanges. TryAutomaticBackupDetailed checks
 * that flag.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RetailManager.Desktop;

public sealed partial class StoreRepository
{
    /// <summary>
    /// Each field is summed over all days and then rounded once, so per-day rounding does not pile
    /// up. Net is the summed day NetProfit minus monthly expenses and tax reserve, while daily
    /// expenses and tax payments are returned but not subtracted here. Example: day net profits
    /// totalling 5000 with monthly expenses of 1200 and a reserve of 300 give a net of 3500.
    /// </summary>
    public FinancialSummary FinancialSummary(DateTime from, DateTime toExclusive, StoreSettings settings, ReportPeriodKind periodKind)
    {
        var days = Days(from, toExclusive);
        var grossSales = Calculations.Round(days.Sum(day => day.GrossSales));
        var grossProfit = Calculations.Round(days.Sum(day => day.GrossProfit));
        var baseSalary = Calculations.Round(days.Sum(day => day.BaseSalary));
        var employeeBonus = Calculations.Round(days.Sum(day => day.EmployeeBonus));
        var employeePay = Calculations.Round(baseSalary + employeeBonus);
        var cardFees = Calculations.Round(days.Sum(day => day.CardFee));
        var dailyExpenses = ExpenseTotal(from, toExclusive, "Daily");
        // Only the date parts are compared, so the time of day is ignored. The range must start on
        // the 1st and end exactly on the 1st of the next month. A range from the 1st to the 15th
        // fails, so monthly expenses stay zero even for a Monthly report.
        bool wholeCalendarMonth = from.Date == new DateTime(from.Year, from.Month, 1) && toExclusive.Date == new DateTime(from.Year, from.Month, 1).AddMonths(1);
        var monthlyExpenses = periodKind == ReportPeriodKind.Monthly && wholeCalendarMonth ? ExpenseTotal(from, toExclusive, "Monthly") : 0m;
        var taxPayments = ExpenseTotal(from, toExclusive, "TaxPayment");
        // TaxReserveForRange repeats the whole-month check, so a Monthly report over a partial
        // month still gets zero here.
        var taxReserve = periodKind == ReportPeriodKind.Monthly ? TaxReserveForRange(from, toExclusive, settings) : 0m;
        var totalDiscounts = Calculations.Round(days.Sum(day => day.TotalDiscounts));
        var damageCost = Calculations.Round(days.Sum(day => day.DamagedItemsCost));
        var originalSales = Calculations.Round(days.Sum(day => day.OriginalSales));
        var originalGrossProfit = Calculations.Round(days.Sum(day => day.OriginalGrossProfit));
        var net = Calculations.Round(days.Sum(day => day.NetProfit) - monthlyExpenses - taxReserve);
        return new FinancialSummary(grossSales, grossProfit, employeePay, cardFees, dailyExpenses, monthlyExpenses, taxReserve, taxPayments, net, totalDiscounts, damageCost, originalSales, originalGrossProfit, baseSalary, employeeBonus);
    }

    /// <summary>
    /// True maps to a Monthly report, so it can carry a tax reserve and monthly costs; false maps
    /// to Custom, where both are zero.
    /// </summary>
    public FinancialSummary FinancialSummary(DateTime from, DateTime toExclusive, StoreSettings settings, bool includeTaxReserve) => FinancialSummary(from, toExclusive, settings, includeTaxReserve ? ReportPeriodKind.Monthly : ReportPeriodKind.Custom);

    /// <summary>
    /// The result is the fixed MonthlyTaxReserve setting or zero, never prorated. It is non-zero
    /// only when the reserve is enabled, the quarterly amount is positive, and the range is exactly
    /// one calendar month. It is static and reads no data.
    /// </summary>
    public static decimal TaxReserveForRange(DateTime from, DateTime toExclusive, StoreSettings settings)
    {
        var firstMonth = new DateTime(from.Year, from.Month, 1);
        return settings.TaxReserveEnabled && settings.QuarterlyTaxAmount > 0 && from.Date == firstMonth && toExclusive.Date == firstMonth.AddMonths(1) ? settings.MonthlyTaxReserve : 0m;
    }

    /// <summary>
    /// Only expenses whose Type is "Monthly" are split into the five categories.
    /// </summary>
    public FixedExpenseBreakdown FixedExpenses(DateTime from, DateTime toExclusive)
    {
        decimal rent = 0m, internet = 0m, security = 0m, subscriptions = 0m, other = 0m;
        foreach (Expense expense in Expenses(from, toExclusive).Where(item => item.Type == "Monthly"))
        {
            // Categories are matched by substring in English, Russian and Arabic ("pos" only as a
            // whole word), checked in this order, so the first match wins. Example: "internet
            // security" counts as internet. Anything unmatched goes to other.
            string text = expense.Description.Trim().ToLowerInvariant();
            if (text.Contains("rent") || text.Contains("аренд") || text.Contains("إيجار")) rent += expense.Amount;
            else if (text.Contains("internet") || text.Contains("интернет") || text.Contains("إنترنت")) internet += expense.Amount;
            else if (text.Contains("security") || text.Contains("alarm") || text.Contains("охран") || text.Contains("сигнал") || text.Contains("أمن") || text.Contains("إنذار")) security += expense.Amount;
            else if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\bpos\b") || text.Contains("software") || text.Contains("subscription") || text.Contains("подпис") || text.Contains("программ") || text.Contains("نقاط البيع") || text.Contains("برامج") || text.Contains("اشتراك")) subscriptions += expense.Amount;
            else other += expense.Amount;
        }
        // Each category is rounded before the total is formed, so the total always equals the sum
        // of the rounded parts the caller shows.
        rent = Calculations.Round(rent);
        internet = Calculations.Round(internet);
        security = Calculations.Round(security);
        subscriptions = Calculations.Round(subscriptions);
        other = Calculations.Round(other);
        return new FixedExpenseBreakdown(rent, internet, security, subscriptions, other, Calculations.Round(rent + internet + security + subscriptions + other));
    }

    /// <summary>
    /// Forwards the flags to CreateFullBackup with null as its first argument and returns the
    /// string it gives back, which the attempt methods report as the backup path.
    /// </summary>
    public string CreateBackup(bool automatic = false, bool safety = false) => CreateFullBackup(null, automatic, safety);

    /// <summary>
    /// Path is null whenever the backup was skipped or failed, and the return value is true only on
    /// success.
    /// </summary>
    public bool TryAutomaticBackup(out string path)
    {
        var result = TryAutomaticBackupDetailed();
        path = result.Path;
        return result.Succeeded;
    }

    /// <summary>
    /// The result is (false, false) with no path when the backup is skipped, (true, true) with the
    /// path on success, and (true, false) with the exception on failure.
    /// </summary>
    public BackupAttemptResult TryAutomaticBackupDetailed()
    {
        // This limits automatic backups to one a day: any file in the backup folder named Auto_
        // plus today's local date and the backup extension skips the run.
        if (Directory.Exists(BackupFolder) && Directory.GetFiles(BackupFolder, $"Auto_{DateTime.Now:yyyyMMdd}_*{BackupExtension}").Length > 0)
            return new BackupAttemptResult(false, false, null, null);

        // Skips the backup when nothing has changed and there is no stored data to protect.
        if (!HasMeaningfulChanges && !HasPersistentData)
            return new BackupAttemptResult(false, false, null, null);

        // Failures are logged and returned instead of thrown, so the caller decides how to report
        // them.
        try
        {
            return new BackupAttemptResult(true, true, CreateBackup(automatic: true), null);
        }
        catch (Exception ex)
        {
            LogBackupFailure("Automatic", ex);
            return new BackupAttemptResult(true, false, null, ex);
        }
    }

    public BackupAttemptResult TryShutdownBackup(bool automaticEnabled)
    {
        // Whether to back up at shutdown is decided entirely by ShouldBackupOnShutdown. Errors are
        // handled the same way as in the daily automatic backup.
        if (!ShouldBackupOnShutdown(automaticEnabled))
            return new BackupAttemptResult(false, false, null, null);

        try
        {
            return new BackupAttemptResult(true, true, CreateBackup(automatic: true), null);
        }
        catch (Exception ex)
        {
            LogBackupFailure("Shutdown", ex);
            return new BackupAttemptResult(true, false, null, ex);
        }
    }

    /// <summary>
    /// Appends a UTC round-trip timestamp, the operation name, the destination folder and the full
    /// exception text, followed by a blank line that separates entries. The directory is created
    /// first in case root does not exist yet.
    /// </summary>
    internal void LogBackupFailure(string operation, Exception error)
    {
        try
        {
            Directory.CreateDirectory(root);
            File.AppendAllText(
                Path.Combine(root, "backup-failures.log"),
                $"{DateTime.UtcNow:O} | {operation} | Destination: {BackupFolder}{Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// The file extension is compared case-insensitively. Any file without the full-backup
    /// extension is treated as a legacy backup.
    /// </summary>
    public RestoreResult Restore(string file) => file.EndsWith(BackupExtension, StringComparison.OrdinalIgnoreCase) ? RestoreFullBackup(file, null) : RestoreLegacyBackup(file);

    /// <summary>
    /// Reads the workbook and queries the database but writes nothing. Errors are collected and
    /// returned rather than thrown. With no sales lines, both date fields are default DateTime
    /// values. The product count covers distinct non-blank names compared case-sensitively, while
    /// the quantity sum includes every line.
    /// </summary>
    public ExcelImportPreview PreviewExcelImport(string file)
    {
        var errors = new List<string>();
        var salesLines = ReadImportWorkbook(file, errors, out List<ImportExpense> importedExpenses, out List<ImportDamage> importedDamages);
        var dates = salesLines.Select(line => line.Date).Distinct().Order().ToList();
        // An empty workbook is reported as an error, but a preview is still returned.
        if (salesLines.Count == 0) errors.Add(Localization.T("ImportNoSalesData"));
        using SqliteConnection connection = Open();
        var conflicts = new List<DateTime>();
        foreach (DateTime date in dates)
        {
            using SqliteCommand command = connection.CreateCommand();
            // A date conflicts when a DailySales row already exists for it. One query runs for
            // each distinct date.
            command.CommandText = "SELECT COUNT(*) FROM DailySales WHERE Date=$date";
            command.Parameters.AddWithValue("$date", Day(date));
            if (Convert.ToInt32(command.ExecuteScalar()) > 0) conflicts.Add(date);
        }
        return new ExcelImportPreview(
            Path.GetFileName(file),
            errors.Count == 0 ? 1 : 0,
            dates.FirstOrDefault(),
            dates.LastOrDefault(),
            salesLines.Where(line => !string.IsNullOrWhiteSpace(line.Name)).Select(line => line.Name).Distinct(StringComparer.Ordinal).Count(),
            dates.Count,
            salesLines.Sum(line => line.Quantity),
            importedExpenses.Count,
            conflicts,
            errors);
    }

    /// <summary>
    /// The steps run in this order: read, validate, safety backup, then one transaction. Any
    /// exception before Commit disposes the transaction uncommitted, which rolls back every day,
    /// product and expense written so far.
    /// </summary>
    public void ImportExcel(string file, ImportConflictPolicy policy)
    {
        var errors = new List<string>();
        var salesLines = ReadImportWorkbook(file, errors, out List<ImportExpense> importedExpenses, out List<ImportDamage> importedDamages);
        // Only the first collected error is shown. The fixed English text is used when the
        // workbook simply had no sales lines.
        if (errors.Count > 0 || salesLines.Count == 0) throw new InvalidDataException(errors.FirstOrDefault() ?? "The workbook contains no importable sales data.");
        var datesInGrid = salesLines.GroupBy(line => line.Date).ToList();
        foreach (var dayLines in datesInGrid)
        {
            ImportSaleLine first = dayLines.First();
            // Every line of a day repeats that day's totals, so all lines of a date must carry the
            // same eight values. Example: two lines on the same date with Cash 100 and 90 reject
            // the whole import before anything is written.
            if (dayLines.Any(line => line.Cash != first.Cash || line.Card != first.Card || line.Discount != first.Discount || line.EmployeePay != first.EmployeePay || line.CardFee != first.CardFee || line.DailyExpense != first.DailyExpense || line.DamageCost != first.DamageCost || line.NetProfit != first.NetProfit))
                throw new InvalidDataException(Localization.T("ImportInconsistentTotals"));
        }
        // The safety backup runs before the transaction opens. If it throws, nothing is imported.
        CreateBackup(automatic: false, safety: true);
        using SqliteConnection connection = Open();
        using SqliteTransaction tx = connection.BeginTransaction();
        foreach (var dayLines in datesInGrid)
        {
            DateTime date = dayLines.Key;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COUNT(*) FROM DailySales WHERE Date=$date";
                command.Parameters.AddWithValue("$date", Day(date));
                bool exists = Convert.ToInt32(command.ExecuteScalar()) > 0;
                // Skip leaves an existing day untouched, and continue also skips that date's sale
                // items and damages from the workbook. Replace first deletes the day's items,
                // damages, Daily-classified expenses and summary row, but keeps other expense
                // classifications.
                if (exists && policy == ImportConflictPolicy.Skip) continue;
                if (exists)
                    foreach (string sql in new[] { "DELETE FROM SaleItems WHERE SalesDate=$date", "DELETE FROM DamagedItems WHERE Date=$date", "DELETE FROM Expenses WHERE Date=$date AND Classification='Daily'", "DELETE FROM DailySales WHERE Date=$date" })
                    {
                        using SqliteCommand cmd = connection.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = sql;
                        cmd.Parameters.AddWithValue("$date", Day(date));
                        cmd.ExecuteNonQuery();
                    }
            }
            ImportSaleLine firstLine = dayLines.First();
            // Lines with a blank name or a non-positive quantity only carry the day totals and
            // produce no sale item.
            var valid = dayLines.Where(line => !string.IsNullOrWhiteSpace(line.Name) && line.Quantity > 0).ToList();
            // Original figures are before discount. The day's discount, taken from the first line,
            // is then subtracted from both sales and profit. Example: 3 units selling at 10 bought
            // at 6 and 2 units at 5 bought at 3 give original sales of 40 and original profit of
            // 16. A discount of 5 then gives 35 and 11.
            decimal originalSales = Calculations.Round(valid.Sum(line => line.Selling * line.Quantity));
            decimal originalGrossProfit = Calculations.Round(valid.Sum(line => (line.Selling - line.Purchase) * line.Quantity));
            decimal grossSales = Calculations.Round(originalSales - firstLine.Discount);
            decimal grossProfit = Calculations.Round(originalGrossProfit - firstLine.Discount);
            using (SqliteCommand insert = connection.CreateCommand())
            {
                insert.Transaction = tx;
                // Cash, card, fee, pay, daily expense, net profit and damage cost are stored as
                // read from the workbook, not recomputed. The day is inserted unlocked.
                insert.CommandText = "INSERT INTO DailySales(Date,Cash,Card,CardFee,EmployeePay,GrossSales,GrossProfit,DailyExpense,NetProfit,Locked,TotalDiscount,DamageCost,TotalDiscountAmount,OriginalGrossSales,OriginalGrossProfit) VALUES($date,$cash,$card,$fee,$pay,$sales,$gross,$expense,$net,0,'0',$damage,$discount,$originalSales,$originalGross)";
                foreach ((string key, string value) in new Dictionary<string, string> { ["$date"] = Day(date), ["$cash"] = Money(firstLine.Cash), ["$card"] = Money(firstLine.Card), ["$fee"] = Money(firstLine.CardFee), ["$pay"] = Money(firstLine.EmployeePay), ["$sales"] = Money(grossSales), ["$gross"] = Money(grossProfit), ["$expense"] = Money(firstLine.DailyExpense), ["$net"] = Money(firstLine.NetProfit), ["$damage"] = Money(firstLine.DamageCost), ["$discount"] = Money(firstLine.Discount), ["$originalSales"] = Money(originalSales), ["$originalGross"] = Money(originalGrossProfit) })
                    insert.Parameters.AddWithValue(key, value);
                insert.ExecuteNonQuery();
            }
            foreach (ImportSaleLine line in valid)
            {
                // Products created here are inside the same transaction, so a later failure
                // removes them too.
                int productId = FindOrCreateImportProduct(connection, tx, line);
                using SqliteCommand item = connection.CreateCommand();
                item.Transaction = tx;
                item.CommandText = "INSERT INTO SaleItems(SalesDate,ProductId,Name,Category,Quantity,UnitSelling,UnitPurchase,UnitProfit,EffectiveRevenue,EffectiveProfit,TotalDiscount) VALUES($date,$product,$name,$category,$quantity,$selling,$purchase,$profit,$revenue,$lineProfit,'0')";
                item.Parameters.AddWithValue("$date", Day(date)); item.Parameters.AddWithValue("$product", productId); item.Parameters.AddWithValue("$name", line.Name); item.Parameters.AddWithValue("$category", line.Category); item.Parameters.AddWithValue("$quantity", line.Quantity); item.Parameters.AddWithValue("$selling", Money(line.Selling)); item.Parameters.AddWithValue("$purchase", Money(line.Purchase)); item.Parameters.AddWithValue("$profit", Money(line.Selling - line.Purchase)); item.Parameters.AddWithValue("$revenue", Money(line.Selling * line.Quantity)); item.Parameters.AddWithValue("$lineProfit", Money((line.Selling - line.Purchase) * line.Quantity)); item.ExecuteNonQuery();
            }
            // Workbook damages are attached to the day by date and are not linked to a product, so
            // ProductId is 0. Their total is purchase price times quantity.
            foreach (ImportDamage damage in importedDamages.Where(item => item.Date == date))
            {
                using SqliteCommand command = connection.CreateCommand(); command.Transaction = tx; command.CommandText = "INSERT INTO DamagedItems(Date,ProductId,ProductName,Quantity,UnitPurchasePriceSnapshot,TotalDamageCost,CreatedAt) VALUES($date,0,$name,$quantity,$purchase,$total,$created)"; command.Parameters.AddWithValue("$date", Day(date)); command.Parameters.AddWithValue("$name", damage.Name); command.Parameters.AddWithValue("$quantity", damage.Quantity); command.Parameters.AddWithValue("$purchase", Money(damage.Purchase)); command.Parameters.AddWithValue("$total", Money(damage.Purchase * damage.Quantity)); command.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)); command.ExecuteNonQuery();
            }
        }
        // Expenses are applied for every workbook row, whatever the conflict policy and whether or
        // not their date has sales. A row identical in all five checked fields is not inserted
        // again, so re-importing the same workbook does not duplicate expenses. Type is stored
        // with the same value as Classification.
        foreach (ImportExpense expense in importedExpenses)
        {
            using SqliteCommand exists = connection.CreateCommand(); exists.Transaction = tx; exists.CommandText = "SELECT COUNT(*) FROM Expenses WHERE Date=$date AND Description=$description AND Amount=$amount AND Classification=$classification AND Note=$note"; exists.Parameters.AddWithValue("$date", Day(expense.Date)); exists.Parameters.AddWithValue("$description", expense.Description); exists.Parameters.AddWithValue("$amount", Money(expense.Amount)); exists.Parameters.AddWithValue("$classification", expense.Classification); exists.Parameters.AddWithValue("$note", expense.Note);
            if (Convert.ToInt32(exists.ExecuteScalar()) == 0)
            {
                using SqliteCommand insert = connection.CreateCommand(); insert.Transaction = tx; insert.CommandText = "INSERT INTO Expenses(Date,Description,Amount,Type,Note,Classification) VALUES($date,$description,$amount,$type,$note,$classification)"; insert.Parameters.AddWithValue("$date", Day(expense.Date)); insert.Parameters.AddWithValue("$description", expense.Description); insert.Parameters.AddWithValue("$amount", Money(expense.Amount)); insert.Parameters.AddWithValue("$type", expense.Classification); insert.Parameters.AddWithValue("$note", expense.Note); insert.Parameters.AddWithValue("$classification", expense.Classification); insert.ExecuteNonQuery();
            }
        }
        // The change flag is set only after a successful commit, which lets the next daily
        // automatic backup run.
        tx.Commit();
        HasMeaningfulChanges = true;
    }

    /// <summary>
    /// Alternative names are normalized like primary names; a blank one is stored as null.
    /// </summary>
    public static string? NormalizeAlternativeName(string? value)
    {
        var normalized = EntityNamePolicy.Normalize(value);
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Matches a product by exact, case-sensitive name and takes the first row. An existing product
    /// keeps its prices. When the line carries alias metadata, both stored aliases are overwritten,
    /// and a blank alias clears the stored one to NULL.
    /// </summary>
    private static int FindOrCreateImportProduct(SqliteConnection connection, SqliteTransaction tx, ImportSaleLine line)
    {
        using (SqliteCommand find = connection.CreateCommand())
        {
            find.Transaction = tx;
            find.CommandText = "SELECT Id FROM Products WHERE Name=$name COLLATE BINARY LIMIT 1";
            find.Parameters.AddWithValue("$name", line.Name);
            object? value = find.ExecuteScalar();
            if (value is not null)
            {
                int id = Convert.ToInt32(value);

                if (line.HasAliasMetadata)
                {
                    using SqliteCommand updateAliases = connection.CreateCommand();
                    updateAliases.Transaction = tx;
                    updateAliases.CommandText = "UPDATE Products SET AlternativeName1=$alternativeName1,AlternativeName2=$alternativeName2 WHERE Id=$id";
                    updateAliases.Parameters.AddWithValue("$alternativeName1", NormalizeAlternativeName(line.AlternativeName1) ?? (object)DBNull.Value);
                    updateAliases.Parameters.AddWithValue("$alternativeName2", NormalizeAlternativeName(line.AlternativeName2) ?? (object)DBNull.Value);
                    updateAliases.Parameters.AddWithValue("$id", id);
                    updateAliases.ExecuteNonQuery();
                }

                return id;
            }
        }
        // The category must already exist before a new product is created. Otherwise the import
        // throws and the whole transaction rolls back.
        using (SqliteCommand categoryCheck = connection.CreateCommand()) { categoryCheck.Transaction = tx; categoryCheck.CommandText = "SELECT COUNT(*) FROM Categories WHERE Id=$id"; categoryCheck.Parameters.AddWithValue("$id", line.Category); if (Convert.ToInt32(categoryCheck.ExecuteScalar()) == 0) throw new InvalidDataException(string.Format(Localization.T("ImportUnknownCategory"), line.Category)); }
        using SqliteCommand insert = connection.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText =
            "INSERT INTO Products(Name,Category,Purchase,Selling,Active,AlternativeName1,AlternativeName2) " +
            "VALUES($name,$category,$purchase,$selling,1,$alternativeName1,$alternativeName2); SELECT last_insert_rowid();";
        insert.Parameters.AddWithValue("$name", line.Name);
        insert.Parameters.AddWithValue("$category", line.Category);
        insert.Parameters.AddWithValue("$purchase", Money(line.Purchase));
        insert.Parameters.AddWithValue("$selling", Money(line.Selling));
        insert.Parameters.AddWithValue(
            "$alternativeName1",
            line.HasAliasMetadata
                ? NormalizeAlternativeName(line.AlternativeName1) ?? (object)DBNull.Value
                : DBNull.Value);
        insert.Parameters.AddWithValue(
            "$alternativeName2",
            line.HasAliasMetadata
                ? NormalizeAlternativeName(line.AlternativeName2) ?? (object)DBNull.Value
                : DBNull.Value);
        // last_insert_rowid comes back from SQLite as a long, so it is unboxed and then narrowed
        // to the int id.
        return Convert.ToInt32((long)insert.ExecuteScalar()!);
    }
}
