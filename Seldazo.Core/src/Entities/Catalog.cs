/*
 * Defines the persisted catalog entities (settings, categories, products, expiry batches, stock
 * movements, suppliers with their ledger entries, dining tables) and the static Display helper
 * that turns the app's enums into localized labels. Every Display label goes through L.T.
 * StockMovement.ReasonName uses Display to show its reason. Product keeps a running StockQty and
 * StockCost and derives several values from them without storing them: average cost, pack price,
 * the low-stock flag and the stock text. Those derived members are marked NotMapped, so they exist
 * only in memory and are never columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Entities;

/// <summary>
/// Each Of overload is a switch expression. Some end with a fixed label in the discard arm, so any
/// value not listed, including an undefined numeric cast, still shows that label. The others end
/// with ToString, so an unlisted value shows its raw enum name without localization.
/// </summary>
public static class Display
{
    /// <summary>
    /// Any business type other than the four named falls to the discard arm and gets the generic
    /// shop label.
    /// </summary>
    public static string Of(BusinessType t) => t switch
    {
        BusinessType.Supermarket => L.T("سوبر ماركت / بقالة"),
        BusinessType.Pharmacy => L.T("صيدلية"),
        BusinessType.Restaurant => L.T("مطعم / كافيه"),
        BusinessType.Services => L.T("شركة خدمات"),
        _ => L.T("محل تجاري"),
    };

    /// <summary>
    /// Only Asset, Liability, Equity and Revenue are matched by name. Every other value, including
    /// one added to the enum later, is shown with the expense label.
    /// </summary>
    public static string Of(GlType t) => t switch
    {
        GlType.Asset => L.T("أصول"),
        GlType.Liability => L.T("خصوم"),
        GlType.Equity => L.T("حقوق ملكية"),
        GlType.Revenue => L.T("إيرادات"),
        _ => L.T("مصروفات"),
    };

    /// <summary>
    /// A reason not listed here is shown as its enum member name, unlocalized.
    /// </summary>
    public static string Of(MovementReason r) => r switch
    {
        MovementReason.OpeningBalance => L.T("رصيد افتتاحي"),
        MovementReason.Purchase => L.T("شراء من مورد"),
        MovementReason.Sale => L.T("بيع"),
        MovementReason.SaleReturn => L.T("مرتجع مبيعات"),
        MovementReason.PurchaseReturn => L.T("مرتجع مشتريات"),
        MovementReason.Adjustment => L.T("تسوية"),
        MovementReason.StockCount => L.T("تسوية جرد"),
        MovementReason.Damaged => L.T("تالف / منتهي الصلاحية"),
        MovementReason.Void => L.T("إلغاء فاتورة"),
        MovementReason.Consumption => L.T("استهلاك داخلي"),
        MovementReason.ProduceOut => L.T("صرف خامات للإنتاج"),
        MovementReason.ProduceIn => L.T("إنتاج / تجميع"),
        _ => r.ToString(),
    };

    public static string Of(InvoiceType t) => t switch
    {
        InvoiceType.Sale => L.T("بيع"),
        InvoiceType.SaleReturn => L.T("مرتجع بيع"),
        InvoiceType.Purchase => L.T("شراء"),
        InvoiceType.PurchaseReturn => L.T("مرتجع شراء"),
        _ => t.ToString(),
    };

    public static string Of(InvoiceStatus s) => s switch
    {
        InvoiceStatus.Active => L.T("سارية"),
        InvoiceStatus.Voided => L.T("ملغاة"),
        _ => s.ToString(),
    };

    /// <summary>
    /// Only the three non-product kinds are named, so every other kind shows the product label.
    /// </summary>
    public static string Of(LineKind k) => k switch
    {
        LineKind.ServiceCharge => L.T("خدمة"),
        LineKind.Delivery => L.T("توصيل"),
        LineKind.Custom => L.T("بند حر"),
        _ => L.T("صنف"),
    };

    /// <summary>
    /// Any order type other than DineIn, Takeaway or Delivery shows the direct-sale label.
    /// </summary>
    public static string Of(OrderType t) => t switch
    {
        OrderType.DineIn => L.T("صالة"),
        OrderType.Takeaway => L.T("تيك أواي"),
        OrderType.Delivery => L.T("دليفري"),
        _ => L.T("بيع مباشر"),
    };
    /// <summary>
    /// An account type not listed falls back to its enum name.
    /// </summary>
    public static string Of(AccountType t) => t switch
    {
        AccountType.Cash => L.T("خزنة نقدي"),
        AccountType.Bank => L.T("حساب بنكي"),
        AccountType.Wallet => L.T("محفظة إلكترونية"),
        AccountType.Installment => L.T("شركة تقسيط (تمارا/تابي)"),
        _ => t.ToString(),
    };
    /// <summary>
    /// A method not listed falls back to its enum name rather than a localized label.
    /// </summary>
    public static string Of(PaymentMethod m) => m switch
    {
        PaymentMethod.Cash => L.T("نقدي"),
        PaymentMethod.Card => L.T("فيزا"),
        PaymentMethod.Transfer => L.T("تحويل/محفظة"),
        PaymentMethod.Tamara => L.T("تمارا"),
        PaymentMethod.Tabby => L.T("تابي"),
        PaymentMethod.Opening => L.T("رصيد افتتاحي"),
        PaymentMethod.Adjust => L.T("تسوية"),
        _ => m.ToString(),
    };
}

/// <summary>زوج مفتاح/قيمة (إعدادات قابلة للتعديل).</summary>
public class Setting
{
    /// <summary>
    /// Key is marked as the primary key and defaults to empty, so a new Setting never has a null
    /// key.
    /// </summary>
    [Key] public string Key { get; set; } = "";
    public string? Value { get; set; }
}

/// <summary>قسم الأصناف (مشروبات، بقالة، قرطاسية..).</summary>
public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>لون القسم (#RRGGBB).</summary>
    public string Color { get; set; } = "#0F8A7E";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public bool ShowInPos { get; set; } = true;
    public decimal? TaxRate { get; set; }     // 0.15 / 0 للمعفاة
    public bool PrintToKitchen { get; set; }  // افتراض طباعة التذكرة للأصناف
}

/// <summary>صنف (مشترك بين البيع والمخزن).</summary>
public class Product
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string? Barcode { get; set; }
    public string? ScientificName { get; set; }
    public string? Brand { get; set; }
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public decimal SellPrice { get; set; }
    public decimal WholesalePrice { get; set; }
    public decimal MinSellPrice { get; set; }
    public decimal CostPrice { get; set; }
    public decimal? TaxRate { get; set; }     // null = إعداد المنشأة، 0 للمعفاة
    // عبوات الجملة: تُكسر عند البيع بمضاعفها (علبة 24 = 24 × فردي) ولها باركود خاص
    public string? PackUnit { get; set; }     // كرتونة/كيس — فارغ = لا توجد عبوة
    /// <summary>
    /// PackQty counts single units per pack. Both HasPack and EffectivePackPrice read it, and
    /// HasPack ignores a pack unless this exceeds 1.
    /// </summary>
    public decimal PackQty { get; set; }      // عدد الوحدات الفردية في العبوة
    public decimal PackPrice { get; set; }    // سعر البيع للعبوة (صفر = SellPrice × PackQty)
    public string? PackBarcode { get; set; }
    public bool IsWeighed { get; set; }
    public bool TrackExpiry { get; set; }
    public bool TrackSerial { get; set; }
    public bool TrackStock { get; set; } = true;
    /// <summary>
    /// StockQty is kept in single units, the same units as StockMovement.Qty.
    /// </summary>
    public decimal StockQty { get; set; }
    /// <summary>مجموع تكلفة ما في المخزن حالياً (المتوسط المرجّح يُحسب منه).</summary>
    public decimal StockCost { get; set; }
    public decimal MinQty { get; set; }
    /// <summary>متوسط التكلفة = مجموع التكلفة ÷ الرصيد — لا يُخزَّن، وعند انعدام الرصيد
    /// يُرجع سعر التكلفة.</summary>
    [NotMapped] public decimal AverageCost => StockQty > 0 ? Math.Round(StockCost / StockQty, 4) : CostPrice;
    public string? Location { get; set; }
    public int? SupplierId { get; set; }
    public bool? PrintToKitchen { get; set; }
    public int? ParentId { get; set; }
    // خيارات الصنف للمطعم
    public string? VariantOpts { get; set; }
    public string? Notes { get; set; }
    public bool ShowInPos { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    [NotMapped] public string CategoryName => Category?.Name ?? "";
    /// <summary>
    /// Both conditions are required: a non-blank PackUnit with PackQty 1 or less counts as having
    /// no pack.
    /// </summary>
    [NotMapped] public bool HasPack => !string.IsNullOrWhiteSpace(PackUnit) && PackQty > 1;
    /// <summary>
    /// Worked example: SellPrice 2.50, PackQty 24 and PackPrice 0 gives 60.00, rounded to two
    /// places. Any positive PackPrice is used as it stands.
    /// </summary>
    [NotMapped] public decimal EffectivePackPrice => PackPrice > 0 ? PackPrice : Math.Round(SellPrice * PackQty, 2);
    /// <summary>
    /// A MinQty of zero turns the alert off. The test is inclusive: StockQty 5 with MinQty 5 counts
    /// as low.
    /// </summary>
    [NotMapped] public bool IsLow => TrackStock && MinQty > 0 && StockQty <= MinQty;
    /// <summary>
    /// The pack unit and quantity are passed to Units.Format only when HasPack holds. Products that
    /// do not track stock show a dash instead.
    /// </summary>
    [NotMapped] public string StockText => TrackStock ? Units.Format(StockQty, Unit, HasPack ? PackUnit : null, PackQty) : "—";
}

/// <summary>دفعة منتج بتاريخ صلاحية.</summary>
public class ProductBatch
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public string BatchNo { get; set; } = "";
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }          // رصيد الدفعة الحالي
    public decimal CostPrice { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Only calendar dates are compared, because the expiry's time of day is dropped. Expiry
    /// yesterday gives -1, expiry today gives 0, and no expiry date gives null.
    /// </summary>
    [NotMapped] public int? DaysLeft => ExpiryDate?.Date is { } d ? (int)(d - DateTime.Today).TotalDays : null;
    /// <summary>
    /// Something expiring today is not yet expired; only a negative day count counts, and a batch
    /// with no expiry date never expires.
    /// </summary>
    [NotMapped] public bool IsExpired => DaysLeft is { } n && n < 0;
}

/// <summary>حركة مخزون واحدة.</summary>
public class StockMovement
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int? BatchId { get; set; }
    public decimal Qty { get; set; }            // +دخول / -خروج بوحدة الصنف الفردية
    /// <summary>قيمة تكلفة الحركة.</summary>
    public decimal CostValue { get; set; }
    public MovementReason Reason { get; set; }
    public string? RefType { get; set; }        // Invoice / Purchase / Adjustment...
    public int? RefId { get; set; }
    public string UserName { get; set; } = "";
    public string? Notes { get; set; }

    /// <summary>
    /// The label is computed from Reason on each read and is not stored.
    /// </summary>
    [NotMapped] public string ReasonName => Display.Of(Reason);
}

public class Supplier
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? TaxId { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

/// <summary>حركة دفتر المورد.</summary>
public class SupplierMove
{
    public int Id { get; set; }
    public int SupplierId { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Bill / Payment / Return / Opening / Adjust.</summary>
    public string Kind { get; set; } = "";
    public decimal Money { get; set; }
    public int? AccountId { get; set; }
    public string? RefType { get; set; }
    public int? RefId { get; set; }
    public string UserName { get; set; } = "";
    public string? Notes { get; set; }
}

/// <summary>طاولة مطعم (للمقهى).</summary>
public class DiningTable
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Area { get; set; }         // الداخل / التراس
    /// <summary>
    /// Seats defaults to 4 when a table is created without a value.
    /// </summary>
    public int Seats { get; set; } = 4;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
