/*
 * Data shapes for invoicing. InvoiceRequest carries header, customer or supplier, payment and
 * promotion fields plus a list of InvoiceLineRequest lines. The two records pair an InvoiceLine
 * with returned and remaining quantities, and totals with an optional promotion result.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;

namespace Seldazo.Core.Services;

/// <summary>Input for one invoice line.</summary>
public sealed class InvoiceLineRequest
{
    /// <summary>
    /// Defaults to an empty string, so a line built without a description never holds null here.
    /// </summary>
    public string Description { get; init; } = "";
    public LineKind Kind { get; init; }
    public int? ProductId { get; init; }
    public bool IsPack { get; init; }
    public decimal Qty { get; init; }                // qty in chosen unit
    public decimal UnitPrice { get; init; }
    public decimal Discount { get; init; }
    public decimal? TaxRate { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so it can be enumerated without a null check even
    /// when no serials are given.
    /// </summary>
    public List<string> Serials { get; init; } = [];
    public int? BatchId { get; init; }
    public string? BatchNo { get; init; }
    public DateTime? ExpiryDate { get; init; }
    public decimal? NewSellPrice { get; init; }       // update product sell price
}

/// <summary>A request to create an invoice.</summary>
public sealed class InvoiceRequest
{
    /// <summary>
    /// Every property is init-only, so a request cannot be changed once its object initializer
    /// finishes.
    /// </summary>
    public InvoiceType Type { get; init; }
    public decimal InvoiceDiscount { get; init; }
    public int? CustomerId { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    public int? SupplierId { get; init; }
    public string? SupplierRef { get; init; }
    public int? RefInvoiceId { get; init; }
    public OrderType OrderType { get; init; }
    public string? TableName { get; init; }
    public string? DeliveryAddress { get; init; }
    /// <summary>
    /// Each of the five payment amounts has a matching nullable account id further down, from
    /// AccountCash to AccountTabby.
    /// </summary>
    public decimal PaidCash { get; init; }
    public decimal PaidCard { get; init; }
    public decimal PaidTransfer { get; init; }
    public decimal PaidTamara { get; init; }
    public decimal PaidTabby { get; init; }
    public decimal Tendered { get; init; }
    public string? Notes { get; init; }
    public bool AllowCredit { get; init; }
    public decimal LandedCost { get; init; }              // extra invoice costs for allocation
    public int? LandedAccountId { get; init; }
    public string? ApprovedBy { get; init; }
    public string? CustomerTaxId { get; init; }
    public bool SendTax { get; init; }
    public int? AccountCash { get; init; }              // bank/cash account selection for card/transfer payments
    public int? AccountCard { get; init; }
    public int? AccountTransfer { get; init; }
    public int? AccountTamara { get; init; }
    public int? AccountTabby { get; init; }
    public int? OpenOrderId { get; init; }                // settle this open order
    public string? Coupon { get; init; }                  // promotion code
    public decimal RedeemPoints { get; init; }            // loyalty points to spend
    /// <summary>
    /// Like Serials, starts empty, so a request with no lines holds an empty list, not null.
    /// </summary>
    public List<InvoiceLineRequest> Lines { get; init; } = [];
}

/// <summary>
/// Remaining is stored as passed in; nothing here derives it from Returned.
/// </summary>
public sealed record ReturnableLine(InvoiceLine Line, decimal Returned, decimal Remaining);

/// <summary>
/// Promo defaults to null, so a preview can be built from the totals and the total alone.
/// </summary>
public sealed record InvoicePreview(InvoiceTotals Totals, decimal Total, PromoResult? Promo = null);
