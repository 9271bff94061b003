/*
 * Maps a saved theme mode and accent name onto WPF brushes. A mode string first goes through
 * ThemeCatalog, and ThemeResolver turns it into "Light" or "Dark", reading the Windows
 * personalisation setting for "System". ThemeManager writes the shared "Blue" and "CardBackground"
 * brushes into application resources, which ThemeModeBrushConverter later reads for selectable
 * items. GeneralSettingsTheme is an attached property pair that colours a single dialog control
 * directly from its mode.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;

namespace RetailManager.Desktop;

public static class ThemeCatalog
{
    /// <summary>
    /// Matching is exact and case-sensitive after trimming, so " Dark " gives "Dark" but "dark",
    /// null or any unknown text gives "Light".
    /// </summary>
    public static string Normalize(string? value) => value?.Trim() switch
    {
        "Dark" => "Dark",
        "System" => "System",
        _ => "Light"
    };
}

public static class AccentCatalog
{
    public static readonly string[] Values = ["Blue", "Green", "Purple", "Orange", "Teal", "Slate"];

    /// <summary>
    /// Unlike theme modes, accent names match case-insensitively and come back in the catalogue's
    /// casing, so "teal" becomes "Teal"; null or an unknown name becomes "Blue".
    /// </summary>
    public static string Normalize(string? value)
    {
        return Values.Contains(value, StringComparer.OrdinalIgnoreCase)
            ? Values.First(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase))
            : "Blue";
    }

    /// <summary>
    /// Returns the hex colour used on a light surface and the one used on a dark surface; unknown
    /// accents fall through to the blue pair.
    /// </summary>
    public static (string Light, string Dark) Colors(string? value) => Normalize(value) switch
    {
        "Green" => ("#078A3E", "#55D98A"),
        "Purple" => ("#7438BF", "#B58AFF"),
        "Orange" => ("#C76A00", "#FFB85C"),
        "Teal" => ("#008F9C", "#5AD9E0"),
        "Slate" => ("#526B86", "#AFC5DD"),
        _ => ("#075FCC", "#7EB7FF")
    };
}

public static class ThemeResolver
{
    /// <summary>
    /// "System" depends on the caller-supplied flag, while "Dark" ignores it; for example
    /// Resolve("System", false) is "Light" and Resolve("Dark", false) is "Dark".
    /// </summary>
    public static string Resolve(string? mode, bool systemUsesDark)
    {
        var normalized = ThemeCatalog.Normalize(mode);
        return normalized == "Dark" || (normalized == "System" && systemUsesDark)
            ? "Dark"
            : "Light";
    }

    public static bool SystemUsesDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");

            // A missing key or value defaults to 1, meaning light.
            // Only a stored 0 means the OS asks apps to use dark mode.
            return Convert.ToInt32(key?.GetValue("AppsUseLightTheme", 1)) == 0;
        }
        catch
        {
            // Any registry failure is treated as a light system theme.
            return false;
        }
    }
}

public static class ThemeManager
{
    /// <summary>
    /// Writes the resolved mode's shared brushes into the application's resources, where
    /// ThemeModeBrushConverter reads them.
    /// </summary>
    public static void Apply(Application app, string resolvedMode)
    {
        // The "Blue" resource always takes the blue accent pair, choosing its dark or light shade
        // by the resolved mode.
        var blue = AccentCatalog.Colors("Blue");
        app.Resources["Blue"] = Brush(resolvedMode == "Dark" ? blue.Dark : blue.Light);
        app.Resources["CardBackground"] = Brush(Surface(resolvedMode));
    }

    internal static string Surface(string resolvedMode) => resolvedMode == "Dark" ? "#111B2A" : "#FFFFFF";

    /// <summary>
    /// Throws from ColorConverter if the string is not a parsable colour.
    /// </summary>
    internal static SolidColorBrush Brush(string value) => new((Color)ColorConverter.ConvertFromString(value));
}

/// <summary>
/// Themes a dialog after the general settings: the resolved mode sets the dialog's own background
/// and text colour.
/// </summary>
public static class GeneralSettingsTheme
{
    public static readonly DependencyProperty ModeProperty = DependencyProperty.RegisterAttached(
        "Mode", typeof(string), typeof(GeneralSettingsTheme), new PropertyMetadata(null, OnChanged));
    public static readonly DependencyProperty AccentProperty = DependencyProperty.RegisterAttached(
        "Accent", typeof(string), typeof(GeneralSettingsTheme), new PropertyMetadata(null, OnChanged));

    public static string? GetMode(DependencyObject element) => (string?)element.GetValue(ModeProperty);
    public static void SetMode(DependencyObject element, string? value) => element.SetValue(ModeProperty, value);
    public static string? GetAccent(DependencyObject element) => (string?)element.GetValue(AccentProperty);
    public static void SetAccent(DependencyObject element, string? value) => element.SetValue(AccentProperty, value);

    /// <summary>
    /// Both Mode and Accent changes land here, but only the mode is read, and the registry is read
    /// again on every change. Elements that are not Controls are left untouched.
    /// </summary>
    private static void OnChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not System.Windows.Controls.Control scope) return;
        var dark = ThemeResolver.Resolve(GetMode(scope), ThemeResolver.SystemUsesDark()) == "Dark";
        // The foreground takes the opposite mode's surface colour: in dark mode the text is
        // #FFFFFF on #111B2A, and in light mode #111B2A on #FFFFFF.
        scope.Background = ThemeManager.Brush(ThemeManager.Surface(dark ? "Dark" : "Light"));
        scope.Foreground = ThemeManager.Brush(ThemeManager.Surface(dark ? "Light" : "Dark"));
    }
}

public sealed class ThemeModeBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The bound value and the converter parameter are compared as strings, ignoring case, so
        // an item is highlighted when its parameter equals the current value.
        var selected = string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);
        // Falls back to fixed brushes when there is no running application or the resource key was
        // never written by ThemeManager.Apply.
        return selected
            ? Application.Current?.Resources["Blue"] ?? Brushes.DodgerBlue
            : Application.Current?.Resources["CardBackground"] ?? Brushes.White;
    }

    /// <summary>
    /// Returning DoNothing means edits on the target never flow back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
