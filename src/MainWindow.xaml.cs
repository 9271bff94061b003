/*
 * Turns the main window's control events into calls on a MainViewModel and opens modal editors for
 * damage entries, products, categories and expenses. Navigation, sales-date changes and window
 * closing all pass through ResolveUnsavedSalesChanges, which shows a dialog when the view model
 * reports unsaved sales and lets the view model decide whether to go on. Two flags suppress a
 * handler while the code writes the view model's value back into its own control, and a third lets
 * a close proceed once sales changes are resolved. Category strips scroll by a fixed card width,
 * with the direction flipped for right-to-left layout.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using RetailManager.Desktop.Licensing;

namespace RetailManager.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only while Navigation_SelectionChanged writes ViewModel.SelectedPage back into
    /// MainNavigation, so the SelectionChanged raised by that write is ignored instead of
    /// requesting navigation again.
    /// </summary>
    private bool synchronizingNavigation;
    /// <summary>
    /// The same guard for SalesDatePicker, set only around writes of ViewModel.SalesDate into the
    /// picker.
    /// </summary>
    private bool synchronizingSalesDate;
    /// <summary>
    /// Set once unsaved sales changes are resolved during a close and never reset, so every later
    /// Closing event skips the check.
    /// </summary>
    private bool closingAfterSalesResolution;

    /// <summary>
    /// Without licensingWorkflow, SettingsPage is never configured for licensing. The view model's
    /// unsaved-sales request is answered through ResolveUnsavedSalesChanges, and Closing is hooked
    /// so a close can be vetoed.
    /// </summary>
    public MainWindow(MainViewModel viewModel, ILicenseWorkflow? licensingWorkflow = null)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Re-raises the settings page's lock request as this window's LockRequested, with this
        // window as sender and the original event args.
        SettingsPage.LockAppRequested += (_, e) => LockRequested?.Invoke(this, e);
        if (licensingWorkflow is not null)
            SettingsPage.ConfigureLicensing(licensingWorkflow);
        viewModel.UnsavedSalesNavigationRequested += ViewModel_UnsavedSalesNavigationRequested;
        Closing += MainWindow_Closing;
    }

    public event RoutedEventHandler? LockRequested;

    /// <summary>
    /// A cast of DataContext, which the constructor sets to the MainViewModel; putting any other
    /// type in DataContext would make every handler throw here.
    /// </summary>
    private MainViewModel ViewModel => (MainViewModel)DataContext;

    private void Navigation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes caused by the write-back below, changes before the window has loaded,
        // and a cleared selection (-1).
        if (synchronizingNavigation || !IsLoaded || MainNavigation.SelectedIndex < 0)
            return;
        // The view model may not move to the requested page, so the list is snapped back to
        // whatever page it actually selected. For example, clicking index 2 while SelectedPage
        // stays 0 resets the list to 0.
        ViewModel.RequestNavigation(MainNavigation.SelectedIndex);
        synchronizingNavigation = true;
        MainNavigation.SelectedIndex = ViewModel.SelectedPage;
        synchronizingNavigation = false;
    }

    private void SalesDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips write-back echoes and a cleared picker (null SelectedDate).
        if (synchronizingSalesDate || SalesDatePicker.SelectedDate is not { } date)
            return;
        // Only the date part is compared, so picking the current day again does nothing and never
        // opens the unsaved-changes dialog.
        if (date.Date == ViewModel.SalesDate.Date)
            return;
        // When the resolution does not allow continuing, the picker is reverted to the current
        // sales date under the guard, so this handler does not run again for that write.
        if (!ResolveUnsavedSalesChanges())
        {
            synchronizingSalesDate = true;
            SalesDatePicker.SelectedDate = ViewModel.SalesDate;
            synchronizingSalesDate = false;
            return;
        }

        // The picker is then set from ViewModel.SalesDate, so it shows whatever value the view
        // model holds after the assignment.
        ViewModel.SalesDate = date.Date;
        synchronizingSalesDate = true;
        SalesDatePicker.SelectedDate = ViewModel.SalesDate;
        synchronizingSalesDate = false;
    }

    private void ViewModel_UnsavedSalesNavigationRequested(object? sender, SalesNavigationRequestEventArgs e)
    {
        // The result is stored on the args so the view model that raised the event can read the
        // user's decision once the handler returns.
        e.Continue = ResolveUnsavedSalesChanges();
    }

    /// <summary>
    /// Returns true at once when nothing is unsaved. Otherwise it shows the modal dialog and hands
    /// its Choice to the view model, whose boolean decides whether the caller goes on.
    /// </summary>
    private bool ResolveUnsavedSalesChanges()
    {
        if (!ViewModel.HasUnsavedSalesChanges)
            return true;
        var dialog = new UnsavedSalesChangesDialog(ViewModel) { Owner = this };
        dialog.ShowDialog();
        return ViewModel.ResolveUnsavedSalesChanges(dialog.Choice);
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // If the check has already been resolved or nothing is pending, the close goes ahead
        // without asking.
        if (closingAfterSalesResolution || !ViewModel.HasUnsavedSalesChanges)
            return;
        if (!ResolveUnsavedSalesChanges())
        {
            // Cancelling keeps the window open when the resolution does not allow continuing.
            e.Cancel = true;
            return;
        }

        closingAfterSalesResolution = true;
    }

    private void QuantityMinus_Click(object sender, RoutedEventArgs e)
    {
        // Each button carries its SaleLine in Tag. Any other sender or Tag is ignored.
        if (sender is FrameworkElement { Tag: SaleLine line })
            ViewModel.ChangeQuantity(line, -1);
    }

    private void QuantityPlus_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: SaleLine line })
            ViewModel.ChangeQuantity(line, 1);
    }

    private void AddDamage_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsSalesEditable)
            return;
        // The new entry has id 0 and the current sales date. A null original makes OpenDamage add
        // the entry rather than replace one.
        OpenDamage(new DamagedItem(0, ViewModel.SalesDate, 0, "", 1, 0, DateTime.UtcNow), null);
    }

    private void EditDamage_Click(object sender, RoutedEventArgs e)
    {
        // The edited item serves both as the dialog's input and as the original that the result
        // replaces.
        if (sender is FrameworkElement { Tag: DamagedItem item } && ViewModel.IsSalesEditable)
            OpenDamage(item, item);
    }

    private void RemoveDamage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: DamagedItem item } && ViewModel.IsSalesEditable)
            ViewModel.RemoveDamage(item);
    }

    private void OpenDamage(DamagedItem item, DamagedItem? original)
    {
        // The item's ProductId, which is 0 for a new entry, goes to the view model when the
        // product list is fetched.
        var products = ViewModel.GetActiveProducts(item.ProductId);
        // The editor needs at least one product to choose from.
        if (products.Count == 0)
        {
            MessageBox.Show(Localization.T("NoProducts"), Localization.T("AppName"));
            return;
        }
        var dialog = new DamageEditor(item, products) { Owner = this };
        // A false or null dialog result leaves the data unchanged. Result is read with the
        // null-forgiving operator only after a true result.
        if (dialog.ShowDialog() != true)
            return;
        if (original is null)
            ViewModel.AddDamage(dialog.Result!);
        else
            ViewModel.ReplaceDamage(original, dialog.Result!);
    }

    private void Category_Click(object sender, RoutedEventArgs e)
    {
        // Category buttons carry a SalesCategoryFilter in Tag. Any other Tag is ignored.
        if (sender is FrameworkElement { Tag: SalesCategoryFilter category })
            ViewModel.SelectCategory(category);
    }

    private void CategoryPrevious_Click(object sender, RoutedEventArgs e)
    {
        ScrollCategories(-1);
    }

    private void CategoryNext_Click(object sender, RoutedEventArgs e)
    {
        ScrollCategories(1);
    }

    /// <summary>
    /// One step is a constant 164 units (148 + 16), and right-to-left layout flips its sign. For
    /// example, Next (direction 1) at offset 300 requests 136 in right-to-left layout and 464
    /// otherwise.
    /// </summary>
    private void ScrollCategories(int direction)
    {
        var rightToLeft = ViewModel.FlowDirection == FlowDirection.RightToLeft;
        const double step = 148 + 16;
        CategoryScrollViewer.ScrollToHorizontalOffset(
            CategoryScrollViewer.HorizontalOffset + (direction * (rightToLeft ? -step : step)));
    }

    private void CategoryScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // maximum is the scrollable width, floored at 0. The 0.5 tolerance absorbs fractional
        // offsets, and in right-to-left layout the enable rules for Previous and Next swap to
        // match ScrollCategories. For example, with extent 1000 and viewport 600, maximum is 400;
        // at offset 0 in left-to-right layout, Previous is disabled and Next is enabled.
        var maximum = Math.Max(0, e.ExtentWidth - e.ViewportWidth);
        var rightToLeft = ViewModel.FlowDirection == FlowDirection.RightToLeft;
        CategoryPreviousButton.IsEnabled = rightToLeft
            ? e.HorizontalOffset < maximum - 0.5
            : e.HorizontalOffset > 0.5;
        CategoryNextButton.IsEnabled = rightToLeft
            ? e.HorizontalOffset > 0.5
            : e.HorizontalOffset < maximum - 0.5;
    }

    private void DashboardCategoryPrevious_Click(object sender, RoutedEventArgs e)
    {
        ScrollDashboardCategories(-1);
    }

    private void DashboardCategoryNext_Click(object sender, RoutedEventArgs e)
    {
        ScrollDashboardCategories(1);
    }

    /// <summary>
    /// Works like ScrollCategories with a smaller step of 136 units (126 + 10).
    /// </summary>
    private void ScrollDashboardCategories(int direction)
    {
        var rightToLeft = ViewModel.FlowDirection == FlowDirection.RightToLeft;
        const double step = 126 + 10;
        DashboardCategoryScrollViewer.ScrollToHorizontalOffset(
            DashboardCategoryScrollViewer.HorizontalOffset + (direction * (rightToLeft ? -step : step)));
    }

    private void DashboardCategoryScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        var maximum = Math.Max(0, e.ExtentWidth - e.ViewportWidth);
        // Unlike the sales strip, these buttons are collapsed entirely, not just disabled, when
        // the content fits within 0.5 units.
        var canScroll = maximum > 0.5;
        DashboardCategoryPreviousButton.Visibility = canScroll ? Visibility.Visible : Visibility.Collapsed;
        DashboardCategoryNextButton.Visibility = canScroll ? Visibility.Visible : Visibility.Collapsed;

        var rightToLeft = ViewModel.FlowDirection == FlowDirection.RightToLeft;
        DashboardCategoryPreviousButton.IsEnabled = canScroll && (rightToLeft
            ? e.HorizontalOffset < maximum - 0.5
            : e.HorizontalOffset > 0.5);
        DashboardCategoryNextButton.IsEnabled = canScroll && (rightToLeft
            ? e.HorizontalOffset > 0.5
            : e.HorizontalOffset < maximum - 0.5);
    }

    private void DashboardCategoryScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // When the strip cannot scroll, the wheel event is left unhandled so it keeps routing.
        if (DashboardCategoryScrollViewer.ScrollableWidth <= 0.5)
            return;
        // A positive Delta moves one step back and a negative Delta one step forward. Marking the
        // event handled keeps it from going any further.
        ScrollDashboardCategories(e.Delta > 0 ? -1 : 1);
        e.Handled = true;
    }

    private void DailyReport_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ReportMode = "Daily";
    }

    private void MonthlyReport_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ReportMode = "Monthly";
    }

    private void CustomReport_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ReportMode = "Custom";
    }

    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        // Only active categories count. With none, the editor is not opened at all.
        var activeCategories = ViewModel.GetAllCategories().Where(category => category.Active).ToList();
        if (activeCategories.Count == 0)
        {
            MessageBox.Show(Localization.T("NoActiveCategories"), Localization.T("AppName"));
            return;
        }

        // A new product starts in the first active category, in the order GetAllCategories
        // returns.
        OpenProduct(new Product(0, string.Empty, activeCategories[0].Id, 0, 0, true, null, string.Empty, null, null));
    }

    private void ManageCategories_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CategoryManagementWindow(ViewModel) { Owner = this };
        // The dialog gets the current theme mode and accent through ProductsTheme before it is
        // shown.
        ProductsTheme.SetMode(dialog, ViewModel.ThemeMode);
        ProductsTheme.SetAccent(dialog, ViewModel.AccentColor);
        dialog.ShowDialog();
    }

    private void ProductFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ProductFilter filter })
            ViewModel.ProductFilter = filter;
    }

    /// <summary>
    /// EditingProduct changes only when the sender's Tag is a Product. Otherwise the earlier
    /// selection stays, and the calling action works on that product.
    /// </summary>
    private void SelectProductFromSender(object sender)
    {
        if (sender is FrameworkElement { Tag: Product product })
            ViewModel.EditingProduct = product;
    }

    private void EditProduct_Click(object sender, RoutedEventArgs e)
    {
        SelectProductFromSender(sender);
        if (ViewModel.EditingProduct is null)
        {
            MessageBox.Show(Localization.T("SelectProduct"), Localization.T("AppName"));
            return;
        }

        OpenProduct(ViewModel.EditingProduct);
    }

    private void ArchiveProduct_Click(object sender, RoutedEventArgs e)
    {
        SelectProductFromSender(sender);
        if (ViewModel.EditingProduct is null)
        {
            MessageBox.Show(Localization.T("SelectProduct"), Localization.T("AppName"));
            return;
        }

        // Archiving a product that is already archived does nothing and shows no message.
        if (!ViewModel.EditingProduct.Active)
            return;
        if (MessageBox.Show(Localization.T("ConfirmArchive"), Localization.T("AppName"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes)
            ViewModel.ArchiveProduct(ViewModel.EditingProduct);
    }

    private void RestoreProduct_Click(object sender, RoutedEventArgs e)
    {
        SelectProductFromSender(sender);
        if (ViewModel.EditingProduct is null)
        {
            MessageBox.Show(Localization.T("SelectProduct"), Localization.T("AppName"));
            return;
        }

        // Restoring a product that is already active likewise does nothing.
        if (ViewModel.EditingProduct.Active)
            return;
        ViewModel.RestoreProduct(ViewModel.EditingProduct);
    }

    private void DeleteProduct_Click(object sender, RoutedEventArgs e)
    {
        SelectProductFromSender(sender);
        if (ViewModel.EditingProduct is null)
        {
            MessageBox.Show(Localization.T("SelectProduct"), Localization.T("AppName"));
            return;
        }

        // When CanDeleteProduct refuses, the user is told and no confirmation is asked.
        if (!ViewModel.CanDeleteProduct(ViewModel.EditingProduct))
        {
            MessageBox.Show(Localization.T("ProductDeleteBlocked"), Localization.T("AppName"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The localized text is a format string whose first placeholder receives the product name.
        var message = string.Format(Localization.T("ProductDeleteConfirm"), ViewModel.EditingProduct.Name);
        if (MessageBox.Show(message, Localization.T("AppName"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes)
            ViewModel.DeleteProduct(ViewModel.EditingProduct);
    }

	    private void ImportRetailManagerExcel_Click(object sender, RoutedEventArgs e)
	    {
	        // The dialog offers only .xlsx files.
	        var dialog = new OpenFileDialog { Filter = Localization.T("ExcelWorkbook") + " (*.xlsx)|*.xlsx" };
	        if (dialog.ShowDialog() != true)
	            return;

        try
        {
            // The file is read twice: once by PreviewExcelImport and again by ImportExcel after
            // confirmation. Any exception from either call, or from the steps between them, goes
            // to the single catch below.
            var preview = ViewModel.PreviewExcelImport(dialog.FileName);
            // A null FromDate or ToDate adds nothing to the text, leaving the dash alone.
            var details = Localization.T("ImportPreview") + Environment.NewLine +
                preview.FileName + Environment.NewLine +
                Localization.T("ImportDateRange") + ": " + preview.FromDate?.ToString("dd/MM/yyyy") + " — " + preview.ToDate?.ToString("dd/MM/yyyy") + Environment.NewLine +
                Localization.T("Products") + ": " + preview.ProductCount + "; " + Localization.T("SalesDays") + ": " + preview.SalesDays + "; " + Localization.T("QuantityRecords") + ": " + preview.QuantityRecords + "; " + Localization.T("Expenses") + ": " + preview.ExpenseCount + Environment.NewLine +
                Localization.T("DateConflicts") + ": " + preview.ConflictingDates.Count;

            ImportConflictPolicy policy;
            // Any warning ends the import after the summary and warnings are shown, and no policy
            // prompt appears.
            if (preview.Warnings.Count > 0)
            {
                MessageBox.Show(details + Environment.NewLine + string.Join(Environment.NewLine, preview.Warnings), Localization.T("ImportRetailManagerExcel"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                details + Environment.NewLine + Environment.NewLine + Localization.T("ImportPolicyPrompt"),
                Localization.T("ImportRetailManagerExcel"),
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Cancel)
                return;
            // Yes skips conflicting dates and keeps the existing data, and No replaces them. The
            // policy is fixed before authorization is asked.
            policy = result == MessageBoxResult.Yes ? ImportConflictPolicy.Skip : ImportConflictPolicy.Replace;
            // Authorization is asked last, and a refusal returns without any message.
            if (!SensitiveOperationAuthorization.Request(ViewModel, SensitiveOperation.Import, this))
                return;

            ViewModel.ImportExcel(dialog.FileName, policy);
            MessageBox.Show(Localization.T("ImportComplete"), Localization.T("ImportRetailManagerExcel"));
        }
        catch (Exception)
        {
            // Every failure shows the same read-failure message, whatever the exception was.
            MessageBox.Show(
                Localization.T("ImportReadFailure"),
                Localization.T("ImportRetailManagerExcel"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
	    }

	    private void OpenProduct(Product product)
    {
        // ViewModel.ImportImage is passed as a method for the editor to call, together with the
        // categories the view model chooses for this product.
        var dialog = new ProductEditor(product, ViewModel.GetProductEditorCategories(product), ViewModel.ImportImage)
        { Owner = this };
        ProductsTheme.SetMode(dialog, ViewModel.ThemeMode);
        ProductsTheme.SetAccent(dialog, ViewModel.AccentColor);
        if (dialog.ShowDialog() != true)
            return;
        // Only an InvalidOperationException from SaveDialogProduct is shown as a warning with its
        // message; other exception types propagate.
        try
        {
            ViewModel.SaveDialogProduct(dialog.Result!);
        }
        catch (InvalidOperationException exception)
        {
            MessageBox.Show(exception.Message, Localization.T("AppName"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddExpense_Click(object sender, RoutedEventArgs e)
    {
        // A new expense starts at id 0 with today's date and the "Daily" value.
        OpenExpense(new Expense(0, DateTime.Today, string.Empty, 0, "Daily", string.Empty));
    }

    private void EditExpense_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the product actions, expense actions read ViewModel.EditingExpense directly
        // rather than a sender's Tag.
        if (ViewModel.EditingExpense is null)
        {
            MessageBox.Show(Localization.T("SelectExpense"), Localization.T("AppName"));
            return;
        }

        OpenExpense(ViewModel.EditingExpense);
    }

    private void DeleteExpense_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.EditingExpense is null)
        {
            MessageBox.Show(Localization.T("SelectExpense"), Localization.T("AppName"));
            return;
        }

        if (MessageBox.Show(Localization.T("ConfirmDeleteExpense"), Localization.T("AppName"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes)
            ViewModel.DeleteDialogExpense(ViewModel.EditingExpense);
    }

    private void ExpenseDay_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ExpenseMode = "Day";
    }

    private void ExpenseMonth_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ExpenseMode = "Month";
    }

    private void ExpenseCustom_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ExpenseMode = "Custom";
    }

    private void OpenExpense(Expense expense)
    {
        var dialog = new ExpenseEditor(expense) { Owner = this };
        // Expense dialogs are themed through ExpensesTheme rather than ProductsTheme.
        ExpensesTheme.SetMode(dialog, ViewModel.ThemeMode);
        ExpensesTheme.SetAccent(dialog, ViewModel.AccentColor);
        if (dialog.ShowDialog() != true)
            return;
        // Adding and editing both end in SaveDialogExpense, and this code does not tell the two
        // apart.
        ViewModel.SaveDialogExpense(dialog.Result!);
    }
}
