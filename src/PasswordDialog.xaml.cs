/*
 * Collects a current and/or new password for one of three modes and only reports success; the
 * caller reads CurrentPassword and NewPassword after the dialog returns true. The constructor
 * themes the window, picks localized texts and hides the fields a mode does not use. Submit_Click
 * then checks the new-password rules before closing.
 */
using System.Windows;
using System.Windows.Controls;

namespace RetailManager.Desktop;

public partial class PasswordDialog : Window
{
    /// <summary>
    /// Set once in the constructor; it decides both which fields are shown and which checks
    /// Submit_Click runs.
    /// </summary>
    private readonly PasswordDialogMode mode;
    public string CurrentPassword => CurrentBox.Password;
    public string NewPassword => NewBox.Password;
    public PasswordDialog(PasswordDialogMode mode, MainViewModel viewModel)
    {
        InitializeComponent();
        this.mode = mode;
        DataContext = viewModel;
        GeneralSettingsTheme.SetMode(this, viewModel.ThemeMode);
        GeneralSettingsTheme.SetAccent(this, viewModel.AccentColor);
        // Nested conditional: Change is tested first, then Enable, and any other mode gets the
        // Disable text.
        Heading.Text = mode == PasswordDialogMode.Change
            ? Localization.T("ChangePassword")
            : mode == PasswordDialogMode.Enable ? Localization.T("SettingsEnableLock") : Localization.T("DisablePassword");
        Description.Text = mode == PasswordDialogMode.Change
            ? Localization.T("ChangePasswordNote")
            : mode == PasswordDialogMode.Enable ? viewModel.PasswordSetupNote : Localization.T("DisablePasswordNote");
        Submit.Content = Heading.Text;
        // Enable sets a first password, so only Change and Disable ask for the current one.
        bool needsCurrentPassword = mode is PasswordDialogMode.Change or PasswordDialogMode.Disable;
        CurrentLabel.Visibility = CurrentBox.Visibility = needsCurrentPassword ? Visibility.Visible : Visibility.Collapsed;
        if (mode == PasswordDialogMode.Disable)
        {
            NewBox.Visibility = ConfirmLabel.Visibility = ConfirmBox.Visibility = Visibility.Collapsed;
        }
    }

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Disable has no new password, so both checks are skipped and a click closes with true
        // straight away.
        if (mode != PasswordDialogMode.Disable && !PasswordProtection.IsValidNewPassword(NewBox.Password))
        {
            Validation.Text = string.Format(Localization.T("PasswordMinimum"), PasswordProtection.MinimumLength);
            return;
        }
        if (mode != PasswordDialogMode.Disable && NewBox.Password != ConfirmBox.Password)
        {
            Validation.Text = Localization.T("PasswordMismatch");
            return;
        }
        DialogResult = true;
    }
}
