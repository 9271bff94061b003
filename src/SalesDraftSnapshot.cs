/*
 * Records a sales draft's payment amounts, per-product quantities and damaged items so later
 * values can be checked against them. Capture builds the snapshot, and Matches compares new values
 * with it, putting lines and damages into a fixed order first so input order does not matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetailManager.Desktop;

internal sealed class SalesDraftSnapshot
{
    private readonly decimal cash;
    private readonly decimal card;
    private readonly decimal discount;
    private readonly decimal bonus;
    private readonly Dictionary<int, int> quantities;
    private readonly List<DamagedItem> damages;

    private SalesDraftSnapshot(
        decimal cash,
        decimal card,
        decimal discount,
        decimal bonus,
        Dictionary<int, int> quantities,
        List<DamagedItem> damages)
    {
        this.cash = cash;
        this.card = card;
        this.discount = discount;
        this.bonus = bonus;
        this.quantities = quantities;
        this.damages = damages;
    }

    public static SalesDraftSnapshot Capture(
        decimal cash,
        decimal card,
        decimal discount,
        decimal bonus,
        IEnumerable<SaleLine> lines,
        IEnumerable<DamagedItem> damages)
    {
        // ToDictionary throws ArgumentException if two lines share a ProductId, so each product
        // may appear only once.
        return new SalesDraftSnapshot(
            cash,
            card,
            discount,
            bonus,
            lines.ToDictionary(line => line.ProductId, line => line.Quantity),
            OrderedDamages(damages));
    }

    public bool Matches(
        decimal otherCash,
        decimal otherCard,
        decimal otherDiscount,
        decimal otherBonus,
        IEnumerable<SaleLine> lines,
        IEnumerable<DamagedItem> otherDamages)
    {
        // Decimal equality ignores scale, so 1.0m equals 1.00m. Both quantity sides are sorted by
        // ProductId, so a product present on only one side makes the sequences differ.
        return cash == otherCash
            && card == otherCard
            && discount == otherDiscount
            && bonus == otherBonus
            && quantities
                .OrderBy(pair => pair.Key)
                .SequenceEqual(lines
                    .Select(line => new KeyValuePair<int, int>(line.ProductId, line.Quantity))
                    .OrderBy(pair => pair.Key))
            && damages.SequenceEqual(OrderedDamages(otherDamages));
    }

    private static List<DamagedItem> OrderedDamages(IEnumerable<DamagedItem> items)
    {
        // SequenceEqual in Matches compares items with DamagedItem's own equality, so this
        // ordering only aligns the two lists.
        return items
            .OrderBy(item => item.Id)
            .ThenBy(item => item.CreatedAt)
            .ThenBy(item => item.ProductId)
            .ThenBy(item => item.Quantity)
            .ToList();
    }
}
