/*
 * Shows counts from a product import preview and lets the user choose how existing products are
 * handled. Each button stores its mode and closes the dialog with true. Closing it any other way
 * leaves Mode at its default value and DialogResult not true.
 */
using System.Windows;

namespace RetailManager.Desktop;

public partial class ProductTransferPreviewDialog : Window
{
    public ProductImportConflictMode Mode { get; private set; }
    public ProductTransferPreviewDialog(ProductImportPreview preview, MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = preview;
        FlowDirection = viewModel.FlowDirection;
        ProductsTheme.SetMode(this, viewModel.ThemeMode);
        ProductsTheme.SetAccent(this, viewModel.AccentColor);
        Summary.Text = $"{preview.TotalProducts} · {Localization.T("New")}: {preview.NewProducts} · {Localization.T("Existing")}: {preview.ExistingProducts} · {Localization.T("CategoriesToCreate")}: {preview.CategoriesToCreate}";
    }
    /// <summary>
    /// Mode is set before DialogResult because setting DialogResult closes the window.
    /// </summary>
    private void Skip_Click(object sender, RoutedEventArgs e) { Mode = ProductImportConflictMode.SkipExisting; DialogResult = true; }
    private void Update_Click(object sender, RoutedEventArgs e) { Mode = ProductImportConflictMode.UpdateExisting; DialogResult = true; }
}
