/*
 * Attached properties that give any element its own light, dark or system-following Products theme
 * and an accent colour. Setting Mode swaps a theme resource dictionary into the element's merged
 * dictionaries. While the element is loaded and Mode is System, it also listens for OS preference
 * changes, and Loaded and Unloaded re-apply or drop that listener. Setting Accent only rewrites
 * brush resources, and Apply re-applies the accent on every call because the brushes depend on the
 * resolved theme.
 */
using System.Windows;
using Microsoft.Win32;

namespace RetailManager.Desktop;

public static class ProductsTheme
{
    public static readonly DependencyProperty ModeProperty = DependencyProperty.RegisterAttached(
        "Mode", typeof(string), typeof(ProductsTheme), new PropertyMetadata(null, OnModeChanged));
    public static readonly DependencyProperty AccentProperty = DependencyProperty.RegisterAttached(
        "Accent", typeof(string), typeof(ProductsTheme), new PropertyMetadata(null, OnAccentChanged));
    /// <summary>
    /// A private slot holding the handler this element registered, so it can be removed later.
    /// </summary>
    private static readonly DependencyProperty SystemSubscriptionProperty = DependencyProperty.RegisterAttached(
        "SystemSubscription", typeof(UserPreferenceChangedEventHandler), typeof(ProductsTheme));

    public static string? GetMode(DependencyObject element) => (string?)element.GetValue(ModeProperty);
    public static void SetMode(DependencyObject element, string? value) => element.SetValue(ModeProperty, value);
    public static string? GetAccent(DependencyObject element) => (string?)element.GetValue(AccentProperty);
    public static void SetAccent(DependencyObject element, string? value) => element.SetValue(AccentProperty, value);

    private static void OnModeChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not FrameworkElement scope) return;
        // Removing before adding keeps a single handler of each kind when Mode is set repeatedly.
        scope.Loaded -= OnLoaded; scope.Loaded += OnLoaded;
        scope.Unloaded -= OnUnloaded; scope.Unloaded += OnUnloaded;
        Apply(scope, GetMode(scope), ThemeResolver.SystemUsesDark());
        UpdateSystemSubscription(scope);
    }

    private static void OnAccentChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        // Resolves the current theme only to choose between light and dark colours; the theme
        // dictionary is left as it is.
        if (element is FrameworkElement scope) ApplyAccent(scope, GetAccent(scope), ThemeResolver.Resolve(GetMode(scope), ThemeResolver.SystemUsesDark()));
    }

    private static void OnLoaded(object sender, RoutedEventArgs args)
    {
        var scope = (FrameworkElement)sender;
        Apply(scope, GetMode(scope), ThemeResolver.SystemUsesDark());
        UpdateSystemSubscription(scope);
    }
    private static void OnUnloaded(object sender, RoutedEventArgs args) => RemoveSystemSubscription((FrameworkElement)sender);
    private static void RemoveSystemSubscription(FrameworkElement scope)
    {
        if (scope.GetValue(SystemSubscriptionProperty) is not UserPreferenceChangedEventHandler handler) return;
        SystemEvents.UserPreferenceChanged -= handler;
        scope.ClearValue(SystemSubscriptionProperty);
    }
    private static void UpdateSystemSubscription(FrameworkElement scope)
    {
        RemoveSystemSubscription(scope);
        // SystemEvents is static and keeps its handlers, so a listener exists only while the
        // element is loaded and following the system.
        if (!scope.IsLoaded || ThemeCatalog.Normalize(GetMode(scope)) != "System") return;
        UserPreferenceChangedEventHandler handler = (_, _) =>
        {
            // The event can be raised off the UI thread, so the work is posted to the element's
            // dispatcher, where the loaded and mode checks are repeated.
            if (scope.Dispatcher.HasShutdownStarted) return;
            _ = scope.Dispatcher.InvokeAsync(() =>
            {
                if (scope.IsLoaded && ThemeCatalog.Normalize(GetMode(scope)) == "System")
                    Apply(scope, "System", ThemeResolver.SystemUsesDark());
            });
        };
        scope.SetValue(SystemSubscriptionProperty, handler);
        SystemEvents.UserPreferenceChanged += handler;
    }

    public static void Apply(FrameworkElement scope, string? preference, bool systemUsesDark)
    {
        var theme = ThemeResolver.Resolve(preference, systemUsesDark);
        var uri = new Uri($"/Selbetix;component/Themes/Products.{theme}.xaml", UriKind.Relative);
        var merged = scope.Resources.MergedDictionaries;
        // Only the first dictionary whose source starts with the Products theme prefix is
        // replaced; all other merged dictionaries are left alone.
        var existing = merged.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.StartsWith("/Selbetix;component/Themes/Products.", StringComparison.Ordinal) == true);
        // A matching URI means the theme is already loaded, so no dictionary is rebuilt.
        if (existing?.Source != uri)
        {
            var replacement = new ResourceDictionary { Source = uri };
            // Inserted at index 0, the theme has the lowest priority among merged dictionaries, so
            // later dictionaries override its keys.
            if (existing is null) merged.Insert(0, replacement);
            else merged[merged.IndexOf(existing)] = replacement;
        }
        ApplyAccent(scope, GetAccent(scope), theme);
    }

    private static void ApplyAccent(FrameworkElement scope, string? accent, string resolvedTheme)
    {
        // A null accent falls back to Blue; in dark themes the feedback and filter brushes reuse
        // the accent brush, while light themes use fixed colours.
        var colors = AccentCatalog.Colors(accent ?? "Blue");
        bool dark = resolvedTheme == "Dark";
        var accentBrush = Brush(dark ? colors.Dark : colors.Light);
        scope.Resources["Products.Accent"] = accentBrush;
        scope.Resources["Products.OnAccent"] = Brush(dark ? "#111B2A" : "#FFFFFF");
        scope.Resources["Products.Feedback"] = dark ? accentBrush : Brush("#668DBA");
        scope.Resources["Products.ActiveFilter"] = dark ? accentBrush : Brush("#075FCC");
        scope.Resources["Products.ArchivedFilter"] = dark ? accentBrush : Brush("#62748A");
        scope.Resources["Products.AllFilter"] = dark ? accentBrush : Brush("#1E5D9C");
    }
    /// <summary>
    /// Parses a colour string into a new brush on every call.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string value) => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
}
