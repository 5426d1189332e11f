using Seldazo.Core.Entities;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// One label: product name, barcode, and price. Built from the product using sale or case barcode.
/// </summary>
public sealed record LabelItem(string Name, string Barcode, decimal Price, string? Extra = null)
{
    public static LabelItem Of(Product p, bool pack = false)
    {
        // Pack labels apply only when the product has a pack. Otherwise the sale barcode and price
        // are used even if pack was requested.
        if (pack && p.HasPack)
            return new(p.Name,
                p.PackBarcode ?? p.Barcode ?? p.Code ?? p.Id.ToString(),
                p.EffectivePackPrice, p.PackUnit);
        // A blank unit becomes null so no trailing " / " is printed.
        return new(p.Name, p.Barcode ?? p.Code ?? p.Id.ToString(), p.SellPrice,
            string.IsNullOrWhiteSpace(p.Unit) ? null : p.Unit);
    }
}
