/*
 * Stores and reads expenses, damaged items and daily sales in SQLite, and builds the daily,
 * category and product reports from them. Each public method opens its own connection, and every
 * write sets HasMeaningfulChanges once its work is done. A DailySales row holds totals derived
 * when the day was saved. SaveSale computes those totals through Calculations and replaces the
 * day's SaleItems and DamagedItems rows. Saving or deleting an expense recomputes that day's
 * DailyExpense and NetProfit through RefreshDailyDerived, in the same transaction, so the stored
 * net profit follows expense edits without saving the sale again.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace RetailManager.Desktop;

public sealed partial class StoreRepository
{
    public void DeleteExpense(int expenseId)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // The date is read before the delete because it cannot be looked up afterwards, and it
        // picks which DailySales row to recompute. An unknown id throws here, before anything is
        // deleted, and the uncommitted transaction is rolled back when it is disposed.
        DateTime expenseDate;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT Date FROM Expenses WHERE Id=$id";
            command.Parameters.AddWithValue("$id", expenseId);
            var value = command.ExecuteScalar() as string ?? throw new InvalidOperationException(Localization.T("SelectExpense"));
            expenseDate = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM Expenses WHERE Id=$id";
            command.Parameters.AddWithValue("$id", expenseId);
            command.ExecuteNonQuery();
        }
        // Runs inside the same transaction, so the expense removal and the corrected daily totals
        // commit together or not at all.
        RefreshDailyDerived(connection, transaction, expenseDate);
        transaction.Commit();
        HasMeaningfulChanges = true;
    }

    /// <summary>
    /// Recomputes one day's stored DailyExpense and NetProfit from the Expenses table. Only rows
    /// classified 'Daily' count, so monthly expenses never change a DailySales row. If the day has
    /// no DailySales row, the UPDATE matches nothing and nothing is stored.
    /// </summary>
    private static void RefreshDailyDerived(SqliteConnection connection, SqliteTransaction transaction, DateTime date)
    {
        using var totalCommand = connection.CreateCommand();
        totalCommand.Transaction = transaction;
        // COALESCE turns a day with no matching expenses into 0 instead of NULL, so Decimal always
        // receives a number.
        totalCommand.CommandText =
            "SELECT COALESCE(SUM(CAST(Amount AS REAL)),0) FROM Expenses WHERE Classification='Daily' AND Date=$date";
        totalCommand.Parameters.AddWithValue("$date", Day(date));
        var expense = Calculations.Round(Decimal(totalCommand.ExecuteScalar()));
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // The other terms are read from the row as stored, so only the expense changes. Example:
        // GrossProfit 100, EmployeePay 30, CardFee 2, new expense 20 and DamageCost 5 give
        // NetProfit 43.
        update.CommandText = @"
UPDATE DailySales
SET DailyExpense=$expense,
    NetProfit=CAST(GrossProfit AS REAL)-CAST(EmployeePay AS REAL)-CAST(CardFee AS REAL)-$expense-CAST(DamageCost AS REAL)
WHERE Date=$date";
        update.Parameters.AddWithValue("$expense", Money(expense));
        update.Parameters.AddWithValue("$date", Day(date));
        update.ExecuteNonQuery();
    }

    public IReadOnlyList<Expense> Expenses(DateTime from, DateTime toExclusive)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        // Dates are compared as yyyy-MM-dd text, which sorts in date order, so the half-open range
        // works as a string comparison. Ordering by Id keeps rows for the same day in insertion
        // order.
        command.CommandText = "SELECT Id,Date,Description,Amount,Classification,Note FROM Expenses WHERE Date >= $from AND Date < $to ORDER BY Date,Id";
        command.Parameters.AddWithValue("$from", Day(from)); command.Parameters.AddWithValue("$to", Day(toExclusive));
        using var reader = command.ExecuteReader(); var expenses = new List<Expense>();
        while (reader.Read())
            expenses.Add(new Expense(reader.GetInt32(0), DateTime.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                reader.GetString(2), Decimal(reader[3]), reader.GetString(4), reader.GetString(5)));
        return expenses;
    }

    /// <summary>
    /// Id 0 adds the expense; any other id updates it. The day it leaves and the day it lands on
    /// both get their stored daily expense and net profit rebuilt in the same transaction.
    /// </summary>
    public void SaveExpense(Expense expense)
    {
        // An amount of exactly zero is accepted; only a blank description or a negative amount is
        // rejected.
        if (string.IsNullOrWhiteSpace(expense.Description) || expense.Amount < 0)
            throw new InvalidOperationException(Localization.T("ExpenseValidation"));
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // The new date is always refreshed. For an update the old date is added too, so moving an
        // expense to another day also corrects the day it leaves.
        var dates = new List<DateTime> { expense.Date.Date };
        if (expense.Id != 0)
        {
            using var find = connection.CreateCommand(); find.Transaction = transaction;
            find.CommandText = "SELECT Date FROM Expenses WHERE Id=$id";
            find.Parameters.AddWithValue("$id", expense.Id);
            // An unknown non-zero id throws before any write, so an update never turns into a
            // silent no-op.
            var previous = find.ExecuteScalar() as string ?? throw new InvalidOperationException(Localization.T("SelectExpense"));
            dates.Add(DateTime.ParseExact(previous, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The normalized type is written to both Type and Classification, and Classification
            // is the column the daily and monthly totals filter on.
            var type = ExpenseTypes.Normalize(expense.Type);
            command.CommandText = expense.Id == 0
                ? "INSERT INTO Expenses(Date,Description,Amount,Type,Note,Classification) VALUES($date,$description,$amount,$type,$note,$type)"
                : "UPDATE Expenses SET Date=$date,Description=$description,Amount=$amount,Type=$type,Note=$note,Classification=$type WHERE Id=$id";
            command.Parameters.AddWithValue("$id", expense.Id); command.Parameters.AddWithValue("$date", Day(expense.Date));
            command.Parameters.AddWithValue("$description", expense.Description.Trim()); command.Parameters.AddWithValue("$amount", Money(expense.Amount));
            // A null note is stored as an empty string, which keeps Expenses able to read the
            // column with GetString.
            command.Parameters.AddWithValue("$type", type); command.Parameters.AddWithValue("$note", expense.Note ?? "");
            command.ExecuteNonQuery();
        }
        // Distinct prevents a second refresh when an update keeps the same day.
        foreach (var date in dates.Distinct()) RefreshDailyDerived(connection, transaction, date);
        transaction.Commit();
        HasMeaningfulChanges = true;
    }

    /// <summary>
    /// Covers one calendar day; the time part of the argument is dropped.
    /// </summary>
    public decimal DailyExpenses(DateTime date) => ExpenseTotal(date.Date, date.Date.AddDays(1), "Daily");

    /// <summary>
    /// Any day in a month selects the range from the first of that month up to, but not including,
    /// the first of the next month.
    /// </summary>
    public decimal MonthlyFixed(DateTime month) =>
        ExpenseTotal(new DateTime(month.Year, month.Month, 1), new DateTime(month.Year, month.Month, 1).AddMonths(1), "Monthly");

    public decimal ExpenseTotal(DateTime from, DateTime toExclusive, string type)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT COALESCE(SUM(CAST(Amount AS REAL)),0) FROM Expenses WHERE Classification=$type AND Date >= $from AND Date < $to";
        // The type is normalized the same way SaveExpense normalizes it before storing, so callers
        // can pass the raw type.
        command.Parameters.AddWithValue("$type", ExpenseTypes.Normalize(type));
        command.Parameters.AddWithValue("$from", Day(from));
        command.Parameters.AddWithValue("$to", Day(toExclusive));
        return Calculations.Round(Decimal(command.ExecuteScalar()));
    }

    public IReadOnlyList<DamagedItem> DamagedItems(DateTime date) => DamagedItems(date.Date, date.Date.AddDays(1));

    public IReadOnlyList<DamagedItem> DamagedItems(DateTime from, DateTime toExclusive)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT Id,Date,ProductId,ProductName,Quantity,UnitPurchasePriceSnapshot,CreatedAt
FROM DamagedItems
WHERE Date >= $from AND Date < $to
ORDER BY Date,Id";
        command.Parameters.AddWithValue("$from", Day(from));
        command.Parameters.AddWithValue("$to", Day(toExclusive));
        using var reader = command.ExecuteReader();
        var rows = new List<DamagedItem>();
        while (reader.Read())
        {
            // CreatedAt is parsed with RoundtripKind so the Kind written by the "O" format in
            // SaveSale comes back unchanged.
            rows.Add(new DamagedItem(reader.GetInt32(0),
                DateTime.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                reader.GetInt32(2), reader.GetString(3), reader.GetInt32(4), Decimal(reader[5]),
                DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind)));
        }
        return rows;
    }

    /// <summary>
    /// Each item's TotalDamageCost is summed in memory, and the sum is rounded once at the end.
    /// </summary>
    public decimal DamagedItemsTotal(DateTime from, DateTime toExclusive) =>
        Calculations.Round(DamagedItems(from, toExclusive).Sum(item => item.TotalDamageCost));

    public SaleDay? Sale(DateTime date)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT Cash,Card,Locked,TotalDiscountAmount,EmployeeBonus
FROM DailySales
WHERE Date=$date";
        command.Parameters.AddWithValue("$date", Day(date));
        // A day with no DailySales row returns null, and the items are not queried.
        using var reader = command.ExecuteReader(); if (!reader.Read()) return null;
        var cash = Decimal(reader[0]); var card = Decimal(reader[1]); var locked = reader.GetInt32(2) == 1;
        var discount = Decimal(reader[3]); var bonus = Decimal(reader[4]);
        // The reader is closed so the same command, with its $date parameter still bound, can run
        // the item query.
        reader.Close();
        command.CommandText = "SELECT Id,ProductId,Name,Category,Quantity,UnitSelling,UnitPurchase FROM SaleItems WHERE SalesDate=$date";
        using var items = command.ExecuteReader();
        var quantities = new Dictionary<int, int>();
        var snapshots = new Dictionary<int, SaleItemSnapshot>();
        while (items.Read())
        {
            var id = items.GetInt32(0);
            var productId = items.GetInt32(1);
            var quantity = items.GetInt32(4);
            // Both maps are keyed by product id. If two item rows share a product, the row read
            // later replaces the earlier one.
            quantities[productId] = quantity;
            snapshots[productId] = new SaleItemSnapshot(id, quantity, Decimal(items[5]), Decimal(items[6]),
                items.GetString(2), items.GetString(3));
        }
        return new SaleDay(cash, card, locked, quantities, snapshots, discount, bonus);
    }

    public void SaveSale(DateTime date, decimal cash, decimal card, IEnumerable<SaleLine> lines, StoreSettings settings,
        IEnumerable<DamagedItem>? damagedItems = null) => SaveSale(date, cash, card, lines, settings, decimal.Zero, damagedItems);

    public void SaveSale(DateTime date, decimal cash, decimal card, IEnumerable<SaleLine> lines, StoreSettings settings,
        decimal totalDiscountAmount, IEnumerable<DamagedItem>? damagedItems = null) =>
        SaveSale(date, cash, card, lines, settings, totalDiscountAmount, decimal.Zero, damagedItems);

    /// <summary>
    /// Computes every derived total first, then in one transaction upserts the DailySales row and
    /// replaces the day's SaleItems and DamagedItems rows.
    /// </summary>
    public void SaveSale(DateTime date, decimal cash, decimal card, IEnumerable<SaleLine> lines, StoreSettings settings,
        decimal totalDiscountAmount, decimal employeeBonus, IEnumerable<DamagedItem>? damagedItems = null)
    {
        if (employeeBonus < decimal.Zero) throw new InvalidOperationException(Localization.T("BonusValidation"));
        // Lines with zero or negative quantity are dropped, so they are neither counted nor
        // stored.
        var normalized = lines.Where(line => line.Quantity > 0).ToList();
        // When no damage list is passed, the day's stored damages are used. They are deleted and
        // re-inserted below unchanged, so omitting the list keeps them.
        var damages = (damagedItems ?? DamagedItems(date)).ToList();
        if (damages.Any(item => item.Quantity <= 0 || item.UnitPurchasePriceSnapshot < decimal.Zero))
            throw new InvalidOperationException(Localization.T("DamageValidation"));
        decimal originalSalesAmount = Calculations.Round(normalized.Sum(line => line.Total));
        decimal normalizedDiscount = Calculations.Round(totalDiscountAmount);
        Calculations.ValidateDailyDiscount(originalSalesAmount, normalizedDiscount);
        // The discount is taken off both revenue and profit. Example: lines totalling 100 with
        // profit 30 and a discount of 10 give salesAmount 90 and grossProfit 20.
        decimal salesAmount = Calculations.Round(originalSalesAmount - normalizedDiscount);
        decimal originalGrossProfit = Calculations.Round(normalized.Sum(line => line.TotalProfit));
        decimal grossProfit = Calculations.Round(originalGrossProfit - normalizedDiscount);
        decimal damageCost = Calculations.Round(damages.Sum(item => item.TotalDamageCost));
        decimal fee = Calculations.CardFee(card, settings.CardFeePercent);
        decimal normalizedBonus = Calculations.Round(employeeBonus);
        // Employee pay is based on the discounted sales amount.
        decimal pay = Calculations.FinalEmployeePay(salesAmount, settings, normalizedBonus);
        // Read from the expenses already stored for the date, so the saved NetProfit matches what
        // RefreshDailyDerived would produce.
        decimal expense = DailyExpenses(date);
        decimal net = Calculations.DailyNet(grossProfit, pay, fee, expense, damageCost);
        using var connection = Open(); using var transaction = connection.BeginTransaction();
        using var check = connection.CreateCommand(); check.Transaction = transaction;
        check.CommandText = "SELECT Locked FROM DailySales WHERE Date=$date";
        check.Parameters.AddWithValue("$date", Day(date));
        // A missing row yields null, which is treated as 0 (unlocked). A locked day throws before
        // any write, and the transaction is rolled back on dispose.
        if (Convert.ToInt32(check.ExecuteScalar() ?? 0) == 1) throw new InvalidOperationException(Localization.T("UnlockBeforeSave"));
        using (var daily = connection.CreateCommand())
        {
            daily.Transaction = transaction;
            // A new row starts unlocked. The conflict branch leaves Locked untouched, and the
            // check above has already confirmed the day is unlocked.
            daily.CommandText = @"
INSERT INTO DailySales(Date,Cash,Card,CardFee,EmployeePay,EmployeeBonus,GrossSales,GrossProfit,DailyExpense,NetProfit,Locked,TotalDiscount,DamageCost,TotalDiscountAmount,OriginalGrossSales,OriginalGrossProfit)
VALUES($date,$cash,$card,$fee,$pay,$bonus,$sales,$gross,$expense,$net,0,'0',$damage,$discount,$originalSales,$originalGross)
ON CONFLICT(Date) DO UPDATE SET Cash=$cash,Card=$card,CardFee=$fee,EmployeePay=$pay,EmployeeBonus=$bonus,GrossSales=$sales,GrossProfit=$gross,DailyExpense=$expense,NetProfit=$net,DamageCost=$damage,TotalDiscountAmount=$discount,OriginalGrossSales=$originalSales,OriginalGrossProfit=$originalGross";
            foreach (var (key, value) in new Dictionary<string, string> {
                ["$date"] = Day(date), ["$cash"] = Money(cash), ["$card"] = Money(card), ["$fee"] = Money(fee),
                ["$pay"] = Money(pay), ["$bonus"] = Money(normalizedBonus), ["$sales"] = Money(salesAmount), ["$gross"] = Money(grossProfit),
                ["$expense"] = Money(expense), ["$net"] = Money(net), ["$discount"] = Money(normalizedDiscount),
                ["$originalSales"] = Money(originalSalesAmount), ["$originalGross"] = Money(originalGrossProfit),
                ["$damage"] = Money(damageCost) })
                daily.Parameters.AddWithValue(key, value);
            daily.ExecuteNonQuery();
        }
        // The day's items are deleted and rewritten rather than merged, so a line removed from the
        // input also disappears from the table.
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction; delete.CommandText = "DELETE FROM SaleItems WHERE SalesDate=$date";
            delete.Parameters.AddWithValue("$date", Day(date)); delete.ExecuteNonQuery();
        }
        foreach (var line in normalized)
        {
            using var insert = connection.CreateCommand(); insert.Transaction = transaction;
            insert.CommandText = @"
INSERT INTO SaleItems(SalesDate,ProductId,Name,Category,Quantity,UnitSelling,UnitPurchase,UnitProfit,EffectiveRevenue,EffectiveProfit,TotalDiscount)
VALUES($date,$product,$name,$category,$quantity,$selling,$purchase,$profit,$revenue,$lineProfit,'0')";
            insert.Parameters.AddWithValue("$date", Day(date)); insert.Parameters.AddWithValue("$product", line.ProductId);
            insert.Parameters.AddWithValue("$name", line.Name); insert.Parameters.AddWithValue("$category", line.CategoryId);
            insert.Parameters.AddWithValue("$quantity", line.Quantity); insert.Parameters.AddWithValue("$selling", Money(line.Price));
            insert.Parameters.AddWithValue("$purchase", Money(line.Purchase)); insert.Parameters.AddWithValue("$profit", Money(line.Profit));
            // EffectiveRevenue and EffectiveProfit keep each line's undiscounted total; the
            // discount exists only in the DailySales row.
            insert.Parameters.AddWithValue("$revenue", Money(line.Total)); insert.Parameters.AddWithValue("$lineProfit", Money(line.TotalProfit));
            insert.ExecuteNonQuery();
        }
        using (var deleteDamages = connection.CreateCommand())
        {
            // The day's damages are replaced the same way as its items, inside the same
            // transaction.
            deleteDamages.Transaction = transaction; deleteDamages.CommandText = "DELETE FROM DamagedItems WHERE Date=$date";
            deleteDamages.Parameters.AddWithValue("$date", Day(date)); deleteDamages.ExecuteNonQuery();
        }
        foreach (var damage in damages)
        {
            using var insert = connection.CreateCommand(); insert.Transaction = transaction;
            insert.CommandText = @"
INSERT INTO DamagedItems(Date,ProductId,ProductName,Quantity,UnitPurchasePriceSnapshot,TotalDamageCost,CreatedAt)
VALUES($date,$product,$name,$quantity,$purchase,$total,$created)";
            insert.Parameters.AddWithValue("$date", Day(date)); insert.Parameters.AddWithValue("$product", damage.ProductId);
            insert.Parameters.AddWithValue("$name", damage.ProductName); insert.Parameters.AddWithValue("$quantity", damage.Quantity);
            insert.Parameters.AddWithValue("$purchase", Money(damage.UnitPurchasePriceSnapshot));
            insert.Parameters.AddWithValue("$total", Money(damage.TotalDamageCost));
            // The round-trip "O" format keeps full precision and the offset, and DamagedItems
            // parses it back with RoundtripKind.
            insert.Parameters.AddWithValue("$created", damage.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
            insert.ExecuteNonQuery();
        }
        transaction.Commit();
        HasMeaningfulChanges = true;
    }

    public void ToggleLock(DateTime date)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        // Flips the flag in one statement, so the current state never has to be read first. If the
        // day has no row, nothing changes, but HasMeaningfulChanges is still set.
        command.CommandText = "UPDATE DailySales SET Locked=CASE Locked WHEN 1 THEN 0 ELSE 1 END WHERE Date=$date";
        command.Parameters.AddWithValue("$date", Day(date)); command.ExecuteNonQuery();
        HasMeaningfulChanges = true;
    }

    public IReadOnlyList<DaySummary> Days(DateTime month)
    {
        var from = new DateTime(month.Year, month.Month, 1);
        // Whole-month range: from the first of the month up to the first of the next month.
        return Days(from, from.AddMonths(1));
    }

    public IReadOnlyList<DaySummary> Days(DateTime from, DateTime toExclusive)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "SELECT Date,GrossSales,GrossProfit,EmployeePay,CardFee,DailyExpense,NetProfit,Cash,Card,TotalDiscountAmount,DamageCost,OriginalGrossSales,OriginalGrossProfit,EmployeeBonus FROM DailySales WHERE Date >= $from AND Date < $to ORDER BY Date";
        command.Parameters.AddWithValue("$from", Day(from));
        command.Parameters.AddWithValue("$to", Day(toExclusive));
        using var reader = command.ExecuteReader(); var result = new List<DaySummary>();
        // Net profit and the migrated totals are computed in SQL floating point, which can leave a
        // residue such as 3.5999999999999996, so each amount is read to the cent.
        decimal Amount(int column) => Calculations.Round(Decimal(reader[column]));
        while (reader.Read()) result.Add(new DaySummary(DateTime.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture),
            Amount(1), Amount(2), Amount(3), Amount(4), Amount(5),
            Amount(6), Amount(7), Amount(8), Amount(9), Amount(10),
            Amount(11), Amount(12), Amount(13)));
        return result;
    }

    /// <summary>
    /// Loads the whole month containing the date, then picks the matching day; it returns null when
    /// that day has no saved row.
    /// </summary>
    public DaySummary? DaySummary(DateTime date) => Days(date).FirstOrDefault(day => day.Date.Date == date.Date);

    public IReadOnlyList<CategorySummary> CategorySummary(DateTime from, DateTime toExclusive, string language)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        // The LEFT JOIN keeps items whose category is missing from Categories; those rows take the
        // translated $unknown name. The ORDER BY places unknown categories last and sorts the rest
        // by DisplayOrder.
        command.CommandText = $"""
SELECT i.Category,COALESCE(c.{CategoryColumn(language)},$unknown),
       SUM(i.Quantity),SUM(CAST(i.UnitSelling AS REAL)*i.Quantity),SUM(CAST(i.UnitProfit AS REAL)*i.Quantity)
FROM SaleItems i
LEFT JOIN Categories c ON c.Id=i.Category
WHERE i.SalesDate >= $from AND i.SalesDate < $to
GROUP BY i.Category,c.{CategoryColumn(language)}
ORDER BY CASE WHEN c.Id IS NULL THEN 1 ELSE 0 END,c.DisplayOrder,i.Category
""";
        command.Parameters.AddWithValue("$from", Day(from));
        command.Parameters.AddWithValue("$to", Day(toExclusive));
        command.Parameters.AddWithValue("$unknown", Localization.Translate("UnknownCategory", language));
        using var reader = command.ExecuteReader(); var rows = new List<CategorySummary>();
        while (reader.Read()) rows.Add(new CategorySummary(reader.GetString(0), reader.GetString(1),
            Convert.ToInt32(reader.GetInt64(2)), Decimal(reader[3]), Decimal(reader[4])));
        var maximum = rows.Count == 0 ? 0m : rows.Max(item => item.Sales);
        // Bars scale against the largest sales value up to 92, with a floor of 4. Example: with a
        // maximum of 200, sales of 50 give 23 and sales of 5 give 2.3, which is raised to 4. If no
        // category has positive sales, every bar is 4.
        return rows.Select(item => item with { BarHeight = maximum <= 0 ? 4 : Math.Max(4, (double)(item.Sales / maximum) * 92) }).ToList();
    }

    public IReadOnlyList<ProductPeriodSummary> ProductMatrix(DateTime from, DateTime toExclusive)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = """
SELECT SalesDate,ProductId,Name,Quantity,CAST(UnitSelling AS REAL)*Quantity,CAST(UnitProfit AS REAL)*Quantity
FROM SaleItems WHERE SalesDate >= $from AND SalesDate < $to ORDER BY Name,SalesDate,Id
""";
        command.Parameters.AddWithValue("$from", Day(from)); command.Parameters.AddWithValue("$to", Day(toExclusive));
        using var reader = command.ExecuteReader();
        // Groups rows by product id. Each entry keeps the product name, quantity per day, and
        // running totals of quantity, sales and profit.
        var products = new Dictionary<int, (string Name, Dictionary<DateTime, int> Days, int Quantity, decimal Sales, decimal Profit)>();
        while (reader.Read())
        {
            var date = DateTime.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var productId = reader.GetInt32(1); var name = reader.GetString(2); var quantity = reader.GetInt32(3);
            var revenue = Decimal(reader[4]); var profit = Decimal(reader[5]);
            // The tuple is a value copy, so it has to be stored back in the map after each change.
            // The Days dictionary is a reference and is shared by every copy.
            if (!products.TryGetValue(productId, out var row)) row = (name, [], 0, 0, 0);
            // Quantities for the same product on the same day are added together. The name ends up
            // as the one from the last row read for that product id.
            row.Name = name; row.Days[date] = row.Days.GetValueOrDefault(date) + quantity;
            row.Quantity += quantity; row.Sales += revenue; row.Profit += profit;
            products[productId] = row;
        }
        // Totals are rounded once per product, after accumulation. The SQL ordering is not kept,
        // so the final list is sorted by name using the current culture, ignoring case.
        return products.Select(pair => new ProductPeriodSummary(pair.Key, pair.Value.Name, pair.Value.Days,
            pair.Value.Quantity, Calculations.Round(pair.Value.Sales), Calculations.Round(pair.Value.Profit)))
            .OrderBy(item => item.ProductName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
