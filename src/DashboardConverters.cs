/*
 * WPF value converters for the dashboard. They pick a category colour, format dates, flag negative
 * amounts and mark the selected category filter. The category brush converter hashes the category
 * id to a fixed palette slot, and the donut chart calls the same method, so each category gets the
 * same colour everywhere it appears.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RetailManager.Desktop;

public sealed class DashboardCategoryBrushConverter : IValueConverter
{
	// Blue, teal, green, amber, orange, violet, red, gray.
	private static readonly Brush[] Palette = [
		BrushFrom("#087BE0"), BrushFrom("#14A6B4"), BrushFrom("#12A957"), BrushFrom("#F1B408"),
		BrushFrom("#F18413"), BrushFrom("#7A3BD1"), BrushFrom("#E73C68"), BrushFrom("#9AA4B2")
	];
	/// <summary>
	/// Frozen brushes cannot be changed, so the shared static instances can be used from any
	/// element or thread.
	/// </summary>
	private static Brush BrushFrom(string value)
	{
		var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
		brush.Freeze();
		return brush;
	}

	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> ForCategory(value?.ToString());

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> Binding.DoNothing;

	/// <summary>
	/// A null id hashes like an empty string, so all such categories share one colour.
	/// </summary>
	internal static Brush ForCategory(string? categoryId)
		=> Palette[StableIndex(categoryId) % Palette.Length];

	/// <summary>
	/// Unlike string.GetHashCode, which .NET randomizes per process, this hash gives the same index
	/// on every run, so colours stay the same between sessions.
	/// </summary>
	private static int StableIndex(string? value)
	{
		unchecked
		{
			uint hash = 2166136261;
			foreach (char character in value ?? string.Empty)
			{
				hash ^= character;
				hash *= 16777619;
			}
			// Clearing the sign bit keeps the result non-negative, so the modulo in ForCategory
			// gives a valid index from 0 to 7.
			return (int)(hash & int.MaxValue);
		}
	}
}

public sealed class DashboardDateConverter : IValueConverter, IMultiValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> value is DateTime date ? Localization.FormatLongDateDisplay(date) : "";

	/// <summary>
	/// The optional second value is passed to the formatter as text; empty input or a non-date
	/// first value shows an empty string.
	/// </summary>
	public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
		=> values.Length == 0 || values[0] is not DateTime date ? ""
			: Localization.FormatLongDateDisplay(date, values.Length > 1 ? values[1]?.ToString() : null);

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> Binding.DoNothing;

	/// <summary>
	/// Returns one DoNothing per target, so no bound source is updated.
	/// </summary>
	public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
		=> targetTypes.Select(_ => Binding.DoNothing).ToArray();
}

public sealed class NegativeNumberConverter : IValueConverter
{
	/// <summary>
	/// Only decimal values can be negative here; any other type gives false.
	/// </summary>
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> value is decimal number && number < 0m;

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> Binding.DoNothing;
}

public sealed class CategorySelectionConverter : IMultiValueConverter
{
	/// <summary>
	/// The comparison is ordinal, and a null selected id is compared as an empty string.
	/// </summary>
	public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
		=> values.Length >= 2
			&& values[0] is SalesCategoryFilter option
			&& string.Equals(option.Id, values[1]?.ToString() ?? "", StringComparison.Ordinal);

	public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
		=> throw new NotSupportedException();
}
