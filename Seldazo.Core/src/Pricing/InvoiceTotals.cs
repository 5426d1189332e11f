/*
 * Holds a full invoice calculation: the per-line results plus their summed amounts.
 */
namespace Seldazo.Core.Pricing;

/// <summary>نتيجة حساب فاتورة كاملة.</summary>
public sealed record InvoiceTotals
{
    public List<LineResult> Lines { get; init; } = new();
    public decimal SubTotal { get; init; }
    public decimal LinesDiscount { get; init; }
    public decimal InvoiceDiscount { get; init; }
    /// <summary>
    /// Derived on read, so it always equals LinesDiscount plus InvoiceDiscount.
    /// </summary>
    public decimal DiscountTotal => LinesDiscount + InvoiceDiscount;
    public decimal Tax { get; init; }
    public decimal Total { get; init; }
}
