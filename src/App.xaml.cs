/*
 * Runs the app's startup and shutdown. Startup applies the saved language, runs the licensing
 * check and, only if allowed, opens the repository and the business window. Known startup
 * exceptions go to StartupFailurePresenter. Any other exception is appended to startup.log and
 * ends the app with exit code 1. Closing the business window is cancelled once so
 * PrepareForShutdownAsync can finish before the window really closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using RetailManager.Desktop.Licensing;

namespace RetailManager.Desktop;

public partial class App : Application
{
    private MainViewModel? viewModel;
    /// <summary>
    /// Set by the first close attempt, so later close attempts made while preparation is awaited
    /// are cancelled and ignored.
    /// </summary>
    private bool shutdownPreparationStarted;
    /// <summary>
    /// Once true, Closing lets the window close. It is set after preparation completes, or by
    /// ExitAfterBusinessDataDeletion, which skips preparation.
    /// </summary>
    private bool shutdownPrepared;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartProductionApplication();
    }

    private void StartProductionApplication()
    {
        try
        {
            // Without explicit mode, closing the licensing dialog, which is MainWindow at that
            // point, would end the app before the business window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var startupPreferences = StartupPresentationPreferenceLoader.Load(null);
            Localization.Apply(startupPreferences.Language);
            var licensing = LicensingComposition.CreateProduction();
            var startupCoordinator = new LicensingStartupCoordinator(licensing.Manager);
            var startup = startupCoordinator.EvaluateBeforeBusinessUi();
            var mayCreateMainWindow = startup.MayCreateMainWindow;
            if (startup.RequiresLicensingWindow)
            {
                var licensingWindow = new LicensingWindow(
                    new LicensingViewModel(licensing.Manager, false),
                    startupPreferences.ThemeMode,
                    startupPreferences.AccentColor,
                    ProductionRecoveryBackup);
                MainWindow = licensingWindow;
                // A dialog closed without a true result passes false, and the coordinator decides
                // whether startup may still continue.
                mayCreateMainWindow = startupCoordinator.MayProceedAfterLicensing(
                    licensingWindow.ShowDialog() == true);
            }
            if (!mayCreateMainWindow)
            {
                Shutdown();
                return;
            }
            // Exceptions thrown while opening the repository here, including the recovery steps,
            // reach the catches below.
            StartBusinessApplication(licensing.Manager);
        }
        catch (DatabaseCompatibilityException error)
        {
            StartupFailurePresenter.Present(this, error);
        }
        catch (RestoreRecoveryRequiredException)
        {
            StartupFailurePresenter.PresentRecoveryRequired(this);
        }
        catch (BusinessDataDeletionException)
        {
            StartupFailurePresenter.PresentDeletionRecoveryRequired(this);
        }
        catch (Exception diagnostic)
        {
            // Logging is best effort: a failure to write the log is swallowed so the error message
            // below still appears.
            try
            {
                var diagnosticRoot = StoreRepository.DefaultBusinessDataRoot;
                Directory.CreateDirectory(diagnosticRoot);
                File.AppendAllText(Path.Combine(diagnosticRoot, "startup.log"), diagnostic + Environment.NewLine);
            }
            catch
            {
            }
            MessageBox.Show(Localization.T("BusinessStorageUnavailable"), Localization.T("AppName"), MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private bool ProductionRecoveryBackup(Window owner, string theme, string accent)
    {
        return TryCreateRecoveryBackup(new StoreRepository(null), owner, theme, accent);
    }

    /// <summary>
    /// Any exception inside, including one from the authorization prompt, becomes false, so the
    /// licensing window only sees an unsuccessful backup.
    /// </summary>
    private static bool TryCreateRecoveryBackup(StoreRepository repository, Window owner, string theme, string accent)
    {
        try
        {
            var recovery = new RecoveryBackupService(repository);
            return recovery.TryCreateBackup(() => SensitiveOperationAuthorization.Request(
                recovery.IsPasswordProtectionEnabled, recovery.VerifyPassword, SensitiveOperation.RecoveryBackup, owner, theme, accent));
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void StartBusinessApplication(ILicenseWorkflow licensingWorkflow, string? dataRoot = null)
    {
        // Interrupted deletion is recovered first, then interrupted restore, and only then does
        // Initialize run. Exceptions from these steps surface in StartProductionApplication.
        var repository = new StoreRepository(dataRoot);
        repository.RecoverInterruptedBusinessDataDeletion();
        repository.RecoverInterruptedRestore();
        repository.Initialize();
        viewModel = new MainViewModel(repository);
        var mainWindow = new MainWindow(viewModel, licensingWorkflow);
        mainWindow.LockRequested += (_, _) => ShowLock(mainWindow);
        viewModel.AutomaticBackupFailed += (_, _) => ShowAutomaticBackupFailure();
        mainWindow.Closing += BusinessWindow_Closing;
        MainWindow = mainWindow;
        // With password protection, the main window stays hidden behind the modal lock dialog
        // until the user unlocks it or the app shuts down.
        if (viewModel.IsPasswordProtectionEnabled)
            ShowLock(mainWindow);
        else
            mainWindow.Show();
        // Set only after the business window is MainWindow, so from now on closing that window
        // ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        // Reports a failure already flagged on the view model, in addition to failures raised
        // later through the event.
        if (viewModel.HasAutomaticBackupFailure) ShowAutomaticBackupFailure();
    }

    /// <summary>
    /// Unless the dialog returns true, the window stays hidden, and closing the lock dialog while
    /// locked shuts the app down.
    /// </summary>
    private void ShowLock(MainWindow mainWindow)
    {
        mainWindow.Hide();
        if (new AppLockWindow(viewModel!, viewModel!.VerifyPassword).ShowDialog() == true)
        {
            mainWindow.Show();
            mainWindow.Activate();
        }
    }

    private void ShowAutomaticBackupFailure() => MessageBox.Show(Localization.T("AutomaticBackupFailedMessage"), Localization.T("AutomaticBackupFailed"), MessageBoxButton.OK, MessageBoxImage.Warning);

    public void ExitAfterBusinessDataDeletion()
    {
        // Marking shutdown as prepared makes BusinessWindow_Closing let this close through without
        // the backup preparation.
        shutdownPrepared = true;
        Shutdown();
    }

    private async void BusinessWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A close already cancelled by another handler, or one after preparation, is left
        // untouched.
        if (e.Cancel || shutdownPrepared) return;
        // This must be set before the first await, because the close is decided when the async
        // void handler returns. The window is closed again once preparation finishes.
        e.Cancel = true;
        if (shutdownPreparationStarted || sender is not Window window || viewModel is null) return;
        shutdownPreparationStarted = true;
        var previousCursor = window.Cursor;
        window.Cursor = Cursors.Wait;
        // Blocks input during preparation; the cursor and hit testing are restored afterwards.
        window.IsHitTestVisible = false;
        var result = await viewModel.PrepareForShutdownAsync();
        window.IsHitTestVisible = true;
        window.Cursor = previousCursor;
        if (result.Failed) MessageBox.Show(Localization.T("ShutdownBackupFailedMessage"), Localization.T("ShutdownBackupFailed"), MessageBoxButton.OK, MessageBoxImage.Warning);
        // Even after a failure the close proceeds once the warning is dismissed; the second Close
        // passes the check at the top.
        shutdownPrepared = true;
        window.Close();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
    }
}

/// <summary>
/// Each path shows a localized message and then calls shutdown with exit code 1. The Handle methods
/// take delegates, so the show-then-shutdown order does not depend on a real window.
/// </summary>
internal static class StartupFailurePresenter
{
    internal static void PresentRecoveryRequired(Application application)
    {
        PresentMessage(application, "RestoreRecoveryRequired");
    }

    internal static void PresentDeletionRecoveryRequired(Application application)
    {
        PresentMessage(application, "DeleteDataRecoveryRequired");
    }

    internal static void Present(Application application, DatabaseCompatibilityException error)
    {
        // Invoke runs the handling on the UI thread, and the exception's LocalizationKey chooses
        // the message.
        application.Dispatcher.Invoke(() => Handle(error, key =>
        {
            PresentMessage(application, key);
        }, application.Shutdown));
    }

    private static void PresentMessage(Application application, string localizationKey)
    {
        HandleRecoveryRequired(localizationKey, key =>
        {
            var message = new StyledMessageBox(Localization.T(key), Localization.T("AppName"));
            // The message becomes MainWindow so the app has a window while the modal dialog is
            // open.
            application.MainWindow = message;
            message.ShowDialog();
        }, application.Shutdown);
    }

    internal static void HandleRecoveryRequired(string localizationKey, Action<string> showDialog, Action<int> shutdown)
    {
        showDialog(localizationKey);
        shutdown(1);
    }

    internal static void Handle(DatabaseCompatibilityException error, Action<string> showDialog, Action<int> shutdown)
    {
        showDialog(error.LocalizationKey);
        shutdown(1);
    }
}
