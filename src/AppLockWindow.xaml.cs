/*
 * Modal password lock for the business window. A correct password closes it with DialogResult
 * true; closing it any other way shuts down the whole app.
 */
using System.Windows;

namespace RetailManager.Desktop;

public partial class AppLockWindow : Window
{
    private readonly Func<string, bool> verify;
    /// <summary>
    /// Counts failures over the window's lifetime and is never reset.
    /// </summary>
    private int failedAttempts;
    private bool unlocked;

    public AppLockWindow(MainViewModel viewModel, Func<string, bool> verify)
    {
        InitializeComponent();
        DataContext = viewModel;
        this.verify = verify;
        GeneralSettingsTheme.SetMode(this, viewModel.ThemeMode);
        GeneralSettingsTheme.SetAccent(this, viewModel.AccentColor);
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        if (verify(PasswordBox.Password))
        {
            unlocked = true;
            DialogResult = true;
            return;
        }
        failedAttempts++;
        PasswordBox.Clear();
        Validation.Text = Localization.T("IncorrectPassword");
        if (failedAttempts >= 3)
        {
            IsEnabled = false;
            // The delay grows by 300 ms per failure after the second, capped at 1500 ms: the third
            // failure waits 300 ms, the fourth 600 ms, and the seventh onward 1500 ms.
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(1500, 300 * (failedAttempts - 2))));
            IsEnabled = true;
            PasswordBox.Focus();
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Setting DialogResult also closes the window, so unlocked tells that close apart from any
        // other.
        if (!unlocked) Application.Current.Shutdown();
    }
}
