/*
 * A WPF view model that holds the state behind every page of the store window: sales-day entry,
 * products and categories, expenses, dashboard, reports, settings and backups. Every read and
 * write goes through the one StoreRepository given to the constructor. After each change the
 * affected collections are reloaded and property-change notifications are raised so bound views
 * refresh. The sales page keeps an editable draft in fields and in allSalesLines. A snapshot taken
 * when the day loads decides whether that draft differs from the stored day. Leaving page 1 or
 * changing the sales date with unsaved changes goes through a resolution step (save, discard or
 * stay). Page indexes are 0 dashboard, 1 sales, 2 products, 3 expenses, 4 reports and 5 settings.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace RetailManager.Desktop;

/// <summary>
/// The setters below run their follow-up work (reloads, extra Raise calls) only when Set returns
/// true, so assigning a value equal to the current one does nothing further.
/// </summary>
public sealed class MainViewModel : Bindable
{
    private readonly StoreRepository repository;
    private readonly ObservableCollection<CurrencyOption> currencyOptions;
    private readonly DispatcherTimer backupTimer;
    /// <summary>
    /// Every line of the current sales day, unfiltered. SalesLines holds only the subset that
    /// passes the category and search filter. Totals and the dirty check read this list, so
    /// filtering never changes the money shown.
    /// </summary>
    private readonly List<SaleLine> allSalesLines = [];
    /// <summary>
    /// Guards the sales draft while it is rebuilt. LoadSales returns at once if it is already set.
    /// MarkSalesChanged ignores edits while it is set, and RefreshTotals leaves SalesStatus alone
    /// while it is set.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Changed only through SetSalesDirty, which raises HasUnsavedSalesChanges on each real flip.
    /// </summary>
    private bool hasUnsavedSalesChanges;
    /// <summary>
    /// True when the repository returned a stored record for SalesDate on the last load;
    /// IsEmptyUnsavedSalesDay uses it to tell a blank new day from a stored one.
    /// </summary>
    private bool hasPersistedSalesDay;
    /// <summary>
    /// Captured at the end of LoadSales. MarkSalesChanged compares the live draft with it, so
    /// editing a value back to its stored amount clears the dirty flag again.
    /// </summary>
    private SalesDraftSnapshot? persistedSalesSnapshot;
    /// <summary>
    /// While true, the ReportDate and ReportMode setters skip LoadReport. OpenDashboardReport can
    /// then change both and load the report once at the end.
    /// </summary>
    private bool synchronizingDashboardReport;
    private int selectedPage;
    /// <summary>
    /// All set to today in the constructor before the first ReloadAll, except dashboardMonthDate,
    /// which always holds the first day of a month.
    /// </summary>
    private DateTime dashboardDate, dashboardMonthDate, salesDate, reportDate, expenseDate, reportFromDate, reportToDate;
    /// <summary>
    /// The backing fields for the money inputs on the sales page. LoadSales writes them directly so
    /// loading a day does not count as an edit.
    /// </summary>
    private decimal cash, card, totalDiscountAmount, employeeBonus;
    private string salesSearch = "", productSearch = "", salesStatus = "", backupStatus = "";
    private string selectedCategoryId = "";
    private ProductFilter productFilter = ProductFilter.Active;
    private string reportMode = "Daily";
    private string dashboardMode = "Daily";
    /// <summary>
    /// Zeroed summaries shown until the first report or dashboard load replaces them.
    /// </summary>
    private FinancialSummary reportSummary = new(0, 0, 0, 0, 0, 0, 0, 0);
    private FinancialSummary dashboardSummary = new(0, 0, 0, 0, 0, 0, 0, 0);
    private int dashboardRecordedDays;
    private Product? editingProduct;
    private Expense? editingExpense;
    /// <summary>
    /// Starts at construction time and moves forward only after a successful automatic backup.
    /// AutomaticBackupTick uses it to keep one minute between attempts.
    /// </summary>
    private DateTime lastAutomaticBackup = DateTime.Now;
    private string expenseMode = "Day";
    private string expenseTypeFilter = "All";
    private DateTime expenseFromDate, expenseToDate;

    /// <summary>
    /// Raised from TryDailyBackup when the repository reports a failed automatic backup, including
    /// the startup attempt in the constructor.
    /// </summary>
    public event EventHandler? AutomaticBackupFailed;
    /// <summary>
    /// Raised by RequestNavigation when the user leaves the sales page with unsaved changes; the
    /// handler decides by setting Continue on the args.
    /// </summary>
    public event EventHandler<SalesNavigationRequestEventArgs>? UnsavedSalesNavigationRequested;
    /// <summary>
    /// Set to true on a failed automatic backup and back to false on the next success; a skipped
    /// attempt leaves it as it was.
    /// </summary>
    public bool HasAutomaticBackupFailure { get; private set; }
    public StoreSettings Settings { get; }
    public ObservableCollection<LanguageChoice> Languages { get; }
    public ObservableCollection<Category> Categories { get; } = [];
    /// <summary>
    /// Assigned by LoadCategories, which ReloadAll calls from the constructor, so it is set before
    /// any binding reads it.
    /// </summary>
    public SalesCategoryFilter AllCategoryFilter { get; private set; } = null!;
    public ObservableCollection<SalesCategoryFilter> CategoryFilters { get; } = [];
    public ObservableCollection<ProductFilterChoice> ProductFilters { get; } = [];
    public ObservableCollection<Product> Products { get; } = [];
    public ObservableCollection<Expense> Expenses { get; } = [];
    public ObservableCollection<SaleLine> SalesLines { get; } = [];
    public ObservableCollection<DamagedItem> DamagedItems { get; } = [];
    public ObservableCollection<DaySummary> RecentDays { get; } = [];
    public ObservableCollection<DaySummary> ReportDays { get; } = [];
    public ObservableCollection<CategorySummary> DashboardCategories { get; } = [];
    public ObservableCollection<CategorySummary> ReportCategories { get; } = [];
    public ObservableCollection<ReportMonthChoice> ReportMonths { get; } = [];
    public ObservableCollection<ProductPeriodSummary> ReportTopProducts { get; } = [];
    public ObservableCollection<int> ReportYears { get; } = [];
    public ObservableCollection<ReportMonthChoice> DashboardMonths { get; } = [];
    public ObservableCollection<int> DashboardYears { get; } = [];
    public ObservableCollection<BackupEntry> RecentBackups { get; } = [];
    /// <summary>
    /// Read from RecentBackups, which LoadBackups rebuilds and then raises this property.
    /// </summary>
    public Visibility NoRecentBackupsVisibility => RecentBackups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Command GoDashboardCommand { get; }
    public Command GoSalesCommand { get; }
    public Command GoProductsCommand { get; }
    public Command GoExpensesCommand { get; }
    public Command GoReportsCommand { get; }
    public Command OpenDashboardReportCommand { get; }
    public Command SetDashboardDailyModeCommand { get; }
    public Command SetDashboardMonthlyModeCommand { get; }
    public Command DashboardTodayCommand { get; }
    public Command DashboardThisMonthCommand { get; }
    public Command GoSettingsCommand { get; }
    public Command SaveSalesCommand { get; }
    public Command ToggleLockCommand { get; }
    public Command LoadReportCommand { get; }
    public Command ExportCommand { get; }
    public Command SaveSettingsCommand { get; }
    public Command BackupCommand { get; }
    public Command RestoreCommand { get; }
    public Command OpenBackupsCommand { get; }
    public Command SetLightThemeCommand { get; }
    public Command SetDarkThemeCommand { get; }
    public Command SetSystemThemeCommand { get; }
    public Command SetBlueAccentCommand { get; }
    public Command SetGreenAccentCommand { get; }
    public Command SetPurpleAccentCommand { get; }
    public Command SetOrangeAccentCommand { get; }
    public Command SetTealAccentCommand { get; }
    public Command SetSlateAccentCommand { get; }

    /// <summary>
    /// Order matters here: Settings and the dates must exist before ReloadAll, because the selector
    /// year lists and every page load read them. Commands are created before the first load.
    /// </summary>
    public MainViewModel(StoreRepository repository)
    {
        this.repository = repository;
        Settings = repository.Settings();
        // Display names come from the localization active at construction.
        Languages = [new("en", Localization.T("English")), new("ru", Localization.T("Russian")), new("ar", Localization.T("Arabic"))];
        // One option per catalog currency, named in the stored language. The Language setter and
        // LoadStoredSettings rename these same objects in place instead of rebuilding the
        // collection.
        currencyOptions = new(CurrencyCatalog.Codes.Select(code => new CurrencyOption(code, CurrencyCatalog.LocalizedName(code, Settings.Language))));
        // The dates are set before the first load, which builds the year lists around them.
        dashboardDate = salesDate = reportDate = expenseDate = reportFromDate = reportToDate = expenseFromDate = expenseToDate = DateTime.Today;
        dashboardMonthDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Page commands go through RequestNavigation so unsaved sales changes are checked before
        // leaving page 1.
        GoDashboardCommand = new(() => RequestNavigation(0));
        GoSalesCommand = new(() => RequestNavigation(1));
        GoProductsCommand = new(() => RequestNavigation(2));
        GoExpensesCommand = new(() => RequestNavigation(3));
        // From the dashboard this carries the dashboard's day or month into the report; from any
        // other page it is a plain navigation to page 4.
        GoReportsCommand = new(NavigateToReports);
        OpenDashboardReportCommand = new(OpenDashboardReport);
        SetDashboardDailyModeCommand = new(() => DashboardMode = "Daily");
        SetDashboardMonthlyModeCommand = new(() => DashboardMode = "Monthly");
        DashboardTodayCommand = new(() => DashboardDate = DateTime.Today);
        DashboardThisMonthCommand = new(() => DashboardMonthDate = DateTime.Today);
        GoSettingsCommand = new(() => RequestNavigation(5));
        SaveSalesCommand = new(SaveSales);
        ToggleLockCommand = new(ToggleLock);
        LoadReportCommand = new(LoadReport);
        ExportCommand = new(Export);
        SaveSettingsCommand = new(SaveSettings);
        BackupCommand = new(CreateManualBackup);
        RestoreCommand = new(Restore);
        OpenBackupsCommand = new(OpenBackups);
        SetLightThemeCommand = new(() => SetTheme("Light"));
        SetDarkThemeCommand = new(() => SetTheme("Dark"));
        SetSystemThemeCommand = new(() => SetTheme("System"));
        SetBlueAccentCommand = new(() => SetAccent("Blue"));
        SetGreenAccentCommand = new(() => SetAccent("Green"));
        SetPurpleAccentCommand = new(() => SetAccent("Purple"));
        SetOrangeAccentCommand = new(() => SetAccent("Orange"));
        SetTealAccentCommand = new(() => SetAccent("Teal"));
        SetSlateAccentCommand = new(() => SetAccent("Slate"));
        // The interval is read only here and is at least one minute, so a stored value of 0 or
        // less gives a one-minute tick.
        backupTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(Math.Max(1, Settings.BackupIntervalMinutes)) };
        backupTimer.Tick += AutomaticBackupTick;
        ReloadAll();
        // The startup backup runs at once when automatic backups are on; the caller reads
        // HasAutomaticBackupFailure right after.
        if (Settings.AutomaticBackupEnabled) TryDailyBackup();
        // The timer starts after the startup backup attempt, so the first tick comes one interval
        // later.
        backupTimer.Start();
    }
    /// <summary>
    /// Changing the page raises the layout properties that depend on it. Entering the sales page
    /// re-raises the totals, because the daily expenses they include are queried from the
    /// repository and may have been edited on another page.
    /// </summary>
    public int SelectedPage
    {
        get => selectedPage;
        set
        {
            if (Set(ref selectedPage, value))
            {
                Raise(nameof(SidebarWidth));
                Raise(nameof(HeaderHeight));
                Raise(nameof(DashboardVisibility));
                Raise(nameof(StandardShellVisibility));
                Raise(nameof(SalesHeaderVisibility));
                if (value == 1)
                {
                    RefreshSalesExternalExpensePresentation();
                }
            }
        }
    }

    /// <summary>
    /// Returns at once for the current page. Leaving page 1 with unsaved changes asks the
    /// UnsavedSalesNavigationRequested handlers; the page changes only if args.Continue is true
    /// once they return, and otherwise the user stays on sales.
    /// </summary>
    public void RequestNavigation(int targetPage)
    {
        if (targetPage == SelectedPage) return;
        if (SelectedPage == 1 && targetPage != 1 && HasUnsavedSalesChanges)
        {
            var args = new SalesNavigationRequestEventArgs(targetPage);
            UnsavedSalesNavigationRequested?.Invoke(this, args);
            if (args.Continue)
            {
                SelectedPage = targetPage;
            }
            return;
        }
        SelectedPage = targetPage;
    }
    public DateTime TodayDate => DateTime.Today;
    /// <summary>
    /// Arabic is the only language laid out right to left.
    /// </summary>
    public FlowDirection FlowDirection => Settings.Language == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public string DatePresentationLanguage => Localization.DatePresentationLanguage(Settings.Language);
    /// <summary>
    /// The sidebar is hidden (width 0) on the dashboard and sales pages. On the other pages it is
    /// 220 wide for Arabic and 178 for the other languages.
    /// </summary>
    public GridLength SidebarWidth => new(SelectedPage is 0 or 1 ? 0 : Settings.Language == "ar" ? 220 : 178);
    public GridLength HeaderHeight => new(SelectedPage == 0 ? 48 : 46);
    public Visibility DashboardVisibility => SelectedPage == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StandardShellVisibility => SelectedPage is not 0 and not 1 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SalesHeaderVisibility => SelectedPage == 1 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Product names are always laid out left to right, whatever the interface language.
    /// </summary>
    public FlowDirection ProductNameFlow => FlowDirection.LeftToRight;

    /// <summary>
    /// The value is normalized before comparing, so a differently written code for the current
    /// language does nothing. A real change applies and saves the language, renames the currency
    /// options, and then reloads every view while keeping any unsaved sales draft.
    /// </summary>
    public string Language
    {
        get => Settings.Language;
        set
        {
            var language = Localization.NormalizeLanguage(value);
            if (Settings.Language == language) return;
            Settings.Language = language;
            Localization.Apply(language);
            repository.SaveSettings(Settings);
            foreach (var option in currencyOptions)
            {
                option.SetLocalizedName(CurrencyCatalog.LocalizedName(option.Code, language));
            }
            // Passing HasUnsavedSalesChanges keeps the user's typed sales values across the
            // language switch. With no unsaved changes the day simply reloads from the store.
            ReloadAll(HasUnsavedSalesChanges);
            Raise(nameof(CurrencyOptions));
            RaiseAll();
        }
    }
    public string ThemeMode => Settings.ThemeMode;
    public string AccentColor => Settings.AccentColor;
    /// <summary>
    /// Queries the repository on every read. Protection counts as on when the stored metadata is
    /// non-blank.
    /// </summary>
    public bool IsPasswordProtectionEnabled => !string.IsNullOrWhiteSpace(repository.PasswordMetadata());
    public string PasswordProtectionStatus => Localization.T(IsPasswordProtectionEnabled ? "PasswordProtectionEnabled" : "PasswordProtectionDisabled");
    public string PasswordSetupNote => string.Format(Localization.T("PasswordSetupNote"), PasswordProtection.MinimumLength);

    public bool VerifyPassword(string password)
        => PasswordProtection.Verify(password, repository.PasswordMetadata());

    /// <summary>
    /// Only checks that the new password meets the rules, not any existing password. On success the
    /// new metadata is stored and both status properties are raised.
    /// </summary>
    public bool EnablePassword(string password)
    {
        if (!PasswordProtection.IsValidNewPassword(password)) return false;
        repository.SavePasswordMetadata(PasswordProtection.CreateMetadata(password));
        Raise(nameof(IsPasswordProtectionEnabled));
        Raise(nameof(PasswordProtectionStatus));
        return true;
    }

    /// <summary>
    /// Fails without writing anything if either the current password does not verify or the new one
    /// fails the rules.
    /// </summary>
    public bool ChangePassword(string currentPassword, string newPassword)
    {
        if (!VerifyPassword(currentPassword) || !PasswordProtection.IsValidNewPassword(newPassword)) return false;
        repository.SavePasswordMetadata(PasswordProtection.CreateMetadata(newPassword));
        Raise(nameof(IsPasswordProtectionEnabled));
        Raise(nameof(PasswordProtectionStatus));
        return true;
    }

    /// <summary>
    /// The current password must verify before the stored metadata is cleared.
    /// </summary>
    public bool DisablePassword(string currentPassword)
    {
        if (!VerifyPassword(currentPassword)) return false;
        repository.ClearPasswordMetadata();
        Raise(nameof(IsPasswordProtectionEnabled));
        Raise(nameof(PasswordProtectionStatus));
        return true;
    }

    /// <summary>
    /// Saves the mode and then applies the resolved theme at once. For "System" the dark or light
    /// choice is taken from the operating system at the moment of the call.
    /// </summary>
    private void SetTheme(string mode)
    {
        Settings.ThemeMode = mode;
        repository.SaveSettings(Settings);
        ThemeManager.Apply(Application.Current, ThemeResolver.Resolve(Settings.ThemeMode, ThemeResolver.SystemUsesDark()));
        Raise(nameof(ThemeMode));
    }
    /// <summary>
    /// Only saves the accent and raises AccentColor; nothing else is applied here.
    /// </summary>
    private void SetAccent(string color)
    {
        Settings.AccentColor = color;
        repository.SaveSettings(Settings);
        Raise(nameof(AccentColor));
    }
    /// <summary>
    /// The time part is dropped. Setting it directly reloads the day from the store and replaces
    /// any draft; TryChangeSalesDate resolves unsaved changes before assigning it.
    /// </summary>
    public DateTime SalesDate
    {
        get => salesDate;
        set
        {
            if (Set(ref salesDate, value.Date))
            {
                Raise(nameof(SalesDateText));
                LoadSales();
            }
        }
    }

    public string SalesDateText => Localization.FormatLongDateDisplay(SalesDate, Settings.Language);

    public string SalesSearch
    {
        get => salesSearch;
        set
        {
            if (Set(ref salesSearch, value)) ApplySalesFilter();
        }
    }

    /// <summary>
    /// Null is stored as an empty string, which the filter treats as all categories.
    /// </summary>
    public string SelectedCategoryId
    {
        get => selectedCategoryId;
        set
        {
            if (Set(ref selectedCategoryId, value ?? "")) ApplySalesFilter();
        }
    }

    public string SalesStatus { get => salesStatus; set => Set(ref salesStatus, value); }
    public bool IsSalesLocked { get; private set; }
    public bool IsSalesEditable => !IsSalesLocked;
    public string DayState => Localization.T(IsSalesLocked ? "Locked" : "Open");

    public decimal Cash
    {
        get => cash;
        // Negative input is stored as 0, for example -5 becomes 0. The change is then checked
        // against the stored snapshot before the totals are raised.
        set { if (Set(ref cash, Math.Max(0, value))) { MarkSalesChanged(); RefreshTotals(); } }
    }
    public decimal Card
    {
        get => card;
        set { if (Set(ref card, Math.Max(0, value))) { MarkSalesChanged(); RefreshTotals(); } }
    }
    /// <summary>
    /// Summed over allSalesLines rather than the filtered SalesLines, so a search or category
    /// filter never changes the day's totals.
    /// </summary>
    public decimal OriginalSales => Calculations.Round(allSalesLines.Sum(line => line.Total));
    public decimal TotalDiscountAmount
    {
        get => totalDiscountAmount;
        set { if (Set(ref totalDiscountAmount, Math.Max(0, value))) { MarkSalesChanged(); RefreshTotals(); } }
    }
    public decimal TotalDiscounts => TotalDiscountAmount;
    /// <summary>
    /// The discount is taken off the line totals; for example, lines worth 120 with a discount of
    /// 20 give 100.
    /// </summary>
    public decimal CalculatedSales => Calculations.Round(OriginalSales - TotalDiscountAmount);
    public decimal OriginalGrossProductProfit => Calculations.Round(allSalesLines.Sum(line => line.TotalProfit));
    /// <summary>
    /// The whole discount comes off profit too. Line profit of 45 with a discount of 20 gives 25.
    /// </summary>
    public decimal GrossProductProfit => Calculations.Round(OriginalGrossProductProfit - TotalDiscountAmount);
    public decimal TotalDamagedCost => Calculations.Round(DamagedItems.Sum(item => item.TotalDamageCost));
    public decimal ActualReceived => Calculations.Round(Cash + Card);
    public decimal Difference => Calculations.Difference(Cash, Card, CalculatedSales);
    public decimal CardFee => Calculations.CardFee(Card, Settings.CardFeePercent);
    /// <summary>
    /// A date with nothing stored and nothing entered shows 0 for employee pay and net, instead of
    /// a pay computed from zero sales.
    /// </summary>
    public bool IsEmptyUnsavedSalesDay => !hasPersistedSalesDay && !HasSalesActivity;
    /// <summary>
    /// Any non-zero money input, any non-zero quantity, any damaged item or any daily expense
    /// stored for the date counts as activity. The last check queries the repository, so an expense
    /// alone makes the day non-empty.
    /// </summary>
    private bool HasSalesActivity => Cash != 0 || Card != 0 || TotalDiscountAmount != 0 || EmployeeBonus != 0
                                     || allSalesLines.Any(line => line.Quantity != 0) || DamagedItems.Count > 0
                                     || CurrentDailyExpenses != 0;
    /// <summary>
    /// The pay formula lives in Calculations; here it is only suppressed for an empty unsaved day.
    /// </summary>
    public decimal CalculatedEmployeePay => IsEmptyUnsavedSalesDay ? 0m : Calculations.EmployeePay(CalculatedSales, Settings);
    public decimal EmployeeBonus
    {
        get => employeeBonus;
        set { if (Set(ref employeeBonus, Math.Max(0, value))) { MarkSalesChanged(); RefreshTotals(); } }
    }
    public decimal EmployeePay => IsEmptyUnsavedSalesDay ? 0m : Calculations.FinalEmployeePay(CalculatedSales, Settings, EmployeeBonus);
    /// <summary>
    /// Queried from the repository on every read rather than cached, so it picks up expenses saved
    /// elsewhere once RefreshTotals raises it.
    /// </summary>
    public decimal CurrentDailyExpenses => repository.DailyExpenses(SalesDate);
    public decimal DailyNet => IsEmptyUnsavedSalesDay ? 0m : Calculations.DailyNet(GrossProductProfit, EmployeePay, CardFee, CurrentDailyExpenses, TotalDamagedCost);

    /// <summary>
    /// The formula text reuses the settings. With base pay 50, threshold 100, bonus 5, sales 350
    /// and employee bonus 10, the middle term is floor(350 / 100) = 3, giving "50.00 + 3 × 5.00 +
    /// 10.00 = …". The final figure comes from EmployeePay, not from this text. A threshold below 1
    /// is treated as 1 so the division cannot fail.
    /// </summary>
    public string PayExplanation => IsEmptyUnsavedSalesDay
        ? $"{0:N2} = {0:N2} {CurrencySymbol}"
        : $"{Settings.BasePay:N2} + {Math.Floor(CalculatedSales / Math.Max(1, Settings.Threshold)):N0} × {Settings.Bonus:N2} + {EmployeeBonus:N2} = {EmployeePay:N2} {CurrencySymbol}";

    public Visibility NoProductsVisibility => SalesLines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NoManagedProductsVisibility => Products.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public string ProductsCountLabel => FormatProductsCount(Products.Count, Localization.CurrentLanguage);

    /// <summary>
    /// Only a count of exactly 1 uses the singular key; 0 and every larger count use the plural.
    /// </summary>
    internal static string FormatProductsCount(int count, string language)
        => $"{count} {Localization.Translate(count == 1 ? "Product" : "Products", language)}";

    public string ProductSearch
    {
        get => productSearch;
        // Each change of the search text reloads the product list from the repository.
        set { if (Set(ref productSearch, value)) LoadProducts(); }
    }

    public ProductFilter ProductFilter
    {
        get => productFilter;
        // Each filter change reloads the list and clears the product being edited.
        set { if (Set(ref productFilter, value)) LoadProducts(); }
    }

    public Product? EditingProduct { get => editingProduct; set => Set(ref editingProduct, value); }
    public Expense? EditingExpense { get => editingExpense; set => Set(ref editingExpense, value); }

    /// <summary>
    /// The time part is dropped. In Custom mode the list comes from the from and to dates instead,
    /// so only SelectedExpenseTotal is raised.
    /// </summary>
    public DateTime ExpenseDate
    {
        get => expenseDate;
        set
        {
            if (Set(ref expenseDate, value.Date))
            {
                Raise(nameof(SelectedExpenseTotal));
                if (ExpenseMode != "Custom") LoadExpenses();
            }
        }
    }

    /// <summary>
    /// Null becomes "Day". A change raises the mode flags and reloads, because the range
    /// LoadExpenses builds depends on the mode.
    /// </summary>
    public string ExpenseMode
    {
        get => expenseMode;
        set
        {
            if (!Set(ref expenseMode, value ?? "Day")) return;
            Raise(nameof(IsExpenseDayMode));
            Raise(nameof(IsExpenseMonthMode));
            Raise(nameof(IsExpenseCustomMode));
            Raise(nameof(ShowExpensePrimaryDate));
            LoadExpenses();
        }
    }
    public bool IsExpenseDayMode => ExpenseMode == "Day";
    public bool IsExpenseMonthMode => ExpenseMode == "Month";
    public bool IsExpenseCustomMode => ExpenseMode == "Custom";
    public bool ShowExpensePrimaryDate => !IsExpenseCustomMode;
    public DateTime ExpenseFromDate
    {
        get => expenseFromDate;
        // These two dates matter only in Custom mode, so other modes just store them without
        // reloading.
        set { if (Set(ref expenseFromDate, value.Date) && ExpenseMode == "Custom") LoadExpenses(); }
    }
    public DateTime ExpenseToDate
    {
        get => expenseToDate;
        set { if (Set(ref expenseToDate, value.Date) && ExpenseMode == "Custom") LoadExpenses(); }
    }
    public string ExpenseTypeFilter
    {
        get => expenseTypeFilter;
        set { if (Set(ref expenseTypeFilter, value ?? "All")) LoadExpenses(); }
    }
    /// <summary>
    /// Sums only "Daily" expenses on ExpenseDate among the loaded list. It therefore depends on the
    /// current range and type filter; with the type filter set to another type it is 0.
    /// </summary>
    public decimal SelectedExpenseTotal => Expenses
        .Where(expense => expense.Date.Date == ExpenseDate.Date && expense.Type == "Daily")
        .Sum(expense => expense.Amount);
    /// <summary>
    /// The total of whatever the current range and type filter loaded.
    /// </summary>
    public decimal ExpenseListTotal => Expenses.Sum(expense => expense.Amount);
    public Visibility NoExpensesVisibility => Expenses.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Any value other than "Monthly", including null, is stored as "Daily".
    /// </summary>
    public string DashboardMode
    {
        get => dashboardMode;
        set { if (Set(ref dashboardMode, value == "Monthly" ? "Monthly" : "Daily")) { Raise(nameof(IsDashboardDaily)); Raise(nameof(IsDashboardMonthly)); Raise(nameof(DashboardReportActionLabel)); LoadDashboard(); } }
    }
    public bool IsDashboardDaily => DashboardMode == "Daily";
    public bool IsDashboardMonthly => DashboardMode == "Monthly";
    public DateTime DashboardDate
    {
        get => dashboardDate;
        // Only the daily view depends on this date, so monthly mode stores it without reloading.
        set { if (Set(ref dashboardDate, value.Date) && IsDashboardDaily) LoadDashboard(); }
    }
    public DateTime DashboardMonthDate
    {
        get => dashboardMonthDate;
        // Values are reduced to the first of their month before comparing. Picking the 17th of the
        // current month therefore changes nothing and does not reload.
        set
        {
            var normalized = new DateTime(value.Year, value.Month, 1);
            if (Set(ref dashboardMonthDate, normalized))
            {
                Raise(nameof(DashboardMonth));
                Raise(nameof(DashboardYear));
                if (IsDashboardMonthly) LoadDashboard();
            }
        }
    }
    public int DashboardMonth
    {
        get => DashboardMonthDate.Month;
        // Values outside 1 to 12 and the current month are ignored. The result is always the first
        // of the chosen month, so no invalid day can arise.
        set { if (value is >= 1 and <= 12 && value != DashboardMonthDate.Month) DashboardMonthDate = new DateTime(DashboardMonthDate.Year, value, 1); }
    }
    public int DashboardYear
    {
        get => DashboardMonthDate.Year;
        set { if (value >= 1 && value != DashboardMonthDate.Year) DashboardMonthDate = new DateTime(value, DashboardMonthDate.Month, 1); }
    }
    public string DashboardDateText => Localization.FormatLongDateDisplay(DashboardDate, Settings.Language);
    public string DashboardTodayLabel => Localization.T("Today");
    /// <summary>
    /// Picks a fixed subtitle by language code; any code other than ar and ru gets the English
    /// text.
    /// </summary>
    public string DashboardReportsSubtitle => Settings.Language switch { "ar" => "عرض التقارير اليومية والشهرية", "ru" => "Ежедневные и ежемесячные отчёты", _ => "View daily and monthly reports" };
    public string DashboardReportActionLabel => Localization.Translate(IsDashboardMonthly ? "ViewMonthlyReport" : "ViewDailyReport", Settings.Language);
    public decimal TodaySales => TodaySummary?.GrossSales ?? 0m;
    public decimal TodayGross => TodaySummary?.GrossProfit ?? 0m;
    /// <summary>
    /// When the selected day has no recorded summary, the daily expenses are still queried from the
    /// repository, so expenses on an unrecorded day show up here.
    /// </summary>
    public decimal TodayExpenses => TodaySummary?.DailyExpense ?? repository.DailyExpenses(DashboardDate);
    public decimal TodayNet => TodaySummary?.NetProfit ?? 0m;
    public int TodayUnits => DashboardCategories.Sum(category => category.Units);
    /// <summary>
    /// Monthly mode reads the repository's monthly financial summary; daily mode reads the selected
    /// day's summary from RecentDays.
    /// </summary>
    public decimal DashboardSales => IsDashboardMonthly ? dashboardSummary.TotalSales : TodaySales;
    public decimal DashboardGross => IsDashboardMonthly ? dashboardSummary.GrossProductProfit : TodayGross;
    public decimal DashboardNet => IsDashboardMonthly ? dashboardSummary.FinalNetProfit : TodayNet;
    public decimal DashboardExpenses => IsDashboardMonthly ? dashboardSummary.MonthlyFixedExpenses : TodayExpenses;
    /// <summary>
    /// In monthly mode this slot shows the number of recorded days in the month, not units sold;
    /// the label switches to match.
    /// </summary>
    public int DashboardUnits => IsDashboardMonthly ? dashboardRecordedDays : TodayUnits;
    public string DashboardSalesLabel => Localization.T(IsDashboardMonthly ? "TotalSales" : "TodaySales");
    public string DashboardNetLabel => Localization.T(IsDashboardMonthly ? "FinalMonthlyNetProfit" : "NetProfit");
    public string DashboardExpensesLabel => Localization.T(IsDashboardMonthly ? "MonthlyFixedExpenses" : "DailyExpenses");
    public string DashboardUnitsLabel => Localization.T(IsDashboardMonthly ? "RecordedDays" : "UnitsSold");
    public string DashboardRecentDaysLabel => Localization.T(IsDashboardMonthly ? "RecentFiveDaysInMonth" : "RecentFiveDays");
    /// <summary>
    /// In daily mode RecentDays holds the five newest recorded days up to and including
    /// DashboardDate, so the selected day, if recorded, is the first entry.
    /// </summary>
    public DaySummary? TodaySummary => RecentDays.FirstOrDefault(day => day.Date.Date == DashboardDate.Date);
    /// <summary>
    /// RecentDays is sorted newest first, so the first entry is the latest recorded day in the
    /// loaded range.
    /// </summary>
    public DateTime? LastRecordedDay => RecentDays.FirstOrDefault()?.Date;
    public string LastRecordedDayText => LastRecordedDay is { } day
        ? Localization.FormatLongDateDisplay(day, Settings.Language)
        : Localization.T("NoRecordedDay");
    /// <summary>
    /// Counts whole days from the last recorded day to the dashboard date, never below 0. A
    /// dashboard date of the 10th and a last day of the 7th gives 3. Monthly mode shows nothing.
    /// </summary>
    public string LastRecordedDayAge => !IsDashboardMonthly && LastRecordedDay is { } lastDay
        ? string.Format(CultureInfo.CurrentCulture, Localization.T("DaysAgoFormat"), Math.Max(0, (DashboardDate.Date - lastDay.Date).Days))
        : "";
    public string DatabaseFolderPath => Path.GetDirectoryName(repository.DatabasePath) ?? repository.DatabasePath;
    /// <summary>
    /// Looks at the backup folder on disk on every read and returns the newest write time among
    /// files ending in .db only. A missing folder or no matching files gives the "no backup" text.
    /// </summary>
    public string LatestBackupText
    {
        get
        {
            if (!Directory.Exists(repository.BackupFolder)) return Localization.T("NoBackupYet");
            var latestWriteTime = Directory.GetFiles(repository.BackupFolder, "*.db").Select(File.GetLastWriteTime).OrderByDescending(value => value).FirstOrDefault();
            return latestWriteTime == default ? Localization.T("NoBackupYet") : latestWriteTime.ToString("g", CultureInfo.CurrentCulture);
        }
    }
    /// <summary>
    /// Unlike LatestBackupText, this takes the first entry of the repository's backup list.
    /// </summary>
    public string LatestBackupFileName => repository.RecentBackups().FirstOrDefault()?.FileName ?? Localization.T("NoBackupYet");
    public Visibility NoRecentVisibility => RecentDays.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NoDashboardCategoriesVisibility => DashboardCategories.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The time part is dropped. A change re-raises the month and year selectors and reloads the
    /// report unless OpenDashboardReport is setting the date.
    /// </summary>
    public DateTime ReportDate
    {
        get => reportDate;
        set
        {
            if (Set(ref reportDate, value.Date))
            {
                Raise(nameof(ReportMonth));
                Raise(nameof(ReportYear));
                if (!synchronizingDashboardReport) LoadReport();
            }
        }
    }

    public int ReportMonth
    {
        get => reportDate.Month;
        // Choosing a month moves to its first day, so a date on the 31st can switch to a shorter
        // month without becoming invalid.
        set { if (value is >= 1 and <= 12 && value != reportDate.Month) ReportDate = new DateTime(reportDate.Year, value, 1); }
    }

    public int ReportYear
    {
        get => reportDate.Year;
        set { if (value >= 1 && value != reportDate.Year) ReportDate = new DateTime(value, reportDate.Month, 1); }
    }

    /// <summary>
    /// Stored with its time; ReportRange uses only the date parts.
    /// </summary>
    public DateTime ReportFromDate
    {
        get => reportFromDate;
        set { if (Set(ref reportFromDate, value)) LoadReport(); }
    }

    public DateTime ReportToDate
    {
        get => reportToDate;
        set { if (Set(ref reportToDate, value)) LoadReport(); }
    }

    /// <summary>
    /// A change re-raises the mode flags and the result label, then reloads the report unless
    /// OpenDashboardReport is switching modes.
    /// </summary>
    public string ReportMode
    {
        get => reportMode;
        set
        {
            if (!Set(ref reportMode, value)) return;
            Raise(nameof(IsDailyReport));
            Raise(nameof(IsMonthlyReport));
            Raise(nameof(IsCustomReport));
            Raise(nameof(IsSingleDateReport));
            Raise(nameof(ReportResultLabel));
            if (!synchronizingDashboardReport) LoadReport();
        }
    }
    public bool IsDailyReport => ReportMode == "Daily";
    public bool IsMonthlyReport => ReportMode == "Monthly";
    public bool IsCustomReport => ReportMode == "Custom";
    public bool IsSingleDateReport => !IsCustomReport;
    public decimal ReportSales => reportSummary.TotalSales;
    public decimal ReportOriginalSales => reportSummary.OriginalSales;
    public decimal ReportGross => reportSummary.GrossProductProfit;
    public decimal ReportOriginalGross => reportSummary.OriginalGrossProfit;
    public decimal ReportDiscounts => reportSummary.TotalDiscounts;
    public decimal ReportDamagedCost => reportSummary.DamagedItemsCost;
    public decimal ReportBaseSalary => reportSummary.BaseSalary;
    public decimal ReportEmployeeBonus => reportSummary.EmployeeBonus;
    public decimal ReportEmployeeCost => reportSummary.EmployeeCost;
    public decimal ReportCardFees => reportSummary.CardFees;
    public decimal ReportDailyExpenses => reportSummary.DailyExpenses;
    public decimal ReportMonthlyExpenses => reportSummary.MonthlyFixedExpenses;
    public decimal ReportTaxReserve => reportSummary.MonthlyTaxReserve;
    public decimal ReportActualTaxPayments => reportSummary.ActualTaxPayments;
    /// <summary>
    /// Adds six cost lines from the summary. Discounts and actual tax payments are not part of this
    /// figure.
    /// </summary>
    public decimal ReportTotalExpenses => ReportEmployeeCost + ReportCardFees + ReportDailyExpenses + ReportDamagedCost + ReportMonthlyExpenses + ReportTaxReserve;
    public decimal ReportNet => reportSummary.FinalNetProfit;
    public string ReportResultLabel => Localization.T(IsMonthlyReport ? "FinalMonthlyNetProfit" : IsDailyReport ? "DailyNetProfit" : "OperationalNetResult");
    public string BackupStatus { get => backupStatus; set => Set(ref backupStatus, value); }
    public bool HasUnsavedSalesChanges => hasUnsavedSalesChanges;

    /// <summary>
    /// Staying on the same date always succeeds. Otherwise unsaved changes must be resolved first,
    /// and a cancel or a failed save leaves the date unchanged and returns false.
    /// </summary>
    public bool TryChangeSalesDate(DateTime targetDate, UnsavedSalesChangesChoice choice)
    {
        if (targetDate.Date == SalesDate.Date) return true;
        if (!ResolveUnsavedSalesChanges(choice)) return false;
        SalesDate = targetDate.Date;
        return true;
    }

    /// <summary>
    /// For callers that already have the user's choice. It skips the
    /// UnsavedSalesNavigationRequested event and applies the choice directly when leaving page 1.
    /// </summary>
    public bool TryNavigateAfterResolvingSalesChanges(int targetPage, UnsavedSalesChangesChoice choice)
    {
        if (targetPage == SelectedPage) return true;
        if (SelectedPage == 1 && targetPage != 1 && !ResolveUnsavedSalesChanges(choice)) return false;
        SelectedPage = targetPage;
        return true;
    }

    /// <summary>
    /// With nothing unsaved every choice succeeds. Otherwise only SaveAndContinue (the result of
    /// the save) or DiscardChanges can return true; any other choice returns false so the user
    /// stays.
    /// </summary>
    public bool ResolveUnsavedSalesChanges(UnsavedSalesChangesChoice choice)
    {
        if (!HasUnsavedSalesChanges) return true;
        return choice switch
        {
            UnsavedSalesChangesChoice.SaveAndContinue => TrySaveSales(),
            UnsavedSalesChangesChoice.DiscardChanges => DiscardSalesChanges(),
            _ => false
        };
    }

    /// <summary>
    /// Discarding is a reload of the stored day, which also takes a fresh snapshot and clears the
    /// dirty flag.
    /// </summary>
    public bool DiscardSalesChanges()
    {
        LoadSales();
        return true;
    }
    public string BackupFolder => repository.BackupFolder;
    public ObservableCollection<CurrencyOption> CurrencyOptions => currencyOptions;
    /// <summary>
    /// Once the repository reports financial data the change is refused. Raising the property
    /// anyway makes the bound selector show the stored currency again. An accepted change saves and
    /// reloads every view from the store.
    /// </summary>
    public string BaseCurrency
    {
        get => Settings.BaseCurrency;
        set
        {
            var normalized = CurrencyCatalog.Normalize(value);
            if (Settings.BaseCurrency == normalized) return;
            if (!CanChangeBaseCurrency)
            {
                Raise(nameof(BaseCurrency));
                return;
            }
            Settings.BaseCurrency = normalized;
            repository.SaveSettings(Settings);
            ReloadAll();
            RaiseAll();
        }
    }
    public string CurrencySymbol => CurrencyCatalog.Symbol(Settings.BaseCurrency);
    public bool CanChangeBaseCurrency => !repository.HasFinancialData;
    public string BaseCurrencyLockText => Localization.T("BaseCurrencyLock");
    public string DatabaseFilePath => repository.DatabasePath;
    /// <summary>
    /// Uses the informational version with everything from the first '+' removed, so "1.2.0+build"
    /// shows as "1.2.0". It falls back to the assembly version and then to an empty string.
    /// </summary>
    public string ApplicationVersion => typeof(App).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
        .FirstOrDefault()?.InformationalVersion.Split('+')[0]
        ?? typeof(App).Assembly.GetName().Version?.ToString() ?? "";

    /// <summary>
    /// The selectors load first because their year lists are built around the current report and
    /// dashboard years. Categories load before products and sales so filters and category names
    /// exist when the lines are built.
    /// </summary>
    private void ReloadAll(bool preserveSalesDraft = false)
    {
        LoadReportSelectors();
        LoadDashboardSelectors();
        LoadProductFilters();
        LoadCategories();
        LoadProducts();
        LoadExpenses();
        if (preserveSalesDraft)
        {
            ReloadSalesPresentationPreservingDraft();
        }
        else LoadSales();
        LoadDashboard();
        LoadReport();
        LoadBackups();
        Raise(nameof(FlowDirection));
        Raise(nameof(ProductNameFlow));
        Raise(nameof(SalesDateText));
        Raise(nameof(SelectedExpenseTotal));
    }
    /// <summary>
    /// Rebuilds the sales lines with names in the current language while keeping the user's unsaved
    /// values. The draft is copied out, LoadSales replaces everything, and the values are written
    /// back with loading set so the writes are not treated as edits.
    /// </summary>
    private void ReloadSalesPresentationPreservingDraft()
    {
        var draftCash = cash;
        var draftCard = card;
        var draftDiscount = totalDiscountAmount;
        var draftBonus = employeeBonus;
        // Quantities are matched back by ProductId; a product that is not among the reloaded lines
        // gets no draft quantity.
        var draftQuantities = allSalesLines.ToDictionary(line => line.ProductId, line => line.Quantity);
        var draftDamage = DamagedItems.ToList();
        LoadSales();
        loading = true;
        cash = draftCash;
        card = draftCard;
        totalDiscountAmount = draftDiscount;
        employeeBonus = draftBonus;
        foreach (var line in allSalesLines)
        {
            if (draftQuantities.TryGetValue(line.ProductId, out var quantity)) line.Quantity = quantity;
        }
        DamagedItems.Clear();
        foreach (var item in draftDamage) DamagedItems.Add(item);
        loading = false;
        ApplySalesFilter();
        // The restored draft was unsaved before the reload, so the dirty flag is set again after
        // LoadSales cleared it.
        SetSalesDirty(true);
        Raise(nameof(Cash));
        Raise(nameof(Card));
        RefreshTotals();
    }
    /// <summary>
    /// Rebuilt from the repository's list and followed by the visibility that depends on its count.
    /// </summary>
    private void LoadBackups()
    {
        RecentBackups.Clear();
        foreach (var backup in repository.RecentBackups()) RecentBackups.Add(backup);
        Raise(nameof(NoRecentBackupsVisibility));
    }

    private void LoadReportSelectors()
    {
        ReportMonths.Clear();
        foreach (var month in ReportPresentation.GregorianMonths(Settings.Language)) ReportMonths.Add(month);
        ReportYears.Clear();
        // The year list always covers five years either side of today and one year either side of
        // the selected report year. With today in year Y and a report year of Y-15, it runs from
        // Y-16 to Y+5.
        for (var year = Math.Min(DateTime.Today.Year - 5, ReportYear - 1); year <= Math.Max(DateTime.Today.Year + 5, ReportYear + 1); year++) ReportYears.Add(year);
    }

    private void LoadDashboardSelectors()
    {
        DashboardMonths.Clear();
        foreach (var month in ReportPresentation.GregorianMonths(Settings.Language)) DashboardMonths.Add(month);
        DashboardYears.Clear();
        for (var year = Math.Min(DateTime.Today.Year - 5, DashboardYear - 1); year <= Math.Max(DateTime.Today.Year + 5, DashboardYear + 1); year++) DashboardYears.Add(year);
    }

    private void LoadCategories()
    {
        Categories.Clear();
        CategoryFilters.Clear();
        // The "All" entry has an empty id, which ApplySalesFilter treats as no category filter.
        AllCategoryFilter = new SalesCategoryFilter("", Localization.T("All"), CategoryIconCatalog.Resolve("home").Data);
        Raise(nameof(AllCategoryFilter));
        foreach (var category in repository.Categories(Settings.Language, false))
        {
            Categories.Add(category);
            CategoryFilters.Add(new SalesCategoryFilter(
                category.Id,
                category.DisplayName,
                CategoryIconCatalog.Resolve(category.IconKey).Data));
        }
        // If the selected category is no longer listed after the reload, the selection falls back
        // to all categories.
        if (!string.IsNullOrEmpty(SelectedCategoryId) && CategoryFilters.All(category => category.Id != SelectedCategoryId))
        {
            SelectedCategoryId = "";
        }
    }

    private void LoadProductFilters()
    {
        ProductFilters.Clear();
        ProductFilters.Add(new ProductFilterChoice(ProductFilter.Active, Localization.T("Active")));
        ProductFilters.Add(new ProductFilterChoice(ProductFilter.Archived, Localization.T("Archived")));
        ProductFilters.Add(new ProductFilterChoice(ProductFilter.All, Localization.T("All")));
    }

    private void LoadProducts()
    {
        Products.Clear();
        foreach (var product in repository.Products(Settings.Language, ProductFilter, ProductSearch)) Products.Add(product);
        // A reload always ends any product edit in progress.
        EditingProduct = null;
        Raise(nameof(NoManagedProductsVisibility));
        Raise(nameof(ProductsCountLabel));
    }

    /// <summary>
    /// Builds a start and an end-exclusive range from the mode: one day, the calendar month of
    /// ExpenseDate, or the custom dates with one day added to the end.
    /// </summary>
    private void LoadExpenses()
    {
        var start = ExpenseMode switch
        {
            "Month" => new DateTime(ExpenseDate.Year, ExpenseDate.Month, 1),
            "Custom" => ExpenseFromDate.Date,
            _ => ExpenseDate.Date
        };
        var end = ExpenseMode switch
        {
            "Month" => start.AddMonths(1),
            "Custom" => ExpenseToDate.Date.AddDays(1),
            _ => start.AddDays(1)
        };
        Expenses.Clear();
        // With the custom from date after the to date, the end can fall before the start. For
        // example, from the 10th to the 5th gives an end of the 6th, and the list stays empty.
        if (end >= start)
        {
            foreach (var expense in repository.Expenses(start, end)
                         .Where(expense => ExpenseTypeFilter == "All" || ExpenseTypes.Normalize(expense.Type) == ExpenseTypeFilter))
                Expenses.Add(expense);
        }

        EditingExpense = null;
        Raise(nameof(SelectedExpenseTotal));
        Raise(nameof(ExpenseListTotal));
        Raise(nameof(NoExpensesVisibility));
    }

    /// <summary>
    /// Daily mode fetches every recorded day from the earliest date up to the end of DashboardDate
    /// and keeps the five newest. Monthly mode fetches the chosen month and also asks the
    /// repository for a monthly financial summary and the count of recorded days.
    /// </summary>
    private void LoadDashboard()
    {
        var start = IsDashboardMonthly ? DashboardMonthDate : DashboardDate.Date;
        var end = IsDashboardMonthly ? start.AddMonths(1) : start.AddDays(1);
        var days = IsDashboardMonthly ? repository.Days(start, end) : repository.Days(DateTime.MinValue.Date, end);
        dashboardRecordedDays = IsDashboardMonthly ? days.Count : 0;
        dashboardSummary = IsDashboardMonthly
            ? repository.FinancialSummary(start, end, Settings, ReportPeriodKind.Monthly)
            : new FinancialSummary(0, 0, 0, 0, 0, 0, 0, 0);
        RecentDays.Clear();
        foreach (var day in days.OrderByDescending(day => day.Date).Take(5)) RecentDays.Add(day);
        var categories = repository.CategorySummary(start, end, Settings.Language);
        var total = categories.Sum(item => item.Sales);
        var maximum = categories.Count == 0 ? 0 : categories.Max(item => item.Sales);
        DashboardCategories.Clear();
        // Bars are scaled so the best-selling category is 125 high and none is below 4. With sales
        // of 200 and 50 the heights are 125 and 31.25, and the percentages are 80 and 20, rounded
        // to one decimal.
        foreach (var item in categories) DashboardCategories.Add(item with
        {
            BarHeight = maximum <= 0 ? 4 : Math.Max(4, (double)(item.Sales / maximum) * 125),
            Percentage = total <= 0 ? 0 : Math.Round(item.Sales / total * 100, 1)
        });
        Raise(nameof(DashboardDateText));
        Raise(nameof(DashboardTodayLabel));
        Raise(nameof(DashboardReportsSubtitle));
        Raise(nameof(TodaySales));
        Raise(nameof(TodayGross));
        Raise(nameof(TodayExpenses));
        Raise(nameof(TodayNet));
        Raise(nameof(TodayUnits));
        Raise(nameof(DashboardSales));
        Raise(nameof(DashboardGross));
        Raise(nameof(DashboardNet));
        Raise(nameof(DashboardExpenses));
        Raise(nameof(DashboardUnits));
        Raise(nameof(DashboardSalesLabel));
        Raise(nameof(DashboardNetLabel));
        Raise(nameof(DashboardExpensesLabel));
        Raise(nameof(DashboardUnitsLabel));
        Raise(nameof(DashboardRecentDaysLabel));
        Raise(nameof(LastRecordedDay));
        Raise(nameof(LastRecordedDayText));
        Raise(nameof(LastRecordedDayAge));
        Raise(nameof(DatabaseFolderPath));
        Raise(nameof(LatestBackupText));
        Raise(nameof(LatestBackupFileName));
        Raise(nameof(NoRecentVisibility));
        Raise(nameof(NoDashboardCategoriesVisibility));
    }

    /// <summary>
    /// Rebuilds the whole sales draft for SalesDate from the store. Money values go straight into
    /// the fields so no setter marks them as edits, and the loading flag keeps line changes from
    /// being tracked until the snapshot is taken.
    /// </summary>
    private void LoadSales()
    {
        if (loading) return;
        loading = true;
        SalesLines.Clear();
        allSalesLines.Clear();
        DamagedItems.Clear();
        var existing = repository.Sale(SalesDate);
        cash = existing?.Cash ?? 0;
        card = existing?.Card ?? 0;
        totalDiscountAmount = existing?.TotalDiscountAmount ?? 0;
        employeeBonus = existing?.EmployeeBonus ?? 0;
        IsSalesLocked = existing?.Locked ?? false;
        foreach (var item in repository.DamagedItems(SalesDate)) DamagedItems.Add(item);

        // Products are keyed by id so stored items can be checked against them.
        var products = repository.Products(Settings.Language, true, "").ToDictionary(product => product.Id);
        var categories = repository.Categories(Settings.Language, true).ToDictionary(category => category.Id, category => category.DisplayName);
        // Active products, plus inactive ones that have a stored item on this day, so a day keeps
        // the lines it was saved with.
        foreach (var product in products.Values.Where(product => product.Active || existing?.Items.ContainsKey(product.Id) == true))
        {
            SaleItemSnapshot? saved = null;
            existing?.Items.TryGetValue(product.Id, out saved);
            // Stored values take precedence over the current product record, so a saved day keeps
            // the name, category and prices it was saved with.
            var categoryId = saved?.CategoryId ?? product.CategoryId;
            var price = saved?.UnitSelling ?? product.Selling;
            var purchase = saved?.UnitPurchase ?? product.Purchase;
            var line = new SaleLine
            {
                ProductId = product.Id,
                Name = saved?.Name ?? product.Name,
                AlternativeName1 = product.AlternativeName1,
                AlternativeName2 = product.AlternativeName2,
                CategoryId = categoryId,
                CategoryName = categories.GetValueOrDefault(categoryId, product.DisplayCategory),
                ImagePath = product.ImagePath,
                Price = price,
                Profit = Calculations.Profit(purchase, price),
                Quantity = saved?.Quantity ?? 0,
                Changed = () => { MarkSalesChanged(); RefreshTotals(); }
            };
            allSalesLines.Add(line);
        }
        // Stored items whose product is no longer in the product list are rebuilt from the stored
        // values alone. Their category name falls back to the raw category id when the category is
        // gone.
        foreach (var pair in existing?.Items.Where(pair => !products.ContainsKey(pair.Key)) ?? [])
        {
            var item = pair.Value;
            allSalesLines.Add(new SaleLine
            {
                ProductId = pair.Key,
                Name = item.Name,
                CategoryId = item.CategoryId,
                CategoryName = categories.GetValueOrDefault(item.CategoryId, item.CategoryId),
                Price = item.UnitSelling,
                Profit = Calculations.Profit(item.UnitPurchase, item.UnitSelling),
                Quantity = item.Quantity,
                Changed = () => { MarkSalesChanged(); RefreshTotals(); }
            });
        }
        hasPersistedSalesDay = existing is not null;
        loading = false;
        // The snapshot is taken after loading is cleared and before the dirty flag is reset, so
        // MarkSalesChanged compares later edits against exactly what was loaded.
        persistedSalesSnapshot = SalesDraftSnapshot.Capture(Cash, Card, TotalDiscountAmount, EmployeeBonus, allSalesLines, DamagedItems);
        SetSalesDirty(false);
        ApplySalesFilter();
        // A locked day always shows the locked text. Otherwise it shows "balanced" when the
        // difference is 0, or the difference with the currency symbol.
        SalesStatus = IsSalesLocked ? Localization.T("LockedDay") : Difference == 0 ? Localization.T("Balanced") : $"{Localization.T("Difference")}: {Difference:N2} {CurrencySymbol}";
        Raise(nameof(Cash));
        Raise(nameof(Card));
        Raise(nameof(TotalDiscountAmount));
        Raise(nameof(EmployeeBonus));
        Raise(nameof(IsSalesLocked));
        Raise(nameof(IsSalesEditable));
        Raise(nameof(DayState));
        Raise(nameof(IsEmptyUnsavedSalesDay));
        RefreshTotals();
    }

    /// <summary>
    /// Keeps lines that match the selected category (all when empty) and whose name or either
    /// alternative name contains the search text, ignoring case. A blank or whitespace search
    /// matches everything.
    /// </summary>
    private void ApplySalesFilter()
    {
        SalesLines.Clear();
        foreach (var line in allSalesLines.Where(line => (string.IsNullOrEmpty(SelectedCategoryId) || line.CategoryId == SelectedCategoryId)
            && (string.IsNullOrWhiteSpace(SalesSearch) || line.Name.Contains(SalesSearch, StringComparison.OrdinalIgnoreCase)
                                                        || line.AlternativeName1?.Contains(SalesSearch, StringComparison.OrdinalIgnoreCase) == true
                                                        || line.AlternativeName2?.Contains(SalesSearch, StringComparison.OrdinalIgnoreCase) == true)))
            SalesLines.Add(line);
        Raise(nameof(NoProductsVisibility));
        RefreshTotals();
    }

    /// <summary>
    /// Raises every derived total so the bound figures re-read them. The balance status is updated
    /// only outside a load and on an open day, so a locked day keeps its locked text.
    /// </summary>
    private void RefreshTotals()
    {
        Raise(nameof(OriginalSales)); Raise(nameof(CalculatedSales)); Raise(nameof(TotalDiscountAmount));
        Raise(nameof(TotalDiscounts)); Raise(nameof(OriginalGrossProductProfit)); Raise(nameof(GrossProductProfit)); Raise(nameof(TotalDamagedCost)); Raise(nameof(ActualReceived)); Raise(nameof(Difference));
        Raise(nameof(CardFee)); Raise(nameof(CalculatedEmployeePay)); Raise(nameof(EmployeeBonus)); Raise(nameof(EmployeePay));
        Raise(nameof(CurrentDailyExpenses)); Raise(nameof(DailyNet)); Raise(nameof(PayExplanation));
        if (!loading && !IsSalesLocked) SalesStatus = Difference == 0 ? Localization.T("Balanced") : $"{Localization.T("Difference")}: {Difference:N2} {CurrencySymbol}";
    }

    /// <summary>
    /// Re-raises the totals so CurrentDailyExpenses, and the net and activity checks built on it,
    /// query the repository again.
    /// </summary>
    private void RefreshSalesExternalExpensePresentation()
    {
        RefreshTotals();
    }

    /// <summary>
    /// Edits on a locked day or during a load never change the flag. Otherwise the day is dirty
    /// when there is no snapshot or the draft no longer matches it.
    /// </summary>
    private void MarkSalesChanged()
    {
        if (!loading && !IsSalesLocked) SetSalesDirty(persistedSalesSnapshot is null || !persistedSalesSnapshot.Matches(
            Cash, Card, TotalDiscountAmount, EmployeeBonus, allSalesLines, DamagedItems));
    }

    private void SetSalesDirty(bool value)
    {
        if (hasUnsavedSalesChanges == value) return;
        hasUnsavedSalesChanges = value;
        Raise(nameof(HasUnsavedSalesChanges));
    }

    private void SaveSales() => TrySaveSales();

    /// <summary>
    /// On success the day, dashboard and report are reloaded from the store, which takes a new
    /// snapshot and clears the dirty flag. The saved status is set after LoadSales so it replaces
    /// the balance text. Any exception is turned into the failed status and a false result.
    /// </summary>
    public bool TrySaveSales()
    {
        try
        {
            repository.SaveSale(
                SalesDate,
                Cash,
                Card,
                allSalesLines,
                Settings,
                TotalDiscountAmount,
                EmployeeBonus,
                DamagedItems);
            LoadSales(); LoadDashboard(); LoadReport();
            SalesStatus = Localization.T("SavedSafely");
            return true;
        }
        catch (Exception)
        {
            SalesStatus = Localization.T("SaveFailed");
            return false;
        }
    }

    /// <summary>
    /// The day must already be stored; otherwise the user is told to save first. Unlocking asks for
    /// confirmation while locking does not, and the day is then reloaded from the store.
    /// </summary>
    private void ToggleLock()
    {
        var day = repository.Sale(SalesDate);
        if (day is null) { MessageBox.Show(Localization.T("SaveDay")); return; }
        if (day.Locked && MessageBox.Show(Localization.T("LockUnlock"), Localization.T("AppName"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        repository.ToggleLock(SalesDate); LoadSales();
    }

    /// <summary>
    /// Loads the day list, financial summary, category summary and the top five products by units
    /// for ReportRange. Products with no units are left out, and ties are ordered by name.
    /// </summary>
    private void LoadReport()
    {
        var (start, end) = ReportRange();
        ReportDays.Clear();
        foreach (var day in repository.Days(start, end)) ReportDays.Add(day);
        reportSummary = repository.FinancialSummary(start, end, Settings, IsMonthlyReport ? ReportPeriodKind.Monthly : IsDailyReport ? ReportPeriodKind.Daily : ReportPeriodKind.Custom);
        ReportCategories.Clear();
        foreach (var category in repository.CategorySummary(start, end, Settings.Language)) ReportCategories.Add(category);
        ReportTopProducts.Clear();
        foreach (var product in repository.ProductMatrix(start, end)
                     .Where(product => product.TotalUnits > 0)
                     .OrderByDescending(product => product.TotalUnits)
                     .ThenBy(product => product.ProductName)
                     .Take(5)) ReportTopProducts.Add(product);
        Raise(nameof(ReportOriginalSales)); Raise(nameof(ReportSales)); Raise(nameof(ReportDiscounts)); Raise(nameof(ReportOriginalGross)); Raise(nameof(ReportGross)); Raise(nameof(ReportDamagedCost)); Raise(nameof(ReportBaseSalary)); Raise(nameof(ReportEmployeeBonus)); Raise(nameof(ReportEmployeeCost)); Raise(nameof(ReportCardFees)); Raise(nameof(ReportDailyExpenses)); Raise(nameof(ReportMonthlyExpenses)); Raise(nameof(ReportTaxReserve)); Raise(nameof(ReportActualTaxPayments)); Raise(nameof(ReportTotalExpenses)); Raise(nameof(ReportNet));
    }

    /// <summary>
    /// The flag stops the ReportDate and ReportMode setters from each loading the report. The
    /// finally block clears it even if an assignment throws, and the report then loads once before
    /// page 4 is shown.
    /// </summary>
    private void OpenDashboardReport()
    {
        synchronizingDashboardReport = true;
        try
        {
            // In monthly mode DashboardMonthDate is already the first of the month, which matches
            // the month range ReportRange builds.
            ReportDate = IsDashboardMonthly ? DashboardMonthDate : DashboardDate;
            ReportMode = IsDashboardMonthly ? "Monthly" : "Daily";
        }
        finally
        {
            synchronizingDashboardReport = false;
        }
        LoadReport();
        SelectedPage = 4;
    }

    private void NavigateToReports()
    {
        if (SelectedPage == 0) OpenDashboardReport();
        else RequestNavigation(4);
    }

    /// <summary>
    /// Every range is end-exclusive: a day gives that day to the next, and a month gives its first
    /// day to the first of the next month. Custom dates are put in order first, so from the 20th to
    /// the 5th gives the 5th up to the 21st.
    /// </summary>
    private (DateTime Start, DateTime End) ReportRange() => IsDailyReport
        ? (ReportDate.Date, ReportDate.Date.AddDays(1))
        : IsMonthlyReport
            ? new(new DateTime(ReportDate.Year, ReportDate.Month, 1), new DateTime(ReportDate.Year, ReportDate.Month, 1).AddMonths(1))
            : (ReportFromDate.Date <= ReportToDate.Date ? ReportFromDate.Date : ReportToDate.Date,
                (ReportFromDate.Date <= ReportToDate.Date ? ReportToDate.Date : ReportFromDate.Date).AddDays(1));

    private void Export()
    {
        try
        {
            var (start, end) = ReportRange();
            // The suffix shows the inclusive range, so a custom range's last date is the exclusive
            // end minus one day.
            var suffix = IsDailyReport ? start.ToString("yyyy_MM_dd") : IsMonthlyReport ? start.ToString("yyyy_MM") : $"{start:yyyy_MM_dd}-{end.AddDays(-1):yyyy_MM_dd}";
            var save = new SaveFileDialog { Filter = Localization.T("ExcelWorkbook") + " (*.xlsx)|*.xlsx", FileName = "Selbetix_" + suffix + ".xlsx" };
            if (save.ShowDialog() != true) return;
            // The repository receives the last included day rather than the exclusive end.
            repository.Export(start, end.AddDays(-1), Settings.Language, save.FileName, IsMonthlyReport ? ReportPeriodKind.Monthly : IsDailyReport ? ReportPeriodKind.Daily : ReportPeriodKind.Custom);
            BackupStatus = Localization.T("Exported");
        }
        catch (Exception)
        {
            MessageBox.Show(Localization.T("ExportFailed"), Localization.T("AppName"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saves the bound settings, applies the language and reloads every view from the store, which
    /// also replaces any unsaved sales draft. Any exception shows a message instead.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            Settings.Language = Language;
            repository.SaveSettings(Settings);
            Localization.Apply(Settings.Language);
            BackupStatus = Localization.T("SettingsSaved");
            ReloadAll();
            RaiseAll();
        }
        catch (Exception)
        {
            MessageBox.Show(Localization.T("SettingsSaveFailed"), Localization.T("AppName"));
        }
    }
    private void CreateManualBackup()
    {
        // Existing files are not prompted about before the save dialog returns, and the extension
        // is added when missing.
        var save = new SaveFileDialog { Filter = "Selbetix Full Backup (*.selbetix-backup)|*.selbetix-backup", DefaultExt = ".selbetix-backup", AddExtension = true, FileName = $"Selbetix_Backup_{DateTime.Now:yyyy-MM-dd_HH-mm}.selbetix-backup", OverwritePrompt = false };
        if (save.ShowDialog() != true) return;
        // The status shows the text the repository returns for the backup, and the backup lists
        // are refreshed.
        try { BackupStatus = Localization.T("BackupCreated") + ": " + repository.CreateFullBackup(save.FileName); LoadBackups(); Raise(nameof(LatestBackupFileName)); }
        catch (Exception) { BackupStatus = Localization.T("BackupFailed"); }
    }

    private void Restore() => Restore(null);

    /// <summary>
    /// With no file given, the user picks one. A name ending in .db is treated as a legacy database
    /// and gets its own confirmation text. The restore runs only after both the confirmation and
    /// the sensitive-operation authorization for the active window.
    /// </summary>
    private void Restore(string? selectedFile)
    {
        var file = selectedFile;
        if (string.IsNullOrWhiteSpace(file))
        {
            var open = new OpenFileDialog { Filter = "Selbetix Full Backup (*.selbetix-backup)|*.selbetix-backup|Legacy database backup (*.db)|*.db" };
            if (open.ShowDialog() != true) return;
            file = open.FileName;
        }
        var legacyOnly = file.EndsWith(".db", StringComparison.OrdinalIgnoreCase);
        if (MessageBox.Show(Localization.T(legacyOnly ? "LegacyRestoreConfirm" : "RestoreConfirm"),
                Localization.T("RestoreBackup"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        if (!SensitiveOperationAuthorization.Request(this, SensitiveOperation.Restore, Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)))
            return;
        try
        {
            var result = repository.Restore(file);
            // A restore replaces stored settings too, so they are copied back into the bound
            // instance and every view reloads.
            LoadStoredSettings();
            BackupStatus = RestoreSuccessMessage(result.IsLegacyDatabaseOnly);
            MessageBox.Show(BackupStatus, Localization.T("AppName"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception error)
        {
            // Every failure is logged through the repository before the localized message is
            // shown.
            repository.LogBackupFailure("Restore", error);
            MessageBox.Show(RestoreFailureMessage(error), Localization.T("RestoreBackup"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Arms are checked in order, so a rollback failure is matched before the general restore
    /// failure. An exception that fits no arm gets the general restore-failed text.
    /// </summary>
    internal static string RestoreFailureMessage(Exception error) => Localization.T(error switch
    {
        FullRestoreException { RollbackFailed: true } => "RestoreRollbackFailed",
        FullRestoreException => "RestoreFailed",
        LegacyBackupImagesMissingException => "LegacyBackupImagesMissing",
        BackupRequiredImageException => "BackupRequiredImageMissing",
        DatabaseCompatibilityException compatibility => compatibility.LocalizationKey,
        InvalidDataException => "InvalidBackup",
        _ => "RestoreFailed"
    });

    internal static string RestoreSuccessMessage(bool legacyDatabaseOnly)
        => Localization.T(legacyDatabaseOnly ? "LegacyBackupRestoreComplete" : "RestoreComplete");

    public void RestoreSpecific(string file) => Restore(file);

    /// <summary>
    /// The folder is created first so opening it in the shell still works before any backup exists.
    /// </summary>
    private void OpenBackups() { Directory.CreateDirectory(repository.BackupFolder); Process.Start(new ProcessStartInfo(repository.BackupFolder) { UseShellExecute = true }); }

    /// <summary>
    /// Does nothing when automatic backups are off or the last successful one was under a minute
    /// ago. Failures do not move lastAutomaticBackup, so a failed attempt is retried on the next
    /// tick.
    /// </summary>
    private void AutomaticBackupTick(object? sender, EventArgs e)
    {
        if (!Settings.AutomaticBackupEnabled || DateTime.Now - lastAutomaticBackup < TimeSpan.FromMinutes(1)) return;
        TryDailyBackup();
    }

    /// <summary>
    /// A success clears the failure flag, records the time and refreshes the backup list. A failure
    /// sets the flag and status and raises AutomaticBackupFailed. A result that is neither leaves
    /// all of these as they were.
    /// </summary>
    public BackupAttemptResult TryDailyBackup()
    {
        var result = repository.TryAutomaticBackupDetailed();
        if (result.Succeeded)
        {
            HasAutomaticBackupFailure = false;
            lastAutomaticBackup = DateTime.Now;
            LoadBackups();
            Raise(nameof(LatestBackupFileName));
        }
        else if (result.Failed)
        {
            HasAutomaticBackupFailure = true;
            BackupStatus = Localization.T("AutomaticBackupFailed");
            AutomaticBackupFailed?.Invoke(this, EventArgs.Empty);
        }
        return result;
    }

    /// <summary>
    /// The timer is stopped first so no automatic tick starts during the shutdown backup.
    /// </summary>
    public BackupAttemptResult PrepareForShutdown()
    {
        backupTimer.Stop();
        return repository.TryShutdownBackup(Settings.AutomaticBackupEnabled);
    }

    /// <summary>
    /// Same as PrepareForShutdown, but the repository's shutdown backup runs on a thread-pool task.
    /// </summary>
    public Task<BackupAttemptResult> PrepareForShutdownAsync()
    {
        backupTimer.Stop();
        return Task.Run(() => repository.TryShutdownBackup(Settings.AutomaticBackupEnabled));
    }
    /// <summary>
    /// Ignored on a locked day; otherwise the quantity is shifted by the signed change and the
    /// draft is compared with the snapshot.
    /// </summary>
    public void ChangeQuantity(SaleLine line, int change) { if (!IsSalesLocked) { line.Quantity += change; MarkSalesChanged(); } }

    /// <summary>
    /// The active products, plus the product keepProductId names even when it is archived, so an
    /// edited damaged item stays on its own product.
    /// </summary>
    public IReadOnlyList<Product> GetActiveProducts(int keepProductId = 0)
        => repository.Products(Settings.Language, true, "").Where(product => product.Active || product.Id == keepProductId).ToList();
    /// <summary>
    /// Editing is refused on a locked day. The id is reset to 0 and the date forced to SalesDate,
    /// so the item is kept as a new entry of this day until the day is saved.
    /// </summary>
    public void AddDamage(DamagedItem item)
    {
        if (IsSalesLocked) throw new InvalidOperationException(Localization.T("UnlockBeforeSave"));
        DamagedItems.Add(item with { Id = 0, Date = SalesDate.Date });
        MarkSalesChanged();
        RefreshTotals();
    }
    /// <summary>
    /// Keeps the original's id and creation time and forces the sales date. If the original is not
    /// in the list nothing is replaced, but the dirty check and totals still run.
    /// </summary>
    public void ReplaceDamage(DamagedItem original, DamagedItem replacement)
    {
        if (IsSalesLocked) throw new InvalidOperationException(Localization.T("UnlockBeforeSave"));
        var index = DamagedItems.IndexOf(original);
        if (index >= 0) DamagedItems[index] = replacement with { Id = original.Id, Date = SalesDate.Date, CreatedAt = original.CreatedAt };
        MarkSalesChanged();
        RefreshTotals();
    }
    /// <summary>
    /// Editing is refused on a locked day. The item leaves the draft only; the store changes when
    /// the day is saved.
    /// </summary>
    public void RemoveDamage(DamagedItem item)
    {
        if (IsSalesLocked) throw new InvalidOperationException(Localization.T("UnlockBeforeSave"));
        DamagedItems.Remove(item);
        MarkSalesChanged();
        RefreshTotals();
    }
    /// <summary>
    /// The repository resets the chosen scope and returns the path of the safety backup. Settings
    /// and full resets reload everything through LoadStoredSettings; the other scopes reload only
    /// the pages their data feeds.
    /// </summary>
    public string ResetData(ResetScope scope)
    {
        var safetyBackup = repository.ResetData(scope);
        if (scope is ResetScope.Settings or ResetScope.Full)
        {
            LoadStoredSettings();
        }
        else if (scope == ResetScope.Products) { LoadProducts(); LoadSales(); LoadDashboard(); LoadReport(); }
        else if (scope == ResetScope.Sales) { LoadSales(); LoadDashboard(); LoadReport(); }
        else { LoadExpenses(); LoadDashboard(); LoadReport(); }
        BackupStatus = Localization.T("SafetyBackupCreated") + ": " + Path.GetFileName(safetyBackup);
        LoadBackups();
        return safetyBackup;
    }

    /// <summary>
    /// Copies the stored settings into the bound instance, then applies their language and
    /// currency names and reloads every view; used after a reset or a restore.
    /// </summary>
    private void LoadStoredSettings()
    {
        // Values are copied into the existing Settings object rather than replacing it, because
        // Settings is get-only and every binding and member reads that one instance.
        var loaded = repository.Settings();
        Settings.CardFeePercent = loaded.CardFeePercent;
        Settings.BasePay = loaded.BasePay;
        Settings.Threshold = loaded.Threshold;
        Settings.Bonus = loaded.Bonus;
        Settings.Language = loaded.Language;
        Settings.BaseCurrency = loaded.BaseCurrency;
        Settings.ThemeMode = loaded.ThemeMode;
        Settings.AccentColor = loaded.AccentColor;
        Settings.AutomaticBackupEnabled = loaded.AutomaticBackupEnabled;
        Settings.BackupIntervalMinutes = loaded.BackupIntervalMinutes;
        Settings.QuarterlyTaxAmount = loaded.QuarterlyTaxAmount;
        Settings.TaxReserveEnabled = loaded.TaxReserveEnabled;
        Localization.Apply(Settings.Language);
        foreach (var option in currencyOptions)
        {
            option.SetLocalizedName(CurrencyCatalog.LocalizedName(option.Code, Settings.Language));
        }
        ReloadAll();
        RaiseAll();
    }
    public string CreateVerifiedDeletionBackup(string destination)
        => repository.CreateVerifiedFullBackupForDeletion(destination);
    public BusinessDataDeletionResult DeleteAllBusinessData()
        => repository.DeleteAllBusinessData();
    /// <summary>
    /// Returns the number of deleted backups the repository reports and refreshes the backup list.
    /// </summary>
    public int DeleteBackupHistory()
    {
        var deleted = repository.DeleteManagedBackupHistory();
        LoadBackups();
        return deleted;
    }
    public void SelectCategory(SalesCategoryFilter category) => SelectedCategoryId = category.Id;

    /// <summary>
    /// Returns the live collection, so it follows each later LoadCategories.
    /// </summary>
    public IReadOnlyList<Category> GetCategories() => Categories;
    /// <summary>
    /// Active categories plus the product's current one even when archived, so editing a product
    /// does not lose its category.
    /// </summary>
    public IReadOnlyList<Category> GetProductEditorCategories(Product product)
        => repository.Categories(Settings.Language, true)
            .Where(category => category.Active || category.Id == product.CategoryId)
            .ToList();
    public IReadOnlyList<Category> GetAllCategories() => repository.Categories(Settings.Language, true);
    /// <summary>
    /// Category changes refresh categories, products, dashboard and report, but not the sales
    /// lines; ImportCategoryTransfer also reloads sales.
    /// </summary>
    public void CreateCategory(Category category) { repository.CreateCategory(category.EnglishName, category.RussianName, category.ArabicName, category.IconKey); RefreshCategoriesAndProducts(); }
    public void UpdateCategory(Category category) { repository.UpdateCategory(category); RefreshCategoriesAndProducts(); }
    public void ReorderCategories(IReadOnlyList<string> ids) { repository.ReorderCategories(ids); RefreshCategoriesAndProducts(); }
    public void ArchiveCategory(string id) { repository.ArchiveCategory(id); RefreshCategoriesAndProducts(); }
    public void RestoreCategory(string id) { repository.RestoreCategory(id); RefreshCategoriesAndProducts(); }
    public bool CanDeleteCategory(string id) => repository.CanDeleteCategory(id);
    public void DeleteCategory(string id) { repository.DeleteCategory(id); RefreshCategoriesAndProducts(); }
    /// <summary>
    /// LoadCategories runs first so the product list and summaries see the new category names and
    /// order.
    /// </summary>
    private void RefreshCategoriesAndProducts() { LoadCategories(); LoadProducts(); LoadDashboard(); LoadReport(); }
    public string ImportImage(string path) => repository.ImportProductImage(path);
    /// <summary>
    /// After a product change the sales day is rebuilt with LoadSales from the store, so any sales
    /// draft not yet saved is replaced by the stored day.
    /// </summary>
    public void SaveDialogProduct(Product product) { repository.SaveProduct(product); LoadProducts(); LoadSales(); }
    public void ArchiveProduct(Product product) { repository.SetProductActive(product.Id, false); LoadProducts(); LoadSales(); }
    public void RestoreProduct(Product product) { repository.SetProductActive(product.Id, true); LoadProducts(); LoadSales(); }
    public bool CanDeleteProduct(Product product) => repository.CanDeleteProduct(product.Id);
    public void DeleteProduct(Product product) { repository.DeleteProduct(product.Id); LoadProducts(); LoadSales(); }
    public ExcelImportPreview PreviewExcelImport(string file) => repository.PreviewExcelImport(file);
    /// <summary>
    /// An Excel import can touch any data, so every view reloads, and the sales day reloads from
    /// the store.
    /// </summary>
    public void ImportExcel(string file, ImportConflictPolicy policy) { repository.ImportExcel(file, policy); ReloadAll(); BackupStatus = Localization.T("ImportComplete"); }

    public void ExportProducts(string file) => ProductTransferService.Export(repository, file);

    public ProductTransferPackage ReadProductTransfer(string file) => ProductTransferService.Read(file);

    public ProductImportPreview PreviewProductTransfer(ProductTransferPackage package) => ProductTransferService.Preview(repository, package);

    /// <summary>
    /// After the repository import, products, sales, dashboard, report and the backup list are all
    /// reloaded before the status is set.
    /// </summary>
    public void ImportProductTransfer(ProductTransferPackage package, ProductImportConflictMode mode)
    {
        repository.ImportProductTransfer(package, mode);
        LoadProducts();
        LoadSales();
        LoadDashboard();
        LoadReport();
        LoadBackups();
        BackupStatus = Localization.T("ProductsImportCompleted");
    }

    public void ExportCategories(string file) => CategoryTransferService.Export(repository, file);

    public CategoryTransferPackage ReadCategoryTransfer(string file) => CategoryTransferService.Read(file);

    public CategoryImportPreview PreviewCategoryTransfer(CategoryTransferPackage package)
        => CategoryTransferService.Preview(repository, package);

    /// <summary>
    /// Categories and products refresh first, then the sales lines so they show the imported
    /// category names, and then the backup list.
    /// </summary>
    public void ImportCategoryTransfer(CategoryTransferPackage package, CategoryImportConflictMode mode)
    {
        repository.ImportCategoryTransfer(package, mode);
        RefreshCategoriesAndProducts();
        LoadSales();
        LoadBackups();
        BackupStatus = Localization.T("CategoriesImportCompleted");
    }
    /// <summary>
    /// The dashboard and report reload because both include expenses. When the expense falls on the
    /// sales date, the sales totals are re-raised so the day's net re-reads its daily expenses.
    /// </summary>
    public void SaveDialogExpense(Expense expense)
    {
        repository.SaveExpense(expense);
        LoadExpenses();
        LoadDashboard();
        LoadReport();
        if (expense.Date.Date == SalesDate.Date) RefreshSalesExternalExpensePresentation();
    }
    /// <summary>
    /// Mirrors SaveDialogExpense for a deletion, refreshing the sales totals when the removed
    /// expense was on the sales date.
    /// </summary>
    public void DeleteDialogExpense(Expense expense)
    {
        repository.DeleteExpense(expense.Id);
        LoadExpenses();
        LoadDashboard();
        LoadReport();
        if (expense.Date.Date == SalesDate.Date) RefreshSalesExternalExpensePresentation();
    }
}
