using System.Windows;
using System.Windows.Controls;

namespace RetailManager.Desktop;

/// <summary>
/// Says what a reset removes and what remains; a full reset also needs the typed phrase. A dialog
/// result of true confirms.
/// </summary>
public partial class ResetConfirmationDialog : Window
{
    // Fixed text like the deletion phrase, so users of every language type the same characters.
    private const string RequiredPhrase = "RESET";

    public ResetConfirmationDialog(MainViewModel viewModel, ResetScope scope, bool hasUnsavedSalesChanges)
    {
        InitializeComponent();
        DataContext = viewModel;
        GeneralSettingsTheme.SetMode(this, viewModel.ThemeMode);
        GeneralSettingsTheme.SetAccent(this, viewModel.AccentColor);
        var prefix = scope == ResetScope.Full ? "FullReset" : "Reset" + scope;
        RemoveText.Text = Localization.T(prefix + "Remove");
        RemainText.Text = Localization.T(prefix + "Remain");
        Confirm.Content = Localization.T(scope == ResetScope.Full ? "FullDataReset" : "Reset" + scope);
        // An expenses reset leaves the sales day alone; every other scope reloads it.
        UnsavedWarning.Visibility = hasUnsavedSalesChanges && scope != ResetScope.Expenses ? Visibility.Visible : Visibility.Collapsed;
        PhrasePanel.Visibility = scope == ResetScope.Full ? Visibility.Visible : Visibility.Collapsed;
        Confirm.IsEnabled = scope != ResetScope.Full;
    }

    private void Phrase_TextChanged(object sender, TextChangedEventArgs e) =>
        Confirm.IsEnabled = Phrase.Text.Equals(RequiredPhrase, StringComparison.Ordinal);

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
