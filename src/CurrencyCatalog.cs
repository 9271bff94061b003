using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RetailManager.Desktop;

public static class CurrencyCatalog
{
    /// <summary>
    /// Code, symbol and the localization key of the name; the first entry is the default.
    /// </summary>
    private static readonly (string Code, string Symbol, string NameKey)[] Currencies =
    [
        ("RUB", "₽", "RussianRuble"),
        ("USD", "$", "UsDollar"),
        ("EUR", "€", "Euro"),
        ("SYP", "ل.س", "SyrianPound")
    ];

    public static IReadOnlyList<string> Codes => Currencies.Select(currency => currency.Code).ToArray();

    /// <summary>
    /// Unknown or blank codes fall back to the default currency; known ones compare ignoring case.
    /// </summary>
    public static string Normalize(string? code)
        => Currencies.FirstOrDefault(currency => currency.Code.Equals(code?.Trim(), StringComparison.OrdinalIgnoreCase)).Code ?? Currencies[0].Code;

    public static string Symbol(string? code) => Currencies.First(currency => currency.Code == Normalize(code)).Symbol;

    public static string LocalizedName(string code, string language)
        => Localization.Translate(Currencies.First(currency => currency.Code == Normalize(code)).NameKey, language);
}

public sealed class CurrencyOption(string code, string name) : Bindable
{
    public string Code { get; } = code;
    public string Name { get; private set; } = name;
    public void SetLocalizedName(string name) { Name = name; Raise(nameof(Name)); }
}

/// <summary>
/// Shows an amount followed by its currency's symbol, as "1,250.00 ₽". Bound, it takes the main
/// window's base currency and the format in the parameter ("N2" without one).
/// </summary>
public sealed class CurrencyAmountConverter : IValueConverter
{
    public static string Format(decimal amount, string? currencyCode, CultureInfo culture, string format)
        => $"{amount.ToString(format, culture)} {CurrencyCatalog.Symbol(currencyCode)}";

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is decimal amount
            ? Format(amount, (Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault()?.DataContext as MainViewModel)?.Settings.BaseCurrency, culture, parameter as string ?? "N2")
            : "";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
