using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace RetailManager.Desktop;

public partial class CategoryEditor : Window
{
    private readonly Category? original;
    public IReadOnlyList<CategoryIconOption> Icons => CategoryIconCatalog.Options;
    public Category? Result { get; private set; }
    /// <summary>
    /// The setter stores the resolved key, so an unknown key selects "tag" rather than leaving
    /// nothing selected; the getter also falls back to "tag" if nothing is selected.
    /// </summary>
    public string SelectedIconKey { get => IconBox.SelectedValue as string ?? "tag"; set => IconBox.SelectedValue = CategoryIconCatalog.Resolve(value).Key; }

    public FlowDirection UiFlowDirection => Localization.CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public CategoryEditor(Category? category = null)
    {
        InitializeComponent();
        original = category;
        // The binding for Icons and UiFlowDirection needs the window as its data context, set
        // before the icon selection is restored.
        DataContext = this;
        EnglishBox.Text = category?.EnglishName ?? "";
        RussianBox.Text = category?.RussianName ?? "";
        ArabicBox.Text = category?.ArabicName ?? "";
        SelectedIconKey = category?.IconKey ?? "tag";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // All three names are required; whitespace-only text counts as empty.
        if (string.IsNullOrWhiteSpace(EnglishBox.Text) || string.IsNullOrWhiteSpace(RussianBox.Text) || string.IsNullOrWhiteSpace(ArabicBox.Text))
        {
            MessageBox.Show(Localization.T("CategoryNameValidation"), Localization.T("AppName"));
            return;
        }
        // A new category gets an empty id, a zero sort value and is active; editing keeps the id,
        // order and status and replaces only the names and icon.
        Result = original is null
            ? new Category("", "", EnglishBox.Text.Trim(), RussianBox.Text.Trim(), ArabicBox.Text.Trim(), SelectedIconKey, 0, true)
            : original with
            {
                EnglishName = EnglishBox.Text.Trim(),
                RussianName = RussianBox.Text.Trim(),
                ArabicName = ArabicBox.Text.Trim(),
                IconKey = SelectedIconKey
            };
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
