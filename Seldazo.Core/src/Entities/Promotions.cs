
/*
 * Plain data classes for recipes and production runs, offers and coupons, loyalty points,
 * installment plans with their scheduled payments, product images, price lists and product
 * serials. Records refer to products, customers, invoices and plans only by integer ids, with no
 * navigation properties. String fields carry kinds and statuses, and some have starting values:
 * Offer.Kind is "percent" and InstallmentPlan.Status is "active".
 */
namespace Seldazo.Core.Entities;

public class Recipe
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// ProductId and ComponentId are both product ids. Qty is how much of the component one row
    /// lists for the product.
    /// </summary>
    public int ComponentId { get; set; }
    public decimal Qty { get; set; }
    public string? Notes { get; set; }
}

public class Production
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int ProductId { get; set; }
    public decimal Qty { get; set; }
    /// <summary>
    /// ComponentsCost, ExtraCost and UnitCost are all stored fields; none is computed in this
    /// class.
    /// </summary>
    public decimal ComponentsCost { get; set; }
    public decimal ExtraCost { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// An int column holding ProductionStatus values; Void is 1, and 0 is the default for a new
    /// row.
    /// </summary>
    public int Status { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
}

public class Offer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A free string that starts as "percent". BuyQty, FreeQty and Percent sit side by side,
    /// whichever kind is set.
    /// </summary>
    public string Kind { get; set; } = "percent";
    public int? ProductId { get; set; }
    public int? CategoryId { get; set; }
    public decimal BuyQty { get; set; }
    public decimal FreeQty { get; set; }
    public decimal Percent { get; set; }
    /// <summary>
    /// Days, TimeFrom and TimeTo are nullable strings, and the date bounds are nullable too, so
    /// every limit is optional.
    /// </summary>
    public string? Days { get; set; }
    public string? TimeFrom { get; set; }
    public string? TimeTo { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

public class Coupon
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    /// <summary>
    /// A plain int, with no enum naming its values.
    /// </summary>
    public int Type { get; set; }
    public decimal Value { get; set; }
    public decimal MinTotal { get; set; }
    /// <summary>
    /// MaxUses and Used are separate counters; this class does not check one against the other.
    /// </summary>
    public int MaxUses { get; set; }
    public int Used { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive { get; set; } = true;
}

public class LoyaltyEntry
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int? InvoiceId { get; set; }
    public string Kind { get; set; } = "";
    /// <summary>
    /// Decimal, so points can be fractional.
    /// </summary>
    public decimal Points { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class InstallmentPlan
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int? InvoiceId { get; set; }
    public string Number { get; set; } = "";
    public decimal Total { get; set; }
    public decimal DownPayment { get; set; }
    public decimal InterestPct { get; set; }
    /// <summary>
    /// Count and EveryMonths are stored as ints with no range check here.
    /// </summary>
    public int Count { get; set; }
    public int EveryMonths { get; set; }
    public DateTime StartDate { get; set; }
    /// <summary>
    /// A free string that starts as "active".
    /// </summary>
    public string Status { get; set; } = "active";
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
}

public class Installment
{
    public int Id { get; set; }
    public int PlanId { get; set; }
    public int Seq { get; set; }
    public DateTime DueDate { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Paid is tracked apart from Amount, so a payment can cover part of an installment.
    /// </summary>
    public decimal Paid { get; set; }
    public DateTime? PaidAt { get; set; }
}

public class ProductImage
{
    /// <summary>
    /// Has no Id of its own; ProductId is the only field that can identify the row.
    /// </summary>
    public int ProductId { get; set; }
    /// <summary>
    /// Starts as an empty byte array rather than null.
    /// </summary>
    public byte[] Data { get; set; } = [];
    public DateTime UpdatedAt { get; set; }
}

public class PriceList
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Percent { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

public class PriceListItem
{
    public int Id { get; set; }
    public int ListId { get; set; }
    public int ProductId { get; set; }
    public decimal Price { get; set; }
    /// <summary>
    /// Each item stores Price and PackPrice separately from the list's Percent.
    /// </summary>
    public decimal PackPrice { get; set; }
}

public class ProductSerial
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string Serial { get; set; } = "";
    public string Status { get; set; } = "";
    public int? PurchaseInvoiceId { get; set; }
    public int? SaleInvoiceId { get; set; }
    public int? CustomerId { get; set; }
    public DateTime? PurchasedAt { get; set; }
    public DateTime? SoldAt { get; set; }
}
