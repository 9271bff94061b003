/*
 * Lists categories from the view model, filtered to active, archived or all, and lets the user
 * add, edit, archive, restore, delete, reorder, export and import them. The window is its own
 * binding source. Each change goes through the view model and is followed by Load, which rebuilds
 * the bound Categories collection using the current filter. Import reads a package, previews it so
 * the user can pick a conflict mode, requests authorization, and only then imports.
 */
using System.Windows;

namespace RetailManager.Desktop;

public partial class CategoryManagementWindow : Window
{
    private readonly MainViewModel viewModel;
    public System.Collections.ObjectModel.ObservableCollection<CategoryManagementItem> Categories { get; } = new();
    /// <summary>
    /// Arabic gives right-to-left layout; every other language gives left-to-right.
    /// </summary>
    public System.Windows.FlowDirection UiFlowDirection => Localization.CurrentLanguage == "ar" ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
    /// <summary>
    /// Arabic and Russian have their own labels; any other language falls back to English.
    /// </summary>
    public string MoveUpText => Localization.CurrentLanguage == "ar" ? "أعلى" : Localization.CurrentLanguage == "ru" ? "Вверх" : "Up";
    public string MoveDownText => Localization.CurrentLanguage == "ar" ? "أسفل" : Localization.CurrentLanguage == "ru" ? "Вниз" : "Down";
    /// <summary>
    /// Holds "Active", "Archived" or "All". The filter buttons set it before calling Load, so the
    /// chosen view survives every later reload.
    /// </summary>
    private string filter = "Active";
    public CategoryManagementWindow(MainViewModel viewModel)
    { InitializeComponent(); this.viewModel = viewModel; DataContext = this; Load(); }

    private void Load()
    {
        Categories.Clear();
        // With "All" every category passes. Otherwise a category passes only when Active equals
        // whether the filter is "Active", so "Archived" keeps the inactive ones. The collection is
        // cleared first so repeated loads never duplicate rows.
        foreach (Category category in viewModel.GetAllCategories().Where(category => filter == "All" || category.Active == (filter == "Active"))) Categories.Add(new CategoryManagementItem(category));
    }

    private void Active_Click(object sender, RoutedEventArgs e) { filter = "Active"; Load(); }
    private void Archived_Click(object sender, RoutedEventArgs e) { filter = "Archived"; Load(); }
    private void All_Click(object sender, RoutedEventArgs e) { filter = "All"; Load(); }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CategoryEditor { Owner = this };
        // The editor takes the main view model's theme mode and accent so it matches the rest of
        // the app.
        RetailManager.Desktop.ProductsTheme.SetMode(dialog, viewModel.ThemeMode);
        RetailManager.Desktop.ProductsTheme.SetAccent(dialog, viewModel.AccentColor);
        // A category is created only from a confirmed dialog with a result. An
        // InvalidOperationException from the view model becomes a warning, and the list is not
        // reloaded.
        if (dialog.ShowDialog() == true && dialog.Result is not null)
        {
            try { viewModel.CreateCategory(dialog.Result); Load(); }
            catch (InvalidOperationException exception) { MessageBox.Show(exception.Message, Localization.T("AppName"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // The suggested file name carries the current local time to the minute, so repeated
        // exports get distinct default names.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Selbetix Categories (*.selbetix-categories)|*.selbetix-categories",
            FileName = $"Selbetix_Categories_{DateTime.Now:yyyy-MM-dd_HH-mm}.selbetix-categories"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            viewModel.ExportCategories(dialog.FileName);
            MessageBox.Show(Localization.T("CategoriesExportCompleted"), Localization.T("CategoriesExportImport"));
        }
        catch
        {
            // Any exception from the export lands here and gets the same generic failure message.
            MessageBox.Show(Localization.T("CategoryTransferFailed"), Localization.T("CategoriesExportImport"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Selbetix Categories (*.selbetix-categories)|*.selbetix-categories"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The preview dialog returns the conflict mode. Cancelling it, or being refused
            // authorization, ends the import with nothing written.
            var package = viewModel.ReadCategoryTransfer(dialog.FileName);
            var preview = new CategoryTransferPreviewDialog(viewModel.PreviewCategoryTransfer(package), viewModel) { Owner = this };
            if (preview.ShowDialog() != true) return;
            if (!SensitiveOperationAuthorization.Request(viewModel, SensitiveOperation.Import, this)) return;
            viewModel.ImportCategoryTransfer(package, preview.Mode);
            Load();
            MessageBox.Show(Localization.T("CategoriesImportCompleted"), Localization.T("CategoriesExportImport"));
        }
        catch
        {
            MessageBox.Show(Localization.T("CategoryTransferFailed"), Localization.T("CategoriesExportImport"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their CategoryManagementItem in Tag; a click from any other sender is
        // ignored.
        if (sender is not FrameworkElement { Tag: CategoryManagementItem item }) return;
        var dialog = new CategoryEditor(item.Category) { Owner = this };
        RetailManager.Desktop.ProductsTheme.SetMode(dialog, viewModel.ThemeMode);
        RetailManager.Desktop.ProductsTheme.SetAccent(dialog, viewModel.AccentColor);
        if (dialog.ShowDialog() == true && dialog.Result is not null)
        {
            try { viewModel.UpdateCategory(dialog.Result); Load(); }
            catch (InvalidOperationException exception) { MessageBox.Show(exception.Message, Localization.T("AppName"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }

    private void Archive_Click(object sender, RoutedEventArgs e) { if (sender is FrameworkElement { Tag: CategoryManagementItem item }) { viewModel.ArchiveCategory(item.Id); Load(); } }
    private void Restore_Click(object sender, RoutedEventArgs e) { if (sender is FrameworkElement { Tag: CategoryManagementItem item }) { viewModel.RestoreCategory(item.Id); Load(); } }
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CategoryManagementItem item }) return;
        // Deletion is blocked up front when the view model refuses it. Otherwise it needs an
        // explicit Yes.
        if (!viewModel.CanDeleteCategory(item.Id)) { MessageBox.Show(Localization.T("CategoryDeleteBlocked"), Localization.T("AppName"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (MessageBox.Show(Localization.T("CategoryDeleteConfirm"), Localization.T("AppName"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            viewModel.DeleteCategory(item.Id);
            Load();
        }
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(sender, -1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(sender, 1);
    private void Move(object sender, int delta)
    {
        if (sender is not FrameworkElement { Tag: CategoryManagementItem selected }) return;
        // The order comes from the full, unfiltered list, so a move swaps with the neighbour in
        // overall order, which the current filter may hide.
        var ordered = viewModel.GetAllCategories().Select(category => category.Id).ToList();
        int index = ordered.IndexOf(selected.Id);
        int target = index + delta;
        // Example: for ids [a, b, c], moving c up gives index 2 and target 1, producing [a, c, b].
        // Moving a up gives target -1 and does nothing. index < 0 covers an id no longer in the
        // list.
        if (index < 0 || target < 0 || target >= ordered.Count) return;
        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
        viewModel.ReorderCategories(ordered);
        Load();
    }
}
