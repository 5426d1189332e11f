using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;

namespace Seldazo.Core.Services;

/// <summary>تسعير العملاء — سعر مخصص بالصنف أو نسبة خصم على سعر البيع.</summary>
public sealed class CustomerPricer
{
    public string Name { get; init; } = "";
    public int ListId { get; init; }
    /// <summary>نسبة الخصم من سعر البيع (0 = أصناف مخصوصة بس).</summary>
    public decimal Percent { get; init; }
    /// <summary>productId → (سعر القطعة, سعر الباترن).</summary>
    public Dictionary<int, (decimal Piece, decimal Pack)> Items { get; init; } = new();

    /// <summary>
    /// A fixed item price beats the percentage. Percent 10 on a sell price of 50 gives 45.
    /// </summary>
    public decimal PriceOf(Product p, bool pack)
    {
        // سعر الباترن المخصص له الأولوية، وبعده سعر القطعة المخصص، وإلا نسبة الخصم.
        var basePrice = pack && p.HasPack ? p.EffectivePackPrice : p.SellPrice;
        if (Items.TryGetValue(p.Id, out var it))
        {
            if (pack && p.HasPack && it.Pack > 0) return it.Pack;
            // Without a fixed pack price, the pack price is built from the piece price: 3 per
            // piece with PackQty 12 gives 36.
            if (it.Piece > 0) return pack && p.HasPack ? PricingEngine.Money(it.Piece * p.PackQty) : it.Piece;
        }
        return PricingEngine.Money(basePrice * (1 - Percent / 100m));
    }
}
