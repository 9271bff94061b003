using System.Windows;
using RetailManager.Desktop.Licensing;

namespace RetailManager.Desktop;

/// <summary>
/// Shown before the main window when the licence or trial state needs the user. Only Continue
/// gives a dialog result of true, and only while the decision lets the user in.
/// </summary>
public partial class LicensingWindow : Window
{
    private readonly LicensingViewModel viewModel;
    private readonly string themeMode;
    private readonly string accentColor;
    private readonly Func<Window, string, string, bool> backup;

    public LicensingWindow(LicensingViewModel viewModel, string themeMode, string accentColor, Func<Window, string, string, bool> backup)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        this.themeMode = themeMode;
        this.accentColor = accentColor;
        this.backup = backup;
        DataContext = viewModel;
        LicenseView.Show(viewModel);
        GeneralSettingsTheme.SetMode(this, themeMode);
        GeneralSettingsTheme.SetAccent(this, accentColor);
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
        => viewModel.SetFeedback(backup(this, themeMode, accentColor) ? "BackupSucceeded" : "BackupFailed");

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel.CanContinue) DialogResult = true;
    }
}
