/*
 * Runs the settings screen by turning button clicks into calls on the MainViewModel found in
 * DataContext, with every step gated by dialogs. Most handlers follow one path: show a file or
 * confirmation dialog, stop unless it returns true, ask SensitiveOperationAuthorization for
 * import, reset and deletion, then call the view model inside a try/catch that reports any failure
 * with a localized message box. The only state kept is the view model currently subscribed to, so
 * that a Language change can refresh the licensing view. The two events hand the import request
 * and locking the app to whoever subscribes to them.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace RetailManager.Desktop;

public partial class SettingsWorkspace : UserControl
{
    /// <summary>
    /// Holds the view model whose PropertyChanged is subscribed, so the handler can be detached
    /// when DataContext changes; it is null while DataContext is not a MainViewModel.
    /// </summary>
    private MainViewModel? observedViewModel;

    public SettingsWorkspace()
    {
        InitializeComponent();
        // Runs on every Loaded, which WPF can raise more than once as the control re-enters the
        // visual tree, so password buttons and licensing status reflect changes made elsewhere.
        Loaded += (_, _) =>
        {
            RefreshPasswordActions();
            LicensingView.Refresh();
        };
        // Subscribing here rather than once in the constructor matters because DataContext is
        // normally assigned after construction.
        DataContextChanged += (_, _) => ObserveViewModel();
    }

    /// <summary>
    /// Only raised here; whoever handles the event performs the work.
    /// </summary>
    public event RoutedEventHandler? ImportRequested;
    public event RoutedEventHandler? LockAppRequested;

    /// <summary>
    /// The licensing tab stays hidden until a workflow is supplied, and Refresh on Loaded and on
    /// tab selection go to the same LicensingView, so this should be called before the tab is
    /// shown.
    /// </summary>
    public void ConfigureLicensing(Licensing.ILicenseWorkflow workflow)
    {
        LicensingView.Configure(workflow);
        LicensingTab.Visibility = Visibility.Visible;
        SettingsTabs.Tag = 6;
    }

    private void ObserveViewModel()
    {
        // Detaching the previous view model first keeps it from holding this control alive and
        // from triggering refreshes after DataContext moved on.
        if (observedViewModel is not null) observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        observedViewModel = DataContext as MainViewModel;
        if (observedViewModel is not null) observedViewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed under INotifyPropertyChanged,
        // so it is treated like a Language change.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(MainViewModel.Language))
            LicensingView.RefreshPresentation();
    }

    private void SettingsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Compares against the named tab item by reference, so reordering tabs does not change
        // which selection triggers the refresh.
        if (ReferenceEquals(SettingsTabs.SelectedItem, LicensingTab))
            LicensingView.Refresh();
    }

    private void Import_Click(object sender, RoutedEventArgs e) => ImportRequested?.Invoke(this, e);

    private void ExportProducts_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        // The suggested name is stamped to the minute, so a save at 14:05 ends in _14-05 and two
        // exports in the same minute propose the same name.
        var dialog = new SaveFileDialog
        {
            Filter = "Selbetix Products (*.selbetix-products)|*.selbetix-products",
            FileName =
                $"Selbetix_Products_{DateTime.Now:yyyy-MM-dd_HH-mm}.selbetix-products"
        };

        // ShowDialog returns bool?, so both cancel (false) and a null result abort the export.
        if (dialog.ShowDialog() != true)
            return;

        // Any exception from the export produces the same generic failure message; no detail
        // reaches the user.
        try
        {
            vm.ExportProducts(dialog.FileName);

            MessageBox.Show(
                Localization.T("ProductsExportCompleted"),
                Localization.T("ProductsExportImport")
            );
        }
        catch (Exception)
        {
            MessageBox.Show(
                Localization.T("ProductTransferFailed"),
                Localization.T("ProductsExportImport"),
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    private void ImportProducts_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        var dialog = new OpenFileDialog
        {
            Filter = "Selbetix Products (*.selbetix-products)|*.selbetix-products"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // The file is read once and this one package object feeds both the preview and the
            // import, so the imported data is what the user previewed.
            var transferPackage = vm.ReadProductTransfer(dialog.FileName);

            var previewDialog = new ProductTransferPreviewDialog(vm.PreviewProductTransfer(transferPackage), vm)
            {
                Owner = Window.GetWindow(this)
            };

            if (previewDialog.ShowDialog() != true)
                return;
            // Authorization is requested only after the preview is accepted, so cancelling the
            // preview never prompts; a refusal returns without a message.
            if (!SensitiveOperationAuthorization.Request(vm, SensitiveOperation.Import, Window.GetWindow(this)))
                return;

            // Passes the mode the user picked in the preview dialog.
            vm.ImportProductTransfer(
                transferPackage,
                previewDialog.Mode
            );

            MessageBox.Show(
                Localization.T("ProductsImportCompleted"),
                Localization.T("ProductsExportImport")
            );
        }
        catch (Exception)
        {
            MessageBox.Show(
                Localization.T("ProductTransferFailed"),
                Localization.T("ProductsExportImport"),
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    private void RestoreHistory_Click(object sender, RoutedEventArgs e)
    {
        // Each backup-history row's button carries its BackupEntry as DataContext; its FileName is
        // joined to the view model's BackupFolder to form the full path.
        if (sender is Button button && button.DataContext is BackupEntry backup && DataContext is MainViewModel vm)
            vm.RestoreSpecific(System.IO.Path.Combine(vm.BackupFolder, backup.FileName));
    }

    private void EnablePassword_Click(object sender, RoutedEventArgs e) => EditPassword(PasswordDialogMode.Enable);
    private void ChangePassword_Click(object sender, RoutedEventArgs e) => EditPassword(PasswordDialogMode.Change);
    private void DisablePassword_Click(object sender, RoutedEventArgs e) => EditPassword(PasswordDialogMode.Disable);

    /// <summary>
    /// Shared by the three password buttons: Enable uses only NewPassword, Change uses both fields,
    /// and Disable uses only CurrentPassword.
    /// </summary>
    private void EditPassword(PasswordDialogMode mode)
    {
        if (DataContext is not MainViewModel vm) return;
        var dialog = new PasswordDialog(mode, vm) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        // The default arm handles Disable, the only remaining mode.
        bool changed = mode switch
        {
            PasswordDialogMode.Enable => vm.EnablePassword(dialog.NewPassword),
            PasswordDialogMode.Change => vm.ChangePassword(dialog.CurrentPassword, dialog.NewPassword),
            _ => vm.DisablePassword(dialog.CurrentPassword)
        };
        // A false result is reported as a wrong password and the button panels are left as they
        // were.
        if (!changed)
        {
            MessageBox.Show(Localization.T("IncorrectPassword"), Localization.T("AppName"), MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        RefreshPasswordActions();
    }

    /// <summary>
    /// Exactly one of the two panels is visible, picked from IsPasswordProtectionEnabled; it is
    /// called on load and after each successful change.
    /// </summary>
    private void RefreshPasswordActions()
    {
        if (DataContext is not MainViewModel vm) return;
        PasswordDisabledActions.Visibility = vm.IsPasswordProtectionEnabled ? Visibility.Collapsed : Visibility.Visible;
        PasswordEnabledActions.Visibility = vm.IsPasswordProtectionEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LockAppNow_Click(object sender, RoutedEventArgs e) => LockAppRequested?.Invoke(this, e);

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // The scope comes from the button's Tag string ("Settings", "Sales", "Products", "Expenses",
        // "Full"); a Tag that does not parse as ResetScope does nothing.
        if (DataContext is not MainViewModel vm
            || sender is not Button { Tag: string tag }
            || !Enum.TryParse(tag, out ResetScope scope))
            return;

        var confirmDialog = new ResetConfirmationDialog(
            vm,
            scope,
            vm.HasUnsavedSalesChanges)
        {
            Owner = Window.GetWindow(this)
        };

        // Order is confirmation, then authorization, then the reset; a failed reset shows an
        // error, while success shows no message.
        if (confirmDialog.ShowDialog() != true)
            return;
        if (!SensitiveOperationAuthorization.Request(vm, SensitiveOperation.Reset, Window.GetWindow(this)))
            return;

        try
        {
            vm.ResetData(scope);
        }
        catch (Exception)
        {
            MessageBox.Show(
                Localization.T("ResetFailed"),
                Localization.T("AppName"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void DeleteAllBusinessData_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        var dialog = new DeleteBusinessDataDialog(vm)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() != true)
            return;

        // Cancelling the backup save dialog or any backup failure returns before the confirmation
        // step, so deletion never goes ahead after a requested backup did not complete.
        if (dialog.CreateBackupFirst)
        {
            var backupDialog = new SaveFileDialog
            {
                Filter = "Selbetix backup (*.selbetix-backup)|*.selbetix-backup",
                FileName =
                    $"Selbetix_Before_Delete_{DateTime.Now:yyyy-MM-dd_HH-mm}.selbetix-backup"
            };

            if (backupDialog.ShowDialog() != true)
                return;

            try
            {
                vm.CreateVerifiedDeletionBackup(
                    backupDialog.FileName);
            }
            catch (Exception)
            {
                MessageBox.Show(
                    Localization.T("DeleteDataBackupFailed"),
                    Localization.T("DeleteAllBusinessData"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }
        }

        // The same confirmation dialog is used for backup-history deletion with true; false is
        // passed here.
        var confirmDialog =
            new DeleteBusinessDataConfirmationDialog(
                vm,
                false)
            {
                Owner = Window.GetWindow(this)
            };

        if (confirmDialog.ShowDialog() != true)
            return;

        // Authorized with the Reset operation, the same kind used by reset and backup-history
        // deletion.
        if (!SensitiveOperationAuthorization.Request(vm, SensitiveOperation.Reset, Window.GetWindow(this)))
            return;

        try
        {
            // The success message is modal, so the user sees it before the application is told to
            // exit.
            vm.DeleteAllBusinessData();

            MessageBox.Show(
                Localization.T("DeleteDataSuccess"),
                Localization.T("DeleteAllBusinessData"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            ((App)Application.Current)
                .ExitAfterBusinessDataDeletion();
        }
        catch (Exception)
        {
            MessageBox.Show(
                Localization.T("DeleteDataFailed"),
                Localization.T("DeleteAllBusinessData"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void DeleteBackupHistory_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        // Passes true where business-data deletion passes false to the same dialog.
        var confirmDialog =
            new DeleteBusinessDataConfirmationDialog(
                vm,
                true)
            {
                Owner = Window.GetWindow(this)
            };

        if (confirmDialog.ShowDialog() != true)
            return;
        // Same order as the other destructive actions: confirm, authorize, then act.
        if (!SensitiveOperationAuthorization.Request(vm, SensitiveOperation.Reset, Window.GetWindow(this)))
            return;

        try
        {
            vm.DeleteBackupHistory();

            MessageBox.Show(
                Localization.T("DeleteBackupHistorySuccess"),
                Localization.T("DeleteBackupHistory"));
        }
        catch (Exception)
        {
            MessageBox.Show(
                Localization.T("DeleteBackupHistoryFailed"),
                Localization.T("DeleteBackupHistory"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
