/*
 * Attached Mode and Accent properties let a XAML element choose a sales-entry theme and accent
 * colour. Setting Mode hooks Loaded and Unloaded, swaps a theme resource dictionary into the
 * element's merged dictionaries and writes two accent brushes into its own resources. While the
 * element is loaded and its mode normalizes to "System", a Windows user-preference handler is kept
 * in a private attached property and re-applies the theme; unloading removes it. Changing Accent
 * only rewrites the brushes.
 */
using System.Windows;

namespace RetailManager.Desktop;

public static class SalesEntryTheme
{
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.RegisterAttached(
            "Mode",
            typeof(string),
            typeof(SalesEntryTheme),
            new PropertyMetadata(null, OnModeChanged));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.RegisterAttached(
            "Accent",
            typeof(string),
            typeof(SalesEntryTheme),
            new PropertyMetadata(null, OnAccentChanged));

    /// <summary>
    /// Stores the element's one SystemEvents handler so it can be unsubscribed later; a static
    /// event keeps referencing the closure, and so the element, until it is removed.
    /// </summary>
    static readonly DependencyProperty SystemSubscriptionProperty =
        DependencyProperty.RegisterAttached(
            "SystemSubscription",
            typeof(Microsoft.Win32.UserPreferenceChangedEventHandler),
            typeof(SalesEntryTheme));

    public static string GetMode(DependencyObject element) =>
        (string)element.GetValue(ModeProperty);

    public static void SetMode(DependencyObject element, string? value) =>
        element.SetValue(ModeProperty, value);

    public static string GetAccent(DependencyObject element) =>
        (string)element.GetValue(AccentProperty);

    public static void SetAccent(DependencyObject element, string? value) =>
        element.SetValue(AccentProperty, value);

    static void OnModeChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not FrameworkElement scope) return;
        // Removing before adding means repeated Mode changes never attach the same handler twice.
        scope.Loaded -= OnLoaded;
        scope.Loaded += OnLoaded;
        scope.Unloaded -= OnUnloaded;
        scope.Unloaded += OnUnloaded;
        // Applied at once so the theme shows before Loaded; OnLoaded applies it again.
        Apply(scope, GetMode(scope), ThemeResolver.SystemUsesDark());
        UpdateSystemSubscription(scope);
    }

    static void OnAccentChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not FrameworkElement scope) return;
        // The mode is resolved here too, because the accent picks a light or dark variant from it.
        ApplyAccent(scope, GetAccent(scope), ThemeResolver.Resolve(GetMode(scope), ThemeResolver.SystemUsesDark()));
    }

    static void OnLoaded(object sender, RoutedEventArgs args)
    {
        var scope = (FrameworkElement)sender;
        Apply(scope, GetMode(scope), ThemeResolver.SystemUsesDark());
        UpdateSystemSubscription(scope);
    }

    static void OnUnloaded(object sender, RoutedEventArgs args)
    {
        RemoveSystemSubscription((FrameworkElement)sender);
    }

    static void RemoveSystemSubscription(FrameworkElement scope)
    {
        if (scope.GetValue(SystemSubscriptionProperty) is not Microsoft.Win32.UserPreferenceChangedEventHandler handler) return;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= handler;
        scope.ClearValue(SystemSubscriptionProperty);
    }

    static void UpdateSystemSubscription(FrameworkElement scope)
    {
        RemoveSystemSubscription(scope);
        // The earlier removal runs first, so an element that is unloaded or not in System mode
        // ends up with no handler.
        if (!scope.IsLoaded || ThemeCatalog.Normalize(GetMode(scope)) != "System") return;

        Microsoft.Win32.UserPreferenceChangedEventHandler handler = (_, _) =>
        {
            // The preference event can arrive off the UI thread, so work is queued on the
            // element's dispatcher.
            if (scope.Dispatcher.HasShutdownStarted) return;
            scope.Dispatcher.InvokeAsync(() =>
            {
                // Checked again because the element may have unloaded or changed mode before the
                // queued call runs.
                if (scope.IsLoaded && ThemeCatalog.Normalize(GetMode(scope)) == "System")
                    Apply(scope, "System", ThemeResolver.SystemUsesDark());
            });
        };
        scope.SetValue(SystemSubscriptionProperty, handler);
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += handler;
    }

    public static void Apply(FrameworkElement scope, string? preference, bool systemUsesDark)
    {
        var theme = ThemeResolver.Resolve(preference, systemUsesDark);
        var source = new Uri(
            "/Selbetix;component/Themes/SalesEntry." + theme + ".xaml",
            UriKind.Relative);

        var merged = scope.Resources.MergedDictionaries;
        // The path prefix finds any earlier theme so it is replaced rather than stacked.
        var existing = merged.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.StartsWith(
                "/Selbetix;component/Themes/SalesEntry.",
                StringComparison.Ordinal) == true);

        // An unchanged source skips reloading; a new one goes in at index 0, so later merged
        // dictionaries, searched first, can still override it.
        if (existing?.Source != source)
        {
            var replacement = new ResourceDictionary { Source = source };
            if (existing is null) merged.Insert(0, replacement);
            else merged[merged.IndexOf(existing)] = replacement;
        }
        // Re-applied because the accent variant depends on the newly resolved theme.
        ApplyAccent(scope, GetAccent(scope), theme);
    }

    static void ApplyAccent(FrameworkElement scope, string? accent, string resolvedTheme)
    {
        // A null accent falls back to "Blue".
        var colors = AccentCatalog.Colors(accent ?? "Blue");
        // With resolved theme "Dark" the dark variant is used; any other value takes the light
        // one.
        scope.Resources["Sales.Accent"] = Brush(resolvedTheme == "Dark" ? colors.Dark : colors.Light);
        scope.Resources["Sales.OnAccent"] = Brush(resolvedTheme == "Dark" ? "#111B2A" : "#FFFFFF");
    }
    static System.Windows.Media.SolidColorBrush Brush(string value)
    {
        // The string is parsed as a colour; an unparsable value throws.
        return new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
    }
}
