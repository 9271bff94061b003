/*
 * Choice window for deleting business data; both buttons close it with DialogResult true, and
 * CreateBackupFirst tells the caller which button was chosen.
 */
using System.Windows;

namespace RetailManager.Desktop;

public partial class DeleteBusinessDataDialog : Window
{
    /// <summary>
    /// Stays false when the window closes any other way.
    /// </summary>
    public bool CreateBackupFirst { get; private set; }

    public DeleteBusinessDataDialog(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        GeneralSettingsTheme.SetMode(this, viewModel.ThemeMode);
        GeneralSettingsTheme.SetAccent(this, viewModel.AccentColor);
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        CreateBackupFirst = true;
        DialogResult = true;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        CreateBackupFirst = false;
        DialogResult = true;
    }
}
