/*
 * Shows an import preview and returns the user's conflict choice. The preview is the binding
 * source, and the summary joins total, new, existing and conflict counts with localized labels.
 * Either button sets Mode and closes with a true result; any other close leaves the result not
 * true, so the caller stops.
 */
using System.Windows;

namespace RetailManager.Desktop;

public partial class CategoryTransferPreviewDialog : Window
{
    public CategoryImportConflictMode Mode { get; private set; }
    public CategoryTransferPreviewDialog(CategoryImportPreview preview, MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = preview;
        FlowDirection = viewModel.FlowDirection;
        ProductsTheme.SetMode(this, viewModel.ThemeMode);
        ProductsTheme.SetAccent(this, viewModel.AccentColor);
        Summary.Text = $"{preview.TotalCategories} · {Localization.T("New")}: {preview.NewCategories} · {Localization.T("Existing")}: {preview.ExistingCategories} · {Localization.T("Conflict")}: {preview.ConflictCategories}";
    }
    private void Skip_Click(object sender, RoutedEventArgs e) { Mode = CategoryImportConflictMode.SkipExisting; DialogResult = true; }
    private void Update_Click(object sender, RoutedEventArgs e) { Mode = CategoryImportConflictMode.UpdateExisting; DialogResult = true; }
}
