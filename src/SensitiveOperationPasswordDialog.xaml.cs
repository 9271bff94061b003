/*
 * Guards sensitive operations behind the store password. When no password is configured, the
 * authorization helpers return true without checking or showing anything. Otherwise they either
 * verify a given password or show the modal dialog, whose true result means the password matched.
 * The dialog receives its verifier as a delegate, so it can be built from the main view model or
 * from a bare verification function with explicit theme and direction.
 */
using System.Windows;

namespace RetailManager.Desktop;

public static class SensitiveOperationAuthorization
{
    public static bool IsAuthorized(MainViewModel viewModel, string password)
    {
        if (!viewModel.IsPasswordProtectionEnabled) return true;
        return viewModel.VerifyPassword(password ?? "");
    }

    public static bool Request(
        MainViewModel viewModel, SensitiveOperation operation, Window? owner = null)
    {
        if (!viewModel.IsPasswordProtectionEnabled) return true;
        var dialog = new SensitiveOperationPasswordDialog(viewModel, operation);
        // WPF rejects an owner window that has not been shown, so the owner is attached only when
        // visible; otherwise the dialog opens unowned.
        if (owner?.IsVisible == true) dialog.Owner = owner;
        return dialog.ShowDialog() == true;
    }

    public static bool Request(
        bool passwordConfigured,
        Func<string, bool> verifyPassword,
        SensitiveOperation operation,
        Window? owner,
        string themeMode, string accentColor)
    {
        if (!passwordConfigured) return true;
        // Without a view model, the direction comes from the current language: Arabic reads right
        // to left.
        var flow = Localization.CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var dialog = new SensitiveOperationPasswordDialog(
            verifyPassword, flow, themeMode, accentColor, operation);
        if (owner?.IsVisible == true) dialog.Owner = owner;
        return dialog.ShowDialog() == true;
    }
}

public partial class SensitiveOperationPasswordDialog : Window
{
    private sealed record AuthorizationPresentation(FlowDirection FlowDirection);
    private readonly Func<string, bool> verifyPassword;
    private int failedAttempts;

    public SensitiveOperationPasswordDialog(
        MainViewModel viewModel,
        SensitiveOperation operation)
        : this(viewModel.VerifyPassword, viewModel.FlowDirection,
            viewModel.ThemeMode, viewModel.AccentColor, operation)
    {
    }

    public SensitiveOperationPasswordDialog(
        Func<string, bool> verifyPassword,
        FlowDirection flowDirection,
        string themeMode, string accentColor,
        SensitiveOperation operation)
    {
        InitializeComponent();
        // The bindings need only the flow direction, so the data context is a small record holding
        // it rather than a view model.
        DataContext = new AuthorizationPresentation(flowDirection);
        this.verifyPassword = verifyPassword;
        GeneralSettingsTheme.SetMode(this, themeMode);
        GeneralSettingsTheme.SetAccent(this, accentColor);
        Description.Text = Localization.T(operation switch
        {
            SensitiveOperation.Reset => "SensitiveResetNote",
            SensitiveOperation.Restore => "SensitiveRestoreNote",
            SensitiveOperation.RecoveryBackup => "BackupAuthorization",
            _ => "SensitiveImportNote"
        });
        Loaded += (_, _) => PasswordBox.Focus();
    }

    async void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (verifyPassword(PasswordBox.Password))
        {
            DialogResult = true;
            return;
        }
        failedAttempts++;
        PasswordBox.Clear();
        Validation.Text = Localization.T("IncorrectPassword");
        // From the third failure on, the whole window is disabled for a growing pause. The pause
        // is 300 ms after the third failure and 600 ms after the fourth, capped at 1500 ms from
        // the seventh.
        if (failedAttempts >= 3)
        {
            IsEnabled = false;
            await Task.Delay(TimeSpan.FromMilliseconds(
                Math.Min(1500, 300 * (failedAttempts - 2))));
            IsEnabled = true;
            PasswordBox.Focus();
        }
    }
}
