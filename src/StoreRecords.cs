/*
 * Immutable records passed between the store and its screens. They carry a day's payments,
 * quantities and per-item price snapshots, damaged stock with its unit purchase price, and the
 * fixed-expense breakdown.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;

namespace RetailManager.Desktop;

public sealed record FixedExpenseBreakdown(decimal Rent, decimal Internet, decimal SecurityAlarm, decimal PosSoftware, decimal Other, decimal Total);
public sealed record DamagedItem(int Id, DateTime Date, int ProductId, string ProductName, int Quantity, decimal UnitPurchasePriceSnapshot, DateTime CreatedAt)
{
    /// <summary>
    /// Quantity times the snapshot unit price, rounded to cents: 2 × 3.255 gives 6.51.
    /// </summary>
    public decimal TotalDamageCost => Calculations.Round(Quantity * UnitPurchasePriceSnapshot);
}
public sealed record SaleItemSnapshot(int SaleItemId, int Quantity, decimal UnitSelling, decimal UnitPurchase, string Name, string CategoryId);
public sealed record SaleDay(decimal Cash, decimal Card, bool Locked, Dictionary<int, int> Quantities, Dictionary<int, SaleItemSnapshot> Items, decimal TotalDiscountAmount = 0, decimal EmployeeBonus = 0);
