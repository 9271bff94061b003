/*
 * Attached properties that theme a dashboard element. Setting Mode merges a light or dark
 * dashboard resource dictionary into the element's resources, and Accent sets accent brushes that
 * depend on the resolved theme. In "System" mode, and only while the element is loaded, a
 * UserPreferenceChanged handler is attached. It applies the theme again when the OS changes. The
 * handler is stored on the element so that unloading or a new Mode can remove it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace RetailManager.Desktop;

public static class DashboardTheme
{
	public static readonly DependencyProperty ModeProperty = DependencyProperty.RegisterAttached(
		"Mode", typeof(string), typeof(DashboardTheme), new PropertyMetadata(null, OnModeChanged));
	public static readonly DependencyProperty AccentProperty = DependencyProperty.RegisterAttached(
		"Accent", typeof(string), typeof(DashboardTheme), new PropertyMetadata(null, OnAccentChanged));

	/// <summary>
	/// SystemEvents is static, so a handler left attached would keep its element alive. Storing it
	/// here lets it be detached exactly.
	/// </summary>
	private static readonly DependencyProperty SystemSubscriptionProperty = DependencyProperty.RegisterAttached(
		"SystemSubscription", typeof(UserPreferenceChangedEventHandler), typeof(DashboardTheme));

	public static string? GetMode(DependencyObject element) => (string?)element.GetValue(ModeProperty);
	public static void SetMode(DependencyObject element, string? value) => element.SetValue(ModeProperty, value);
	public static string? GetAccent(DependencyObject element) => (string?)element.GetValue(AccentProperty);
	public static void SetAccent(DependencyObject element, string? value) => element.SetValue(AccentProperty, value);

	private static void OnModeChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
	{
		if (element is not FrameworkElement scope) return;
		// Removing before adding keeps each handler attached only once, even when Mode is set
		// several times.
		scope.Loaded -= OnLoaded;
		scope.Loaded += OnLoaded;
		scope.Unloaded -= OnUnloaded;
		scope.Unloaded += OnUnloaded;
		// Applied at once even if the element is not loaded yet; OnLoaded repeats this and the
		// subscription, since subscribing needs IsLoaded.
		Apply(scope, GetMode(scope), ThemeResolver.SystemUsesDark());
		UpdateSystemSubscription(scope);
	}

	private static void OnAccentChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
	{
		if (element is FrameworkElement scope)
			ApplyAccent(scope, GetAccent(scope), ThemeResolver.Resolve(GetMode(scope), ThemeResolver.SystemUsesDark()));
	}
	private static void OnLoaded(object sender, RoutedEventArgs args)
	{
		var scope = (FrameworkElement)sender;
		Apply(scope, GetMode(scope), ThemeResolver.SystemUsesDark());
		UpdateSystemSubscription(scope);
	}

	private static void OnUnloaded(object sender, RoutedEventArgs args)
		=> RemoveSystemSubscription((FrameworkElement)sender);

	private static void RemoveSystemSubscription(FrameworkElement scope)
	{
		if (scope.GetValue(SystemSubscriptionProperty) is not UserPreferenceChangedEventHandler handler) return;
		SystemEvents.UserPreferenceChanged -= handler;
		scope.ClearValue(SystemSubscriptionProperty);
	}

	private static void UpdateSystemSubscription(FrameworkElement scope)
	{
		RemoveSystemSubscription(scope);
		// Any mode that does not normalize to "System" ends up with no subscription.
		if (!scope.IsLoaded || ThemeCatalog.Normalize(GetMode(scope)) != "System") return;
		UserPreferenceChangedEventHandler handler = (_, _) =>
		{
			// The event can arrive off the UI thread, so the work is queued to the element's
			// dispatcher. Load state and mode are checked again because they may have changed
			// before it runs.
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
		var source = new Uri($"/Selbetix;component/Themes/Dashboard.{theme}.xaml", UriKind.Relative);
		var dictionaries = scope.Resources.MergedDictionaries;
		// The current theme dictionary is found by its path prefix, whichever theme it holds.
		var existing = dictionaries.FirstOrDefault(dictionary =>
			dictionary.Source?.OriginalString.StartsWith("/Selbetix;component/Themes/Dashboard.", StringComparison.Ordinal) == true);
		// An unchanged source skips the reload.
		if (existing?.Source != source)
		{
			var replacement = new ResourceDictionary { Source = source };
			// A new dictionary goes first so later merged dictionaries, which win lookups, can
			// still override it. A replacement keeps the old one's position.
			if (existing is null) dictionaries.Insert(0, replacement);
			else dictionaries[dictionaries.IndexOf(existing)] = replacement;
		}
		// Runs after the merge because ApplyAccent looks up theme resources such as
		// Dashboard.CardBackground from the new dictionary.
		ApplyAccent(scope, GetAccent(scope), theme);
	}

	private static void ApplyAccent(FrameworkElement scope, string? accent, string resolvedTheme)
	{
		// A null accent falls back to Blue; the dark theme uses the colour set's dark variant.
		var colors = AccentCatalog.Colors(accent ?? "Blue");
		var dark = resolvedTheme == "Dark";
		var accentBrush = Brush(dark ? colors.Dark : colors.Light);
		var contrast = Brush(dark ? "#111B2A" : "#FFFFFF");

		scope.Resources["Dashboard.Accent"] = accentBrush;
		scope.Resources["Dashboard.OnAccent"] = contrast;
		// Dark themes give the reports action a card-coloured background with an accent border and
		// text. Light themes fill it with the accent and use contrasting text. FindResource throws
		// if a theme key is missing.
		scope.Resources["Dashboard.ReportsActionBackground"] = dark ? scope.FindResource("Dashboard.CardBackground") : accentBrush;
		scope.Resources["Dashboard.ReportsActionBorder"] = dark ? accentBrush : Brushes.Transparent;
		scope.Resources["Dashboard.ReportsActionBorderThickness"] = dark ? new Thickness(1) : new Thickness(0);
		scope.Resources["Dashboard.ReportsActionIconBackground"] = dark ? scope.FindResource("Dashboard.ControlBackground") : accentBrush;
		scope.Resources["Dashboard.ReportsActionForeground"] = dark ? accentBrush : contrast;
		scope.Resources["Dashboard.ReportsActionSubtext"] = dark ? scope.FindResource("Dashboard.Muted") : contrast;
	}

	private static SolidColorBrush Brush(string value)
		=> new((Color)ColorConverter.ConvertFromString(value));
}
