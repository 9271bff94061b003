/*
 * Edits one product in a dialog and hands back a new Product through Result. The constructor
 * copies the product into the input boxes. The image buttons change the pending image path, and
 * ShowImage refreshes the preview through ProductImageSourceConverter.Load. PriceChanged keeps a
 * live profit label, and Save_Click validates the inputs and builds the result. The converter also
 * loads file paths into frozen bitmaps for bindings.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace RetailManager.Desktop;

public partial class ProductEditor : Window
{
    private readonly Product original;
    /// <summary>
    /// Supplied by the caller; it takes the picked file and returns the path to store, which
    /// becomes imagePath.
    /// </summary>
    private readonly Func<string, string?> importImage;
    private string? imagePath;
    public IReadOnlyList<Category> Categories { get; }
    public Product? Result { get; private set; }
    public FlowDirection UiFlowDirection => Localization.CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public ProductEditor(Product product, IReadOnlyList<Category> categories, Func<string, string?> importImage)
    {
        InitializeComponent();
        original = product;
        Categories = categories;
        this.importImage = importImage;
        // Result starts as the unchanged product, so a caller that reads it after a cancel gets
        // the original back.
        Result = product;
        DataContext = this;
        NameBox.Text = product.Name;
        AlternativeName1Box.Text = product.AlternativeName1 ?? "";
        AlternativeName2Box.Text = product.AlternativeName2 ?? "";
        CategoryBox.SelectedValue = product.CategoryId;
        PurchaseBox.Text = product.Purchase.ToString(CultureInfo.CurrentCulture);
        SellingBox.Text = product.Selling.ToString(CultureInfo.CurrentCulture);
        ActiveBox.IsChecked = product.Active;
        imagePath = product.ImagePath;
        ShowImage();
    }

    private void ChooseImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Localization.T("Images") + "|*.png;*.jpg;*.jpeg;*.webp"
        };
        if (dialog.ShowDialog() is true)
        {
            // If the import throws, a message is shown and imagePath keeps its previous value.
            try { imagePath = importImage(dialog.FileName); ShowImage(); }
            catch (Exception) { MessageBox.Show(Localization.T("ImageImportFailed"), Localization.T("AppName")); }
        }
    }

    private void RemoveImage_Click(object sender, RoutedEventArgs e)
    {
        imagePath = null;
        ShowImage();
    }

    private void ShowImage()
    {
        ImagePathText.Text = imagePath ?? "";
        // A missing or blank path yields null; an image file that fails to load is caught here and
        // clears the preview.
        try { Preview.Source = ProductImageSourceConverter.Load(imagePath); } catch { Preview.Source = null; }
    }

    private void PriceChanged(object sender, TextChangedEventArgs e)
    {
        // Text change events can arrive before ProfitText exists; nothing is written until it
        // does.
        if (ProfitText is null) return;
        if (decimal.TryParse(PurchaseBox?.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var purchase) &&
            decimal.TryParse(SellingBox?.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var selling))
            ProfitText.Text = $"{Calculations.Profit(purchase, selling):N2} {CurrencyCatalog.Symbol((Application.Current?.MainWindow?.DataContext as MainViewModel)?.Settings.BaseCurrency)}";
        else ProfitText.Text = "—";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Any unparsable price, negative price, missing category or blank name shows one shared
        // message and keeps the dialog open.
        if (!decimal.TryParse(PurchaseBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var purchase) ||
            !decimal.TryParse(SellingBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var selling) ||
            CategoryBox.SelectedValue is not string categoryId ||
            string.IsNullOrWhiteSpace(NameBox.Text) || purchase < 0 || selling < 0)
        { MessageBox.Show(Localization.T("ProductValidation"), Localization.T("AppName")); return; }
        // Example: purchase 10 and selling 8 asks for confirmation; anything but OK returns and
        // leaves the dialog open for editing.
        if (selling < purchase && MessageBox.Show(Localization.T("NegativeProfit"), Localization.T("AppName"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // Keeps the original Id; only the name is trimmed, and the alternative names are stored as
        // typed.
        Result = new Product(original.Id, NameBox.Text.Trim(), categoryId, purchase, selling,
            ActiveBox.IsChecked == true, imagePath, "", AlternativeName1Box.Text, AlternativeName2Box.Text);
        DialogResult = true;
    }
}

public sealed class ProductImageSourceConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) => Load(value as string);
    /// <summary>
    /// The binding is one-way; values written back are ignored.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;

    internal static BitmapSource? Load(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        // Other processes may keep writing to or deleting the file while it is open here.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var image = new BitmapImage();
        // OnLoad decodes the whole image during EndInit, which lets the using statement close the
        // stream straight after; Freeze makes the bitmap read-only and usable from other threads.
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }
}
