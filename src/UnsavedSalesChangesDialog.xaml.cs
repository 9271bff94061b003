/*
 * Asks whether unsaved sales changes should be saved, discarded or kept by cancelling. The choice
 * is kept in Choice for the caller to read after ShowDialog returns.
 */
using System.Windows;


namespace RetailManager.Desktop;

public partial class UnsavedSalesChangesDialog : Window
{
    /// <summary>
    /// Starts as Cancel, so closing the window without a button leaves Cancel.
    /// </summary>
    public UnsavedSalesChangesChoice Choice { get; private set; } = UnsavedSalesChangesChoice.Cancel;

    public UnsavedSalesChangesDialog(MainViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;

        // Setting the mode themes the dialog's background and text through GeneralSettingsTheme.
        GeneralSettingsTheme.SetMode(this, viewModel.ThemeMode);
        GeneralSettingsTheme.SetAccent(this, viewModel.AccentColor);

        // The localised message is expected to have a placeholder for the long-format sales date.
        MessageText.Text =
            string.Format(
                Localization.T("UnsavedSalesChangesMessage"),
                Localization.FormatLongDateDisplay(viewModel.SalesDate, viewModel.Settings.Language));
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedSalesChangesChoice.SaveAndContinue;
        // Setting DialogResult closes the dialog; true tells the caller to read Choice and go on.
        DialogResult = true;
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedSalesChangesChoice.DiscardChanges;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedSalesChangesChoice.Cancel;
        DialogResult = false;
    }
}
