/*
 * Draws a sales donut chart. ItemsSource and the brush properties redraw the control when they
 * change. When the source raises collection notifications, the chart subscribes to them and
 * redraws on each change, and it moves that subscription whenever ItemsSource is replaced.
 * OnRender keeps the CategorySummary items with positive sales. With no sales it draws a plain
 * ring, with one category a full ring, and otherwise one segment per category made by DrawSegment.
 * It then writes the total in the middle.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RetailManager.Desktop;

/// <summary>Draws a ring with one segment per category, sized by its share of sales,
/// and the sales total in the centre.</summary>
public sealed class DashboardDonutChart : FrameworkElement
{
	/// <summary>
	/// The change callback moves the collection subscription; AffectsRender alone would not notice
	/// items added to or removed from the same collection.
	/// </summary>
	public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
		nameof(ItemsSource), typeof(IEnumerable), typeof(DashboardDonutChart),
		new FrameworkPropertyMetadata(null,
			FrameworkPropertyMetadataOptions.AffectsRender,
			ItemsSourceChanged));

	public static readonly DependencyProperty CurrencySymbolProperty = DependencyProperty.Register(
		nameof(CurrencySymbol), typeof(string), typeof(DashboardDonutChart),
		new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty CenterTextBrushProperty = BrushProperty(
		nameof(CenterTextBrush), new SolidColorBrush(Color.FromRgb(16, 42, 76)));
	public static readonly DependencyProperty EmptyRingBrushProperty = BrushProperty(
		nameof(EmptyRingBrush), new SolidColorBrush(Color.FromRgb(226, 232, 240)));
	public static readonly DependencyProperty SeparatorBrushProperty = BrushProperty(
		nameof(SeparatorBrush), Brushes.White);

	/// <summary>
	/// The collection currently subscribed to, kept so its handler can be removed when ItemsSource
	/// changes.
	/// </summary>
	private INotifyCollectionChanged? observedCollection;

	/// <summary>
	/// Fixed left-to-right so a right-to-left layout does not mirror the segment angles.
	/// </summary>
	public DashboardDonutChart() => FlowDirection = FlowDirection.LeftToRight;

	private static DependencyProperty BrushProperty(string name, Brush defaultValue)
		=> DependencyProperty.Register(name, typeof(Brush), typeof(DashboardDonutChart),
			new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));

	public IEnumerable? ItemsSource
	{
		get => (IEnumerable?)GetValue(ItemsSourceProperty);
		set => SetValue(ItemsSourceProperty, value);
	}
	public string CurrencySymbol { get => (string)GetValue(CurrencySymbolProperty); set => SetValue(CurrencySymbolProperty, value); }
	public Brush CenterTextBrush { get => (Brush)GetValue(CenterTextBrushProperty); set => SetValue(CenterTextBrushProperty, value); }
	public Brush EmptyRingBrush { get => (Brush)GetValue(EmptyRingBrushProperty); set => SetValue(EmptyRingBrushProperty, value); }
	public Brush SeparatorBrush { get => (Brush)GetValue(SeparatorBrushProperty); set => SetValue(SeparatorBrushProperty, value); }

	private static void ItemsSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
	{
		var chart = (DashboardDonutChart)sender;
		// Removing the old handler first stops a replaced collection from still triggering redraws
		// and keeping the chart alive.
		if (chart.observedCollection is not null) chart.observedCollection.CollectionChanged -= chart.CollectionChanged;
		chart.observedCollection = args.NewValue as INotifyCollectionChanged;
		if (chart.observedCollection is not null) chart.observedCollection.CollectionChanged += chart.CollectionChanged;
		chart.InvalidateVisual();
	}

	private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
		=> InvalidateVisual();

	protected override void OnRender(DrawingContext drawingContext)
	{
		base.OnRender(drawingContext);
		// Items of other types are skipped. Zero or negative sales are dropped so no segment gets
		// an empty or negative sweep.
		var data = (ItemsSource?.OfType<CategorySummary>() ?? [])
			.Where(item => item.Sales > 0m)
			.ToList();
		var total = data.Sum(item => item.Sales);
		// Leaves a 10-pixel margin. For example, 200×160 gives side 150, outer radius 75, inner
		// radius 42.75 and a ring 32.25 wide.
		var side = Math.Max(0.0, Math.Min(ActualWidth, ActualHeight) - 10.0);
		var center = new Point(ActualWidth / 2, ActualHeight / 2);
		var outer = side / 2;
		var inner = outer * 0.57;
		// A control with no size draws nothing, not even the total.
		if (outer <= 0) return;

		if (total <= 0m)
		{
			// A stroke centred on the middle radius and as wide as the ring covers inner to outer.
			// The width is at least 8 so the ring is still visible when small.
			drawingContext.DrawEllipse(null, new Pen(EmptyRingBrush, Math.Max(8, outer - inner)), center, (outer + inner) / 2, (outer + inner) / 2);
		}
		else if (data.Count == 1)
		{
			// A complete ring cannot be produced by adding two 180-degree arcs.
			drawingContext.DrawEllipse(null, new Pen(DashboardCategoryBrushConverter.ForCategory(data[0].CategoryId), outer - inner),
				center, (outer + inner) / 2, (outer + inner) / 2);
		}
		else
		{
			// -90 degrees is the top, because WPF's y axis points down, and segments then run
			// clockwise.
			var start = -90.0;
			for (int index = 0; index < data.Count; index++)
			{
				// Each sweep is the category's share of 360. For example, sales of 300 and 100 out
				// of 400 give 270 and 90 degrees.
				var sweep = (double)(data[index].Sales / total) * 360.0;
				DrawSegment(drawingContext, center, inner, outer, start, sweep,
					DashboardCategoryBrushConverter.ForCategory(data[index].CategoryId), SeparatorBrush);
				start += sweep;
			}
		}

		var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
		var text = new FormattedText($"{total:N2} {CurrencySymbol}",
			CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
			new Typeface("Segoe UI Semibold"), Math.Max(11, side * 0.075), CenterTextBrush, pixelsPerDip);
		// Centred horizontally, with the bottom of the text on the centre point, so it sits just
		// above the middle.
		drawingContext.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height));
	}

	/// <summary>
	/// Builds one closed ring segment: an arc along the outer edge, a line inward, and an arc back
	/// along the inner edge. The figure closes to the start.
	/// </summary>
	private static void DrawSegment(DrawingContext context, Point center,
		double inner, double outer, double startDegrees, double sweepDegrees,
		Brush fill, Brush separator)
	{
		Point At(double radius, double degrees)
		{
			var radians = degrees * Math.PI / 180.0;
			return new Point(center.X + Math.Cos(radians) * radius,
				center.Y + Math.Sin(radians) * radius);
		}

		// An arc whose start and end points are the same draws nothing, so the sweep is capped
		// just below a full circle.
		var end = startDegrees + Math.Min(359.999, sweepDegrees);
		var geometry = new StreamGeometry();
		using (var geometryContext = geometry.Open())
		{
			geometryContext.BeginFigure(At(outer, startDegrees), isFilled: true, isClosed: true);
			// The large-arc flag must be set past 180 degrees, or WPF draws the shorter arc
			// between the same two points.
			geometryContext.ArcTo(At(outer, end), new Size(outer, outer), 0, sweepDegrees > 180,
				SweepDirection.Clockwise, true, false);
			geometryContext.LineTo(At(inner, end), true, false);
			geometryContext.ArcTo(At(inner, startDegrees), new Size(inner, inner), 0, sweepDegrees > 180,
				SweepDirection.Counterclockwise, true, false);
		}
		geometry.Freeze();
		// The 1.4-pixel separator stroke draws the thin gaps between neighbouring segments.
		context.DrawGeometry(fill, new Pen(separator, 1.4), geometry);
	}
}
