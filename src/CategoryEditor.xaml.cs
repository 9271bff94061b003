/*
 * Keeps a fixed catalog of category icons as frozen vector geometries, and a dialog that edits a
 * category's English, Russian and Arabic names and its icon. Any icon key resolves to a catalog
 * entry. The dialog binds to itself and fills its fields from the given category, or blanks for a
 * new one. On save it requires all three names, puts the category in Result and closes with a true
 * dialog result.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace RetailManager.Desktop;

public sealed record CategoryIconOption(string Key, string Name, Geometry Data)
{
    /// <summary>
    /// Lets lists and combo boxes without a template show the icon's display name.
    /// </summary>
    public override string ToString() => Name;
}

public static class CategoryIconCatalog
{
    public static IReadOnlyList<CategoryIconOption> Options => options;

    /// <summary>
    /// Built once when the class is first used; the first entry, Tag, is what Resolve falls back
    /// to.
    /// </summary>
    private static readonly IReadOnlyList<CategoryIconOption> options =
    [
        Icon("tag", "Tag", "M2,10 L10,2 L18,2 L18,10 L10,18 Z M13,6 A1,1 0 1 0 13.1,6"),
        Icon("box", "Box", "M3,6 L10,2 L17,6 L10,10 Z M3,6 L3,15 L10,20 L10,10 Z M17,6 L17,15 L10,20 L10,10 Z"),
        Icon("bag", "Bag", "M4,7 L16,7 L18,19 L2,19 Z M7,7 L7,5 A3,3 0 0 1 13,5 L13,7"),
        Icon("cart", "Cart", "M2,3 L5,3 L7,14 L17,14 L19,7 L6,7 M9,18 A1,1 0 1 0 9.1,18 M16,18 A1,1 0 1 0 16.1,18"),
        Icon("bottle", "Bottle", "M8,2 L12,2 L12,6 L15,9 L15,19 L5,19 L5,9 L8,6 Z"),
        Icon("cup", "Cup", "M4,5 L16,5 L15,17 L5,17 Z M16,7 L19,7 L19,12 L16,12"),
        Icon("food", "Food", "M3,12 L17,12 M5,12 A5,5 0 0 1 15,12 M10,2 L10,8 M6,2 L6,7 M14,2 L14,7"),
        Icon("shirt", "Shirt", "M6,3 L10,6 L14,3 L18,6 L15,10 L15,19 L5,19 L5,10 L2,6 Z"),
        Icon("shoe", "Shoe", "M3,13 L8,13 L11,9 L14,13 L18,15 L18,18 L3,18 Z"),
        Icon("device", "Device", "M5,2 L15,2 L15,18 L5,18 Z M8,15 L12,15"),
        Icon("phone", "Phone", "M6,2 L14,2 L14,19 L6,19 Z M9,16 L11,16"),
        Icon("computer", "Computer", "M3,3 L17,3 L17,14 L3,14 Z M8,18 L12,18 M10,14 L10,18"),
        Icon("home", "Home", "M2,10 L10,2 L18,10 L16,10 L16,18 L4,18 L4,10 Z"),
        Icon("beauty", "Beauty", "M10,2 C9,6 5,9 5,14 A5,5 0 1 0 15,14 C15,9 11,6 10,2 Z"),
        Icon("gift", "Gift", "M3,8 L17,8 L17,18 L3,18 Z M10,8 L10,18 M2,5 L18,5 L18,8 L2,8 Z M10,5 C6,5 5,2 7,2 C9,2 10,5 10,5 M10,5 C14,5 15,2 13,2 C11,2 10,5 10,5"),
        Icon("tools", "Tools", "M4,3 L10,9 M6,2 L2,6 L5,9 L9,5 M11,10 L18,17 L16,19 L9,12"),
        Icon("book", "Book", "M3,3 L10,5 L17,3 L17,18 L10,20 L3,18 Z M10,5 L10,20"),
        Icon("star", "Star", "M10,2 L12,7 L18,7 L13,11 L15,18 L10,14 L5,18 L7,11 L2,7 L8,7 Z"),
        Icon("more", "More", "M3,10 A2,2 0 1 0 3.1,10 M10,10 A2,2 0 1 0 10.1,10 M17,10 A2,2 0 1 0 17.1,10")
    ];

    public static CategoryIconOption Resolve(string? key)
    {
        // Matching ignores case, so "BOX" finds Box; a null or unknown key returns the Tag entry,
        // so the result is never null.
        return options.FirstOrDefault(option => option.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? options[0];
    }

    private static CategoryIconOption Icon(string key, string name, string data)
    {
        var geometry = Geometry.Parse(data);
        // A frozen geometry is read-only, so one instance can be shared by every icon that draws
        // it and used from any thread.
        geometry.Freeze();
        return new CategoryIconOption(key, name, geometry);
    }
}

public partial class CategoryEditor : Window
{
    private readonly Category? original;
    public IReadOnlyList<CategoryIconOption> Icons => CategoryIconCatalog.Options;
    public Category? Result { get; private set; }
    /// <summary>
    /// An empty selection reads as "tag"; a value being set passes through Resolve, so "unknown"
    /// selects the Tag key.
    /// </summary>
    public string SelectedIconKey { get => IconBox.SelectedValue as string ?? "tag"; set => IconBox.SelectedValue = CategoryIconCatalog.Resolve(value).Key; }

    /// <summary>
    /// Arabic lays the window out right to left.
    /// </summary>
    public FlowDirection UiFlowDirection => Localization.CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public CategoryEditor(Category? category = null)
    {
        InitializeComponent();
        original = category;
        DataContext = this;
        EnglishBox.Text = category?.EnglishName ?? "";
        RussianBox.Text = category?.RussianName ?? "";
        ArabicBox.Text = category?.ArabicName ?? "";
        // Must come after InitializeComponent, because the setter writes to IconBox.
        SelectedIconKey = category?.IconKey ?? "tag";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only names count as empty.
        if (string.IsNullOrWhiteSpace(EnglishBox.Text) || string.IsNullOrWhiteSpace(RussianBox.Text) || string.IsNullOrWhiteSpace(ArabicBox.Text))
        {
            MessageBox.Show(Localization.T("CategoryNameValidation"), Localization.T("AppName"));
            return;
        }
        // Names are trimmed; a new category gets empty strings, 0 and true for the fields this
        // dialog does not edit, while an edit keeps every other field of the original.
        Result = original is null
            ? new Category("", "", EnglishBox.Text.Trim(), RussianBox.Text.Trim(), ArabicBox.Text.Trim(), SelectedIconKey, 0, true)
            : original with
            {
                EnglishName = EnglishBox.Text.Trim(),
                RussianName = RussianBox.Text.Trim(),
                ArabicName = ArabicBox.Text.Trim(),
                IconKey = SelectedIconKey
            };
        // Closing any other way leaves Result null.
        DialogResult = true;
    }
}
