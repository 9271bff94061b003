/*
 * Final confirmation window that keeps deletion blocked until the typed text exactly matches a
 * required phrase, then closes with DialogResult true. The backupHistory flag picks the phrase and
 * the localized title, heading, instruction and button text.
 */
using System.Windows;
using System.Windows.Controls;

namespace RetailManager.Desktop;

public partial class DeleteBusinessDataConfirmationDialog : Window
{
    private readonly string requiredPhrase;

    public DeleteBusinessDataConfirmationDialog(MainViewModel viewModel, bool backupHistory = false)
    {
        InitializeComponent();
        DataContext = viewModel;
        GeneralSettingsTheme.SetMode(this, viewModel.ThemeMode);
        GeneralSettingsTheme.SetAccent(this, viewModel.AccentColor);
        requiredPhrase = backupHistory ? "DELETE BACKUPS" : "DELETE";
        Title = Localization.T(backupHistory ? "DeleteBackupHistory" : "DeleteAllBusinessData");
        Heading.Text = Localization.T(backupHistory ? "DeleteBackupHistory" : "DeleteDataFinalConfirmation");
        Instruction.Text = Localization.T(backupHistory ? "DeleteBackupHistoryTypePhrase" : "DeleteDataTypePhrase");
        Delete.Content = Localization.T(backupHistory ? "DeleteBackupHistory" : "DeleteAllBusinessData");
    }

    /// <summary>
    /// The comparison is ordinal, so case and spacing must match exactly: "delete" or "DELETE "
    /// leaves the button disabled.
    /// </summary>
    private void Phrase_TextChanged(object sender, TextChangedEventArgs e) =>
        Delete.IsEnabled = Phrase.Text.Equals(requiredPhrase, System.StringComparison.Ordinal);

    private void Delete_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
