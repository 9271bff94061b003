/*
 * Edits a damaged-stock record in a dialog and hands the edited copy back through Result. The
 * constructor fills the product list and quantity, and locks the product for a record that is
 * already saved. RefreshPreview then shows the unit purchase price and the line total whenever the
 * product or a text box changes. Save_Click checks the input and builds a new DamagedItem, keeping
 * the id, date and creation time from the original.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System;
using System.Collections.Generic;

namespace RetailManager.Desktop;

public partial class DamageEditor : Window
{
	private readonly DamagedItem original;
	/// <summary>
	/// Starts as the original item, so a cancelled dialog still returns the unedited record.
	/// </summary>
	public DamagedItem Result { get; private set; }

	public DamageEditor(DamagedItem original, IReadOnlyList<Product> products)
	{
		this.original = original;
		Result = original;
		InitializeComponent();
		ProductBox.ItemsSource = products;
		// Falls back to the first product when the item's product is not in the list, and stays
		// null when the list is empty.
		ProductBox.SelectedItem = products.FirstOrDefault(item => item.Id == original.ProductId) ?? products.FirstOrDefault();
		QuantityBox.Text = Math.Max(1, original.Quantity).ToString(CultureInfo.CurrentCulture);
		// A saved record (Id > 0) keeps its product, so the box is locked.
		if (original.Id > 0) ProductBox.IsEnabled = false;
		RefreshPreview();
	}

	private void Product_Changed(object sender, SelectionChangedEventArgs e) => RefreshPreview();
	/// <summary>
	/// TextChanged can fire while InitializeComponent is still building the window, before
	/// PurchaseBox is assigned.
	/// </summary>
	private void Preview_Changed(object sender, TextChangedEventArgs e) { if (PurchaseBox is not null) RefreshPreview(); }

	private void RefreshPreview()
	{
		if (ProductBox.SelectedItem is not Product selected) return;
		// Saved records show the price captured when they were recorded; new ones show the
		// product's current purchase price.
		var purchase = original.Id > 0 ? original.UnitPurchasePriceSnapshot : selected.Purchase;
		PurchaseBox.Text = purchase.ToString("N2", CultureInfo.CurrentCulture);
		// Text that is not a number counts as 0, so the total shows zero instead of failing. For
		// example, 2.50 × 4 shows 10.00.
		var quantity = int.TryParse(QuantityBox.Text, out var value) ? value : 0;
		// Null when the main window or its view model is not available; the total is then
		// formatted with a null currency.
		var currency = (System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel)?.Settings.BaseCurrency;
		TotalText.Text = CurrencyAmountConverter.Format(Calculations.Round(purchase * quantity), currency, CultureInfo.CurrentCulture, "N2");
	}

	private void Save_Click(object sender, RoutedEventArgs e)
	{
		// The quantity must parse as an integer greater than zero.
		if (ProductBox.SelectedItem is not Product selected || !int.TryParse(QuantityBox.Text, out var quantity) || quantity <= 0)
		{
			MessageBox.Show(Localization.T("DamageValidation"), Localization.T("AppName"));
			return;
		}
		var purchase = original.Id > 0 ? original.UnitPurchasePriceSnapshot : selected.Purchase;
		// A saved item whose product is not in the list shows the first product in the locked box,
		// but keeps its own product id and name.
		var keepsOriginalProduct = original.Id > 0 && selected.Id != original.ProductId;
		Result = new DamagedItem(original.Id, original.Date, keepsOriginalProduct ? original.ProductId : selected.Id, keepsOriginalProduct ? original.ProductName : selected.Name, quantity, purchase, original.Id > 0 ? original.CreatedAt : DateTime.UtcNow);
		// Setting DialogResult closes a window opened with ShowDialog.
		DialogResult = true;
	}
}
