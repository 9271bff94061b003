namespace RetailManager.Desktop;

/// <summary>
/// The money rules of the store; every result is rounded to cents.
/// </summary>
public static class Calculations
{
    public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    public static decimal Profit(decimal purchase, decimal selling) => Round(selling - purchase);
    /// <summary>
    /// What was received minus what was sold; zero means the day balances.
    /// </summary>
    public static decimal Difference(decimal cash, decimal card, decimal sales) => Round(cash + card - sales);
    public static decimal CardFee(decimal card, decimal percent) => Round(card * percent / 100);
    /// <summary>
    /// Base pay plus one bonus for each full threshold of sales; a threshold below 1 counts as 1.
    /// </summary>
    public static decimal EmployeePay(decimal sales, StoreSettings settings)
        => Round(settings.BasePay + Math.Floor(sales / Math.Max(1, settings.Threshold)) * settings.Bonus);
    public static decimal FinalEmployeePay(decimal sales, StoreSettings settings, decimal bonus)
        => Round(EmployeePay(sales, settings) + bonus);
    public static decimal DailyNet(decimal gross, decimal pay, decimal fee, decimal expense, decimal damage)
        => Round(gross - pay - fee - expense - damage);
    public static void ValidateDailyDiscount(decimal originalSales, decimal discount)
    {
        if (discount < 0 || discount > originalSales)
            throw new InvalidOperationException(Localization.T("DailyDiscountValidation"));
    }
}
