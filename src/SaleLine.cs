namespace RetailManager.Desktop;

/// <summary>
/// One product's row on the sales day. Price and Profit are per unit; the purchase cost follows
/// from them, and changing Quantity calls Changed.
/// </summary>
public sealed class SaleLine : Bindable
{
    private int quantity;
    public int ProductId { get; set; }
    public string Name { get; set; } = "";
    public string? AlternativeName1 { get; set; }
    public string? AlternativeName2 { get; set; }
    public string CategoryId { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public string? ImagePath { get; set; }
    public decimal Price { get; set; }
    public decimal Profit { get; set; }
    public Action? Changed { get; set; }
    public int Quantity
    {
        get => quantity;
        set
        {
            if (!Set(ref quantity, Math.Max(0, value))) return;
            Raise(nameof(Total));
            Raise(nameof(TotalProfit));
            Changed?.Invoke();
        }
    }
    public decimal Purchase => Calculations.Round(Price - Profit);
    public decimal Total => Calculations.Round(Price * Quantity);
    public decimal TotalProfit => Calculations.Round(Profit * Quantity);
}
