/*
 * Reads an import workbook into sale lines plus optional expense and damage records, and provides
 * export overloads that turn a date choice into a period and report kind. The reader needs a
 * metadata sheet whose cell at row 1, column 2 is exactly "1". Sales rows start at row 4, while
 * the expense and damage sheets skip one header row. Problems are reported by adding to the
 * caller's warnings list and returning an empty sale list, not by throwing.
 */
using System.IO;

namespace RetailManager.Desktop;

public sealed partial class StoreRepository
{
    private static List<ImportSaleLine> ReadImportWorkbook(string file, List<string> warnings, out List<ImportExpense> expenses, out List<ImportDamage> damages)
    {
        // Both out lists are assigned before any exit, so callers always get non-null lists, even
        // on the missing-file and failure paths.
        expenses = [];
        damages = [];
        if (!File.Exists(file)) { warnings.Add(Localization.T("ImportFileMissing")); return []; }
        try
        {
            using var workbook = new ClosedXML.Excel.XLWorkbook(file);
            if (!workbook.TryGetWorksheet("RetailManager Import Sales", out var metadata))
            { warnings.Add(Localization.T("ImportInvalidMetadata")); return []; }
            if (!string.Equals(metadata.Cell(1,2).GetString(), "1", StringComparison.Ordinal))
            { warnings.Add(Localization.T("ImportUnsupportedVersion")); return []; }

            // Row 3 holds the column headers. Each alternative-name header may appear at most
            // once, and both must appear or neither. For example, one AlternativeName1 with no
            // AlternativeName2 gives lengths 1 and 0, which is rejected.
            var alternativeName1Columns = metadata.Row(3).CellsUsed().Where(cell => cell.GetString() == "AlternativeName1").Select(cell => cell.Address.ColumnNumber).ToArray();
            var alternativeName2Columns = metadata.Row(3).CellsUsed().Where(cell => cell.GetString() == "AlternativeName2").Select(cell => cell.Address.ColumnNumber).ToArray();
            if (alternativeName1Columns.Length > 1 || alternativeName2Columns.Length > 1 || alternativeName1Columns.Length != alternativeName2Columns.Length)
            { warnings.Add(Localization.T("ImportInvalidMetadata")); return []; }
            bool hasAlternativeNames = alternativeName1Columns.Length == 1;
            int alternativeName1Column = hasAlternativeNames ? alternativeName1Columns[0] : 0;
            int alternativeName2Column = hasAlternativeNames ? alternativeName2Columns[0] : 0;

            // Without these columns the alternative names stay null, so a column number of 0 is
            // never read.
            string? Optional(ClosedXML.Excel.IXLRow row, int column) => hasAlternativeNames ? row.Cell(column).GetString() : null;
            var lines = new List<ImportSaleLine>();
            foreach (var row in metadata.RowsUsed().Where(row => row.RowNumber() >= 4))
            {
                // A non-numeric cell makes decimal.Parse throw, which lands in the catch below and
                // discards every sale line read so far.
                decimal Number(int column) => decimal.Parse(row.Cell(column).GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);
                // The first bad date or quantity stops the loop with a single warning, but rows
                // already read are kept and returned. A quantity of zero is accepted.
                if (!DateTime.TryParse(row.Cell(1).GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)) { warnings.Add(Localization.T("ImportInvalidDate")); break; }
                if (!int.TryParse(row.Cell(4).GetString(), out var quantity) || quantity < 0) { warnings.Add(Localization.T("ImportInvalidQuantity")); break; }
                // Column 15 counts as true only when its text is exactly "1".
                lines.Add(new ImportSaleLine(date.Date, row.Cell(2).GetString(), row.Cell(3).GetString(), quantity, Number(5), Number(6), Number(7), Number(8), Number(9), Number(10), Number(11), Number(12), Number(13), Number(14), row.Cell(15).GetString()=="1", Optional(row, alternativeName1Column), Optional(row, alternativeName2Column), hasAlternativeNames));
            }

            // Unlike sales rows, expense and damage rows that fail to parse are skipped without
            // any warning.
            if (workbook.TryGetWorksheet("RetailManager Import Expenses", out var expenseSheet))
                foreach (var row in expenseSheet.RowsUsed().Skip(1))
                    if (DateTime.TryParse(row.Cell(1).GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
                        && decimal.TryParse(row.Cell(3).GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount))
                        expenses.Add(new ImportExpense(date.Date, row.Cell(2).GetString(), amount, ExpenseTypes.Normalize(row.Cell(4).GetString()), row.Cell(5).GetString()));
            if (workbook.TryGetWorksheet("RetailManager Import Damage", out var damageSheet))
                foreach (var row in damageSheet.RowsUsed().Skip(1))
                    if (DateTime.TryParse(row.Cell(1).GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
                        && int.TryParse(row.Cell(3).GetString(), out var quantity)
                        && decimal.TryParse(row.Cell(4).GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount))
                        damages.Add(new ImportDamage(date.Date, row.Cell(2).GetString(), quantity, amount));
            return lines;
        }
        catch (Exception)
        {
            // Any exception, including a bad number in sales columns 5 to 14, produces one
            // read-failure warning and no sale lines.
            warnings.Add(Localization.T("ImportReadFailure"));
            return [];
        }
    }

    public void Export(DateTime date, bool daily, string language, string output)
    {
        // For a monthly export, the start is the 1st of the month and the end is the day before
        // the next month's 1st, so a 30-day month ends on the 30th.
        var start = daily ? date.Date : new DateTime(date.Year, date.Month, 1);
        var end = daily ? start : start.AddMonths(1).AddDays(-1);
        Export(start, end, language, output, daily ? ReportPeriodKind.Daily : ReportPeriodKind.Monthly);
    }

    /// <summary>
    /// Unless monthlyClosing is set, equal dates give Daily and anything else gives Custom. Only
    /// the date parts are compared, so times of day do not matter.
    /// </summary>
    public void Export(DateTime from, DateTime toInclusive, string language, string output, bool monthlyClosing = false)
        => Export(from, toInclusive, language, output, monthlyClosing ? ReportPeriodKind.Monthly : from.Date==toInclusive.Date ? ReportPeriodKind.Daily : ReportPeriodKind.Custom);
}
