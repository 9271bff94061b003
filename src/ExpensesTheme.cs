/*
 * Attached properties that give one element its own Expenses theme. Setting Mode merges the
 * Expenses dictionary for the resolved theme into that element's resources and writes two accent
 * brushes there. Mode changes also hook Loaded and Unloaded. While the element is loaded and its
 * mode normalizes to "System", a UserPreferenceChanged handler stored on the element re-applies
 * the theme on its dispatcher, and Unloaded removes that handler. Accent changes only rewrite the
 * brushes for the currently resolved theme.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace RetailManager.Desktop;

/// <summary>
/// Attached-property driver that scopes the Expenses page to its own Expenses.* theme family. It merges
/// Expenses.* into the page's own resources, so the page theme cannot bleed outside the page.
/// </summary>
public static class ExpensesTheme
{
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.RegisterAttached(
            "Mode",
            typeof(string),
            typeof(ExpensesTheme),
            new PropertyMetadata(null, OnModeChanged));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.RegisterAttached(
            "Accent",
            typeof(string),
            typeof(ExpensesTheme),
            new PropertyMetadata(null, OnAccentChanged));

    /// <summary>
    /// Private slot for the handler given to the static SystemEvents event, so the same delegate
    /// can be removed later; the static event otherwise keeps the handler, and through its closure
    /// the element, referenced.
    /// </summary>
    private static readonly DependencyProperty SystemSubscriptionProperty =
        DependencyProperty.RegisterAttached(
            "SystemSubscription",
            typeof(UserPreferenceChangedEventHandler),
            typeof(ExpensesTheme));

    public static string GetMode(DependencyObject element) => (string)element.GetValue(ModeProperty);
    public static void SetMode(DependencyObject element, string value) =>
        element.SetValue(ModeProperty, value);
    public static string GetAccent(DependencyObject element) => (string)element.GetValue(AccentProperty);
    public static void SetAccent(DependencyObject element, string value) =>
        element.SetValue(AccentProperty, value);

    private static void OnModeChanged(
        DependencyObject element,
        DependencyPropertyChangedEventArgs args)
    {
        if (element is not FrameworkElement scope)
        {
            return;
        }

        // Remove-then-add keeps a single Loaded and Unloaded handler when Mode is set repeatedly.
        scope.Loaded -= OnLoaded;
        scope.Loaded += OnLoaded;
        scope.Unloaded -= OnUnloaded;
        scope.Unloaded += OnUnloaded;
        // The theme is applied immediately even if the element is not loaded yet; the system
        // subscription is only created once IsLoaded is true.
        Apply(scope, GetMode(scope), ThemeResolver.SystemUsesDark());
        UpdateSystemSubscription(scope);
    }

    private static void OnAccentChanged(
        DependencyObject element,
        DependencyPropertyChangedEventArgs args)
    {
        if (element is FrameworkElement scope)
        {
            ApplyAccent(scope, GetAccent(scope), ThemeResolver.Resolve(GetMode(scope), ThemeResolver.SystemUsesDark()));
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs args)
    {
        var scope = (FrameworkElement)sender;
        // Re-applying on Loaded picks up any system theme change that happened while the element
        // was unloaded and unsubscribed.
        Apply(scope, GetMode(scope), ThemeResolver.SystemUsesDark());
        UpdateSystemSubscription(scope);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs args) =>
        RemoveSystemSubscription((FrameworkElement)sender);

    private static void RemoveSystemSubscription(FrameworkElement scope)
    {
        if (scope.GetValue(SystemSubscriptionProperty) is not UserPreferenceChangedEventHandler handler)
        {
            return;
        }

        SystemEvents.UserPreferenceChanged -= handler;
        scope.ClearValue(SystemSubscriptionProperty);
    }

    private static void UpdateSystemSubscription(FrameworkElement scope)
    {
        // The old handler is always dropped first, so each element holds at most one subscription.
        RemoveSystemSubscription(scope);
        if (!scope.IsLoaded || ThemeCatalog.Normalize(GetMode(scope)) != "System")
        {
            return;
        }

        UserPreferenceChangedEventHandler handler = (_, _) =>
        {
            // The work is marshalled to the element's dispatcher and skipped once that dispatcher
            // is shutting down.
            if (scope.Dispatcher.HasShutdownStarted)
            {
                return;
            }

            _ = scope.Dispatcher.InvokeAsync(() =>
            {
                // Load state and mode are checked again because either may have changed between
                // the event and the dispatched call.
                if (scope.IsLoaded && ThemeCatalog.Normalize(GetMode(scope)) == "System")
                {
                    Apply(scope, "System", ThemeResolver.SystemUsesDark());
                }
            });
        };
        scope.SetValue(SystemSubscriptionProperty, handler);
        SystemEvents.UserPreferenceChanged += handler;
    }

    public static void Apply(FrameworkElement scope, string preference, bool systemUsesDark)
    {
        var resolved = ThemeResolver.Resolve(preference, systemUsesDark);
        // For example, a preference that resolves to "Dark" selects Expenses.Dark.xaml.
        var source = new Uri($"/Selbetix;component/Themes/Expenses.{resolved}.xaml", UriKind.Relative);
        var merged = scope.Resources.MergedDictionaries;
        // Any existing Expenses dictionary is recognized by its Source prefix; only the first
        // match is replaced.
        var current = merged.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.StartsWith(
                "/Selbetix;component/Themes/Expenses.", StringComparison.Ordinal) == true);
        // If the source is unchanged, nothing is reloaded. Otherwise the new dictionary takes the
        // old one's position, or is inserted at index 0 so that dictionaries merged later still
        // take precedence over it.
        if (current?.Source != source)
        {
            var replacement = new ResourceDictionary { Source = source };
            if (current is null)
            {
                merged.Insert(0, replacement);
            }
            else
            {
                merged[merged.IndexOf(current)] = replacement;
            }
        }

        // The accent is rewritten on every apply because its color depends on the resolved theme.
        ApplyAccent(scope, GetAccent(scope), resolved);
    }

    private static void ApplyAccent(
        FrameworkElement scope,
        string accent,
        string resolvedTheme)
    {
        // A null accent defaults to "Blue"; Light is used for the light theme and Dark for the
        // dark theme.
        var colors = AccentCatalog.Colors(accent ?? "Blue");
        // Any resolved value other than "Dark" uses the light accent color.
        var dark = resolvedTheme == "Dark";
        scope.Resources["Expenses.Accent"] = Brush(dark ? colors.Dark : colors.Light);
        // The on-accent color is fixed per theme and does not depend on the chosen accent.
        scope.Resources["Expenses.OnAccent"] = Brush(dark ? "#111B2A" : "#FFFFFF");
    }

    /// <summary>
    /// ColorConverter throws on a string it cannot parse, so every color passed here must be a
    /// valid color string.
    /// </summary>
    private static SolidColorBrush Brush(string value) =>
        new((Color)ColorConverter.ConvertFromString(value));
}
