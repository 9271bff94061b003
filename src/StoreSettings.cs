namespace RetailManager.Desktop;

/// <summary>
/// The store's preferences and pay rules, kept one value a row in the Settings(Key, Value) table.
/// </summary>
public sealed class StoreSettings
{
    public string Language { get; set; } = "en";
    public string BaseCurrency { get; set; } = "RUB";
    public string ThemeMode { get; set; } = "Light";
    public string AccentColor { get; set; } = "Blue";
    public bool AutomaticBackupEnabled { get; set; } = true;
    public bool TaxReserveEnabled { get; set; }
    public decimal CardFeePercent { get; set; }
    public decimal BasePay { get; set; }
    public decimal Threshold { get; set; }
    public decimal Bonus { get; set; }
    public decimal QuarterlyTaxAmount { get; set; }
    public int BackupIntervalMinutes { get; set; } = 60;
    /// <summary>
    /// One third of the quarterly tax amount, set aside each month.
    /// </summary>
    public decimal MonthlyTaxReserve => Calculations.Round(QuarterlyTaxAmount / 3);
}
