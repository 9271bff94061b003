/*
 * Shows a themed message box that replaces the system one. The constructor sets the direction from
 * the current language, picks an icon glyph, labels the four buttons in Arabic, Russian or
 * English, and shows only those that the MessageBoxButton value asks for. Each button click
 * records its MessageBoxResult and closes the window with DialogResult true, so callers read
 * Result to learn which button was chosen.
 */
using System.Windows;
using System.Windows.Input;

namespace RetailManager.Desktop;

public partial class StyledMessageBox
{
    /// <summary>
    /// Stays Cancel when the window is closed without any button, for example by Escape or the
    /// close command.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

    public StyledMessageBox(string message, string title)
        : this(message, title, MessageBoxButton.OK, MessageBoxImage.None)
    {
    }

    public StyledMessageBox(string message, string title,
        MessageBoxButton buttons, MessageBoxImage icon)
    {
        InitializeComponent();
        FlowDirection = Localization.CurrentLanguage == "ar"
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        TitleText.Text = title;
        MessageText.Text = message;
        // Hand and Exclamation share values with Error and Warning and get the same glyphs; None
        // and Information fall through to "i".
        IconText.Text = icon switch
        {
            MessageBoxImage.Error   => "×",
            MessageBoxImage.Warning => "!",
            MessageBoxImage.Question => "?",
            _ => "i"
        };

        // Labels are in the order OK, Yes, No, Cancel; any language other than "ar" or "ru" gets
        // English.
        string[] labels = Localization.CurrentLanguage switch
        {
            "ar" => new[] { "موافق", "نعم", "لا", "إلغاء" },
            "ru" => new[] { "ОК", "Да", "Нет", "Отмена" },
            _ => new[] { "OK", "Yes", "No", "Cancel" }
        };
        OkButton.Content = labels[0];
        YesButton.Content = labels[1];
        NoButton.Content = labels[2];
        CancelButton.Content = labels[3];

        // For example, OK shows only OkButton, while YesNoCancel shows Yes, No and Cancel.
        OkButton.Visibility = buttons is MessageBoxButton.OK or MessageBoxButton.OKCancel
            ? Visibility.Visible : Visibility.Collapsed;
        YesButton.Visibility = buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
            ? Visibility.Visible : Visibility.Collapsed;
        NoButton.Visibility = buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
            ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = buttons is MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down, so the state is checked first.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Finish(MessageBoxResult result)
    {
        Result = result;
        // Setting DialogResult closes a window opened with ShowDialog; it is always true, so the
        // choice lives only in Result.
        DialogResult = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
        => Finish(MessageBoxResult.OK);

    private void Yes_Click(object sender, RoutedEventArgs e)
        => Finish(MessageBoxResult.Yes);

    private void No_Click(object sender, RoutedEventArgs e)
        => Finish(MessageBoxResult.No);

    private void Cancel_Click(object sender, RoutedEventArgs e)
        => Finish(MessageBoxResult.Cancel);
}
