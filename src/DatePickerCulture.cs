/*
 * Attached property that, when set on a DatePicker, switches the picker's WPF Language to the
 * date-presentation culture for a normalized language code and re-formats any already selected
 * date in that culture. It also pushes that Language onto the Calendar inside the template's
 * popup. The change handler hooks the picker's CalendarOpened and the popup's Opened events,
 * removing each handler before adding it so repeated changes leave one subscription. Both events
 * apply the calendar language at once and again at Loaded priority, because the Calendar may only
 * appear after the popup opens. Setting the property on anything other than a DatePicker does
 * nothing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace RetailManager.Desktop;

/// <summary>
/// Applies the selected display culture to DatePicker text and calendar popup.
/// </summary>
public static class DatePickerCulture
{
    /// <summary>
    /// Defaults to null; WPF runs LanguageCodeChanged only when the stored value actually changes,
    /// so setting the same code again does not re-apply anything.
    /// </summary>
    public static readonly DependencyProperty LanguageCodeProperty =
        DependencyProperty.RegisterAttached(
            "LanguageCode",
            typeof(string),
            typeof(DatePickerCulture),
            new PropertyMetadata(null, LanguageCodeChanged));

    /// <summary>
    /// Returns "en" when nothing is set; the change handler reads args.NewValue rather than this
    /// getter.
    /// </summary>
    public static string GetLanguageCode(DependencyObject element) =>
        element.GetValue(LanguageCodeProperty)?.ToString() ?? "en";

    public static void SetLanguageCode(DependencyObject element, string value) =>
        element.SetValue(LanguageCodeProperty, value);

    private static void LanguageCodeChanged(
        DependencyObject element,
        DependencyPropertyChangedEventArgs args)
    {
        if (element is not DatePicker picker)
        {
            return;
        }

        var code = Localization.NormalizeLanguage(args.NewValue?.ToString());
        // Captured before the culture switch and written back below, so the selection and its text
        // carry over to the new culture.
        var previous = picker.SelectedDate;
        // WPF resolves the visual culture from picker.Language, so set that property directly.
        picker.SetCurrentValue(
            FrameworkElement.LanguageProperty,
            XmlLanguage.GetLanguage(Localization.DatePresentationLanguage(code)));
        // Unsubscribing first keeps exactly one CalendarOpened handler however often the code
        // changes.
        picker.CalendarOpened -= CalendarOpened;
        picker.CalendarOpened += CalendarOpened;
        picker.SetCurrentValue(
            DatePicker.SelectedDateFormatProperty,
            DatePickerFormat.Short);
        // The template owns the actual calendar popup. Wire it here, and again whenever it opens.
        picker.ApplyTemplate();
        // Does nothing when the template has no Popup named PART_Popup; ApplyCalendarLanguage can
        // still find PART_Calendar on its own.
        WirePopup(picker);
        ApplyCalendarLanguage(picker);
        // With no selected date there is no text to re-format, so the method stops here.
        if (!previous.HasValue)
        {
            return;
        }

        picker.SetCurrentValue(DatePicker.SelectedDateProperty, previous);
        // The text is set explicitly from FormatShortDate in the new code rather than left to the
        // picker's own formatting.
        picker.SetCurrentValue(DatePicker.TextProperty,
            Localization.FormatShortDate(previous.Value, code));
    }

    private static void CalendarOpened(object? sender, RoutedEventArgs args)
    {
        if (sender is not DatePicker picker)
        {
            return;
        }

        // Direct popup culture response first, then one Loaded-priority pass for a newly materialized Calendar.
        ApplyCalendarLanguage(picker);
        // A second pass is queued at Loaded priority to reach a Calendar created while the popup
        // was opening.
        picker.Dispatcher.BeginInvoke(new Action(() => ApplyCalendarLanguage(picker)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static void WirePopup(DatePicker picker)
    {
        if (picker.Template?.FindName("PART_Popup", picker) is not Popup popup)
        {
            return;
        }

        popup.Opened -= PopupOpened;
        popup.Opened += PopupOpened;
    }

    private static void PopupOpened(object? sender, EventArgs args)
    {
        if (sender is not Popup popup)
        {
            return;
        }

        // The popup's TemplatedParent is the picker when the popup sits directly in its template;
        // otherwise the picker is looked up through the placement target's templated parent.
        var picker = popup.TemplatedParent as DatePicker ??
                     (popup.PlacementTarget as FrameworkElement)?.TemplatedParent as DatePicker;
        if (picker is null)
        {
            return;
        }

        ApplyCalendarLanguage(picker);
        picker.Dispatcher.BeginInvoke(new Action(() => ApplyCalendarLanguage(picker)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static void ApplyCalendarLanguage(DatePicker picker)
    {
        // Applying the template first makes sure the named parts exist before FindName is called.
        picker.ApplyTemplate();
        var popup = picker.Template?.FindName("PART_Popup", picker) as Popup;

        // WPF stores either the Calendar directly or a decorator containing it, depending on the style.
        var calendar = popup?.Child as System.Windows.Controls.Calendar ?? (popup?.Child as Border)?.Child as System.Windows.Controls.Calendar ??
            picker.Template?.FindName("PART_Calendar", picker) as System.Windows.Controls.Calendar;
        // The Calendar is searched for in three places in turn: the popup's child, a Calendar
        // inside a Border child, then PART_Calendar. If none is found, nothing is changed.
        if (calendar is null)
        {
            return;
        }

        // The date is saved so that the two-step nudge below ends on the month that was shown.
        var displayedDate = calendar.DisplayDate;
        calendar.SetValue(FrameworkElement.LanguageProperty, picker.Language);
        // Force the visible calendar to re-read culture-specific month and weekday names.
        calendar.SetCurrentValue(
            System.Windows.Controls.Calendar.DisplayDateProperty,
            displayedDate.AddMonths(
                displayedDate.Year == 9999 && displayedDate.Month == 12 ? -1 : 1));
        // Restoring the saved date completes the nudge. The step before goes forward one month,
        // except in December of year 9999, where AddMonths(1) would throw
        // ArgumentOutOfRangeException, so it goes back one month instead.
        calendar.SetCurrentValue(System.Windows.Controls.Calendar.DisplayDateProperty, displayedDate);
    }
}
