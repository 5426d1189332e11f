/*
 * Plain records for customers, their account movements and extra addresses, invoices with their
 * lines, open orders and electronic tax documents. An Invoice holds its lines in Lines, and each
 * InvoiceLine points back through InvoiceId and Invoice. Members marked NotMapped are left out of
 * database mapping and are recomputed from the stored fields on every read, so they never go stale
 * against the totals. Customer data is linked by CustomerId and is also copied as text onto
 * Invoice and OpenOrder.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Entities;

/// <summary>عميل (رقم الهاتف فريد بالكود، والحد الائتماني صفر = بلا حد).</summary>
public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? NationalId { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public decimal CreditLimit { get; set; }
    public int? PriceListId { get; set; }
    public string? TaxId { get; set; }
    public string? AddrBuilding { get; set; }
    public string? AddrDistrict { get; set; }
    public string? AddrCity { get; set; }
    public string? AddrPostal { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>حركة على حساب العميل: الموجب تحصيل يقلّل مديونيته، والسالب مديونية عليه (افتتاحي، فوائد تقسيط، تسوية).</summary>
public class CustomerPayment
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public decimal Amount { get; set; }
    public PaymentMethod Method { get; set; }
    public DateTime Date { get; set; }
    public string? Notes { get; set; }
    public string UserName { get; set; } = "";
    public int? AccountId { get; set; }
}

/// <summary>عنوان إضافي للعميل (الرئيسي في Customer.Address).</summary>
public class CustomerAddress
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string? Label { get; set; }
    public string Address { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>فاتورة بيع أو شراء أو مرتجع أحدهما.</summary>
public class Invoice
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public InvoiceType Type { get; set; }
    public InvoiceStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public int? CustomerId { get; set; }
    /// <summary>
    /// CustomerName, CustomerPhone and CustomerTaxId are stored on the invoice itself, and
    /// DisplayParty reads CustomerName rather than this navigation property, so the name shows even
    /// when Customer is not loaded.
    /// </summary>
    public Customer? Customer { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerTaxId { get; set; }
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierRef { get; set; }
    public int? RefInvoiceId { get; set; }
    public string? RefInvoiceNumber { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = "";
    public OrderType OrderType { get; set; }
    public string? TableName { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? Notes { get; set; }
    public decimal Tendered { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal InvoiceDiscount { get; set; }
    public decimal ServiceCharge { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal TaxTotal { get; set; }
    /// <summary>
    /// Profit subtracts TaxTotal from this value, so NetTotal includes tax: NetTotal 115, TaxTotal
    /// 15 and CostTotal 60 give Profit 40.
    /// </summary>
    public decimal NetTotal { get; set; }
    public decimal CostTotal { get; set; }
    /// <summary>
    /// Paid adds this field and the four after it; CreditAmount is not part of that sum.
    /// </summary>
    public decimal PaidCash { get; set; }
    public decimal PaidCard { get; set; }
    public decimal PaidTransfer { get; set; }
    public decimal PaidTamara { get; set; }
    public decimal PaidTabby { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal LandedCost { get; set; }
    public decimal PointsRedeemed { get; set; }
    public string? CouponCode { get; set; }
    public int? ShiftId { get; set; }
    public bool SendTax { get; set; }
    public string? TaxNumber { get; set; }
    public DateTime? VoidedAt { get; set; }
    public string? VoidedBy { get; set; }
    public string? VoidReason { get; set; }
    public List<InvoiceLine> Lines { get; set; } = new();

    /// <summary>المال يدخل للمحل: بيع ومرتجع شراء.</summary>
    [NotMapped] public bool MoneyIn => Type is InvoiceType.Sale or InvoiceType.PurchaseReturn;
    /// <summary>
    /// MoneyIn groups by the direction of money and this groups by party. A SaleReturn is sale-side
    /// but not MoneyIn, and a PurchaseReturn is MoneyIn but not sale-side. DisplayParty uses this
    /// to pick the customer or the supplier name.
    /// </summary>
    [NotMapped] public bool IsSaleSide => Type is InvoiceType.Sale or InvoiceType.SaleReturn;
    /// <summary>مجموع المدفوع بكل الطرق.</summary>
    [NotMapped] public decimal Paid => PaidCash + PaidCard + PaidTransfer + PaidTamara + PaidTabby;
    /// <summary>الربح = الصافي قبل الضريبة − التكلفة.</summary>
    [NotMapped] public decimal Profit => NetTotal - TaxTotal - CostTotal;
    /// <summary>
    /// TypeName and StatusName take their text from Display.Of on each read and are not stored.
    /// </summary>
    [NotMapped] public string TypeName => Display.Of(Type);
    [NotMapped] public string StatusName => Display.Of(Status);
    /// <summary>
    /// When the chosen name is null the result is an empty string. It never falls back to the other
    /// party, so a Sale that has only SupplierName set shows empty.
    /// </summary>
    [NotMapped] public string DisplayParty => (IsSaleSide ? CustomerName : SupplierName) ?? "";
}

/// <summary>سطر فاتورة.</summary>
public class InvoiceLine
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    public Invoice? Invoice { get; set; }
    public LineKind Kind { get; set; }
    public int? ProductId { get; set; }
    public int? CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    public string? Barcode { get; set; }
    public string Description { get; set; } = "";
    public string? Unit { get; set; }
    /// <summary>
    /// Defaults to 1, so BaseQty equals Qty for a line in the base unit. For example, Qty 3 with
    /// UnitFactor 12 gives BaseQty 36.
    /// </summary>
    public decimal UnitFactor { get; set; } = 1;
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Gross { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// This is separate from the line's own Discount, and TotalDiscount adds the two together.
    /// </summary>
    public decimal InvoiceDiscount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal NetAmount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal CostTotal { get; set; }
    public string? Notes { get; set; }
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }

    /// <summary>الكمية بالوحدة الأساسية (العبوة × عدد وحداتها).</summary>
    [NotMapped] public decimal BaseQty => Qty * UnitFactor;
    /// <summary>خصم السطر ونصيبه من خصم الفاتورة.</summary>
    [NotMapped] public decimal TotalDiscount => Discount + InvoiceDiscount;
}

/// <summary>طلب مفتوح (صالة، تيك أواي، دليفري) — بنوده JSON حتى يتحول لفاتورة.</summary>
public class OpenOrder
{
    public int Id { get; set; }
    public int Number { get; set; }
    public OpenOrderStatus Status { get; set; }
    public OrderType OrderType { get; set; }
    public int? TableId { get; set; }
    public string? TableName { get; set; }
    public int Guests { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Defaults to an empty JSON array, and KitchenJson defaults to an empty JSON object, so a new
    /// order holds parsable JSON text even before any item is added.
    /// </summary>
    public string LinesJson { get; set; } = "[]";
    public string KitchenJson { get; set; } = "{}";
    public decimal Total { get; set; }
    public int? InvoiceId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string UserName { get; set; } = "";

    /// <summary>
    /// A null, empty or whitespace-only TableName counts as missing and gives only the numbered
    /// text for Number. Otherwise the table name comes first, then the number.
    /// </summary>
    [NotMapped] public string Title => string.IsNullOrWhiteSpace(TableName) ? L.F("طلب #{0}", Number) : L.F("{0} — طلب #{1}", TableName, Number);
    /// <summary>
    /// This is measured against local DateTime.Now, so CreatedAt must be local time for the span to
    /// match the clock. The value grows on each read.
    /// </summary>
    [NotMapped] public TimeSpan Age => DateTime.Now - CreatedAt;
    [NotMapped] public string OrderTypeName => Display.Of(OrderType);
}

/// <summary>مستند الفاتورة الإلكترونية (فاتورة أو إشعار دائن) وحالة إرساله.</summary>
public class TaxDoc
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    /// <summary>
    /// Kind, DocType and Status are plain strings, so this class checks none of their values. Seq
    /// and Number are stored separately, and nothing here derives one from the other.
    /// </summary>
    public string Kind { get; set; } = "";
    public int? RefDocId { get; set; }
    public string Country { get; set; } = "";
    public string DocType { get; set; } = "";
    public string Series { get; set; } = "";
    public int Seq { get; set; }
    public string Number { get; set; } = "";
    public int Icv { get; set; }
    public DateTime IssuedAt { get; set; }
    public string Status { get; set; } = "";
    public string? Uuid { get; set; }
    public string? Hash { get; set; }
    public string? PrevHash { get; set; }
    public string? Qr { get; set; }
    public string? Payload { get; set; }
    public string? SubmissionId { get; set; }
    public string? Error { get; set; }
    public string? Response { get; set; }
    public int Attempts { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
