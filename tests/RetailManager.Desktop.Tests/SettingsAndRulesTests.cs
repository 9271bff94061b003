/*
 * Covers settings defaults and round trip, password metadata and expense listing on a fresh store
 * from the test base, reading back through a second repository where persistence on disk matters.
 */
using RetailManager.Desktop;
using Xunit;

namespace RetailManager.Desktop.Tests;

public sealed class SettingsAndRulesTests : StoreTestBase
{
    [Fact]
    public void SettingsStartWithTheSchemaDefaultsAndRoundTrip()
    {
        var settings = Store.Settings();
        Assert.Equal(("en", "RUB", "Light", "Blue"), (settings.Language, settings.BaseCurrency, settings.ThemeMode, settings.AccentColor));
        // On save the language is lower-cased and the currency upper-cased, and the monthly
        // reserve is derived as 100 / 3, rounded to 33.33.
        settings.Language = "RU"; settings.BaseCurrency = "usd"; settings.CardFeePercent = 1.5m; settings.AutomaticBackupEnabled = false;
        settings.BackupIntervalMinutes = 15; settings.QuarterlyTaxAmount = 100;
        Store.SaveSettings(settings);
        // A new repository on the same Root reads what was saved to disk.
        var loaded = new StoreRepository(Root).Settings();
        Assert.Equal(("ru", "USD", 1.5m, false, 15, 33.33m), (loaded.Language, loaded.BaseCurrency, loaded.CardFeePercent,
            loaded.AutomaticBackupEnabled, loaded.BackupIntervalMinutes, loaded.MonthlyTaxReserve));
    }

    [Fact]
    public void PasswordMetadataIsSetVerifiedAndCleared()
    {
        Assert.Equal("", Store.PasswordMetadata());
        Assert.Throws<ArgumentException>(() => PasswordProtection.CreateMetadata("short"));
        Store.SavePasswordMetadata(PasswordProtection.CreateMetadata("correct horse"));
        // Saving settings afterwards keeps the password metadata.
        Store.SaveSettings(Store.Settings());
        Assert.True(PasswordProtection.Verify("correct horse", Store.PasswordMetadata()));
        Assert.False(PasswordProtection.Verify("wrong horse", Store.PasswordMetadata()));
        Store.ClearPasswordMetadata();
        Assert.Equal("", Store.PasswordMetadata());
    }

    [Fact]
    public void ExpensesOfADayAndOfAMonthAreListedWithTheirTypes()
    {
        // Types are normalized: "daily" comes back as "Daily" and "Fixed" is listed as "Monthly".
        Store.SaveExpense(new Expense(0, Day, "Water", 1.25m, "daily", "note"));
        Store.SaveExpense(new Expense(0, Day.AddDays(10), "Rent", 300, "Fixed"));
        Store.SaveExpense(new Expense(0, Day.AddMonths(1), "Later", 5, "Daily"));
        // A whitespace-only description is refused.
        Assert.Throws<InvalidOperationException>(() => Store.SaveExpense(new Expense(0, Day, " ", 1, "Daily")));

        var day = Store.Expenses(Day, Day.AddDays(1)).Single();
        Assert.Equal(("Water", 1.25m, "Daily", "note"), (day.Description, day.Amount, day.Type, day.Note));
        var month = Store.Expenses(new DateTime(2024, 3, 1), new DateTime(2024, 4, 1));
        // The next month's expense lies at or after the exclusive range end and is left out.
        Assert.Equal(["Daily", "Monthly"], month.Select(expense => expense.Type));
        // MonthlyFixed for Day's month totals the 300 rent.
        Assert.Equal(300m, Store.MonthlyFixed(Day));
        Store.DeleteExpense(day.Id);
        Assert.Empty(Store.Expenses(Day, Day.AddDays(1)));
    }
}
