/*
 * Clicks are forwarded to a stored LicensingViewModel that is also the data context. Configure
 * builds that model from a workflow, while Show takes one already built so a host window can share
 * it with this control. Copying, activation and import all act on the stored model.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RetailManager.Desktop.Licensing;

namespace RetailManager.Desktop;

/// <summary>
/// Licence status and actions over a LicensingViewModel: the Settings tab and the start-up
/// licensing window both show it. Until a view model is set every call does nothing.
/// </summary>
public partial class LicensingSettingsView : UserControl
{
    private LicensingViewModel? viewModel;

    public LicensingSettingsView()
    {
        InitializeComponent();
    }

    public void Configure(ILicenseWorkflow workflow) => Show(new LicensingViewModel(workflow));

    internal void Show(LicensingViewModel model)
    {
        viewModel = model;
        DataContext = model;
    }

    public void Refresh() => viewModel?.Refresh();

    public void RefreshPresentation() => viewModel?.RefreshPresentation();

    private void CopyDeviceCode_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel is null) return;
        Clipboard.SetText(viewModel.DeviceCode);
        viewModel.SetFeedback("DeviceCodeCopied");
    }

    private void ShowActivation_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel is not null) viewModel.ActivationVisible = true;
    }

    private void TryAgain_Click(object sender, RoutedEventArgs e) => Refresh();

    private void Activate_Click(object sender, RoutedEventArgs e) => viewModel?.Activate();

    private void ImportLicenseFile_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel is null) return;
        var dialog = new OpenFileDialog();
        // A cancelled or closed file dialog returns false, so the view model is left untouched.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Surrounding whitespace, such as a trailing newline in the file, is trimmed before
            // the text is handed over as the token.
            viewModel.SetImportedToken(File.ReadAllText(dialog.FileName).Trim());
        }
        catch (Exception)
        {
            // Any exception, from reading the file or from SetImportedToken, ends as this feedback
            // key instead of escaping the click handler.
            viewModel.SetFeedback("LicenseImportFailure");
        }
    }
}
