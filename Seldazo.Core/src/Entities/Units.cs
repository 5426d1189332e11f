using System.Globalization;

namespace Seldazo.Core.Entities;

/// <summary>عرض الكميات: حتى ثلاث خانات عشرية، والرصيد بالعبوات والوحدات.</summary>
public static class Units
{
    /// <summary>كمية بلا أصفار زائدة: 2 → «2»، 1.5 → «1.5»، 0.125 → «0.125».</summary>
    public static string Qty(decimal v) =>
        Pricing.PricingEngine.Qty(v).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// الرصيد بالعبوات ثم الباقي بالوحدة: 50 قطعة وكرتونة 24 → «2 كرتونة + 2 قطعة».
    /// بلا عبوة أو برصيد أقل من عبوة أو سالب يُعرض بالوحدة فقط.
    /// </summary>
    public static string Format(decimal qty, string unit, string? packUnit, decimal packQty)
    {
        var single = (Qty(qty) + " " + unit).Trim();
        if (string.IsNullOrWhiteSpace(packUnit) || packQty <= 1 || qty < packQty) return single;
        var packs = Math.Floor(qty / packQty);
        var rest = qty - packs * packQty;
        var text = Qty(packs) + " " + packUnit;
        return rest == 0 ? text : text + " + " + (Qty(rest) + " " + unit).Trim();
    }
}
