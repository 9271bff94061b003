using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace RetailManager.Desktop;

/// <summary>
/// Add/edit dialog for a single expense entry. Collects date, description, amount and type, then
/// validates the input before closing the window with the resulting Expense.
/// </summary>
public partial class ExpenseEditor : Window
{
    private readonly Expense original;

    public ExpenseEditor(Expense expense)
    {
        InitializeComponent();
        original = expense;
        Result = expense;
        DataContext = this;
        // Only suggestions are listed; the combo box is editable, so free-typed descriptions are
        // still accepted.
        DescriptionBox.ItemsSource = new[]
        {
            Localization.T("Rent"), Localization.T("Internet"), Localization.T("SecurityAlarm"),
            Localization.T("PosSoftware"), Localization.T("Tax"), Localization.T("Other")
        };
        TypeBox.ItemsSource = new[]
        {
            new LanguageChoice("Daily", Localization.T("DailyVariable")),
            new LanguageChoice("Monthly", Localization.T("MonthlyFixed")),
            new LanguageChoice("TaxPayment", Localization.T("TaxPaymentTracking"))
        };
        // Fields are filled in after the language choices are set, so TypeBox.SelectedValue can
        // match one of them.
        DateBox.SelectedDate = expense.Date;
        DescriptionBox.Text = expense.Description;
        AmountBox.Text = expense.Amount.ToString(CultureInfo.CurrentCulture);
        // Stored type strings are normalized so older or differently spelled values still select
        // one of the three codes.
        TypeBox.SelectedValue = ExpenseTypes.Normalize(expense.Type);
    }

    public Expense Result { get; private set; }
    public FlowDirection UiFlowDirection =>
        Localization.CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public string CurrentLanguageCode => Localization.CurrentLanguage;
    /// <summary>
    /// Passing null asks for the date language of the current UI language.
    /// </summary>
    public string DatePresentationLanguage => Localization.DatePresentationLanguage(null);

    /// <summary>
    /// Parses and validates the input, then builds a new Expense carrying the original id.
    /// Shows a validation message and keeps the window open when any field is invalid.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Amounts are parsed in the current culture, the same culture used to display them above,
        // so a value shown for editing parses back as it was; zero is allowed but negative amounts
        // are not.
        if (!decimal.TryParse(
                AmountBox.Text,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out var amount) || amount < 0 ||
            string.IsNullOrWhiteSpace(DescriptionBox.Text) ||
            TypeBox.SelectedValue is not string type)
        {
            MessageBox.Show(Localization.T("ExpenseValidation"), Localization.T("AppName"));
            return;
        }

        // A new record is built instead of changing the original; it keeps the original Id so the
        // caller can tell an edit from an add.
        Result = new Expense(
            original.Id,
            DateBox.SelectedDate ?? DateTime.Today,
            DescriptionBox.Text.Trim(),
            amount,
            type,
            "");
        DialogResult = true;
    }
}
