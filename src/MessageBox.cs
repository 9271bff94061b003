/*
 * Replaces the system message box with StyledMessageBox when a WPF application is running. It owns
 * the box to the active window, or otherwise to the main window.
 */
using System.Windows;

namespace RetailManager.Desktop;

public static class MessageBox
{
    public static MessageBoxResult Show(string message)
        => Show(message, Localization.T("AppName"), MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string message, string title)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(
        string message,
        string title,
        MessageBoxButton buttons,
        MessageBoxImage icon)
    {
        if (Application.Current is null)
            return System.Windows.MessageBox.Show(message, title, buttons, icon);

        var messageBox = new StyledMessageBox(message, title, buttons, icon);

        // StyledMessageBox windows are skipped, so a box opened from another box is owned by the
        // window behind it.
        var owner = Application.Current.Windows
            .Cast<Window>()
            .FirstOrDefault(window => window.IsActive && window is not StyledMessageBox)
            ?? Application.Current.MainWindow;

        // The owner is only set when that window is visible.
        if (owner is not null && owner.IsVisible)
            messageBox.Owner = owner;

        messageBox.ShowDialog();
        return messageBox.Result;
    }
}
