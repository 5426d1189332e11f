using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Microsoft.EntityFrameworkCore;

namespace Seldazo.Core.Services;

/// <summary>
/// بصمة الـ IMEI / السيريال: كل حبة من صنف تعرفه بالسيريال
/// يتعمل لها صف في ProductSerial وحالتها بتاعة في دورة المخزن:
///   شراء (في) ← بيع (اتباع) ← مرتجع بيع (يرجع في) · مرتجع شراء (اترجع للمورد).
/// الرصيد يفضل رصيد بند العدّ (القطعة المتتبّعة دايماً بند عدّ).
/// شغّال في حالتين: صنف متعلّم عليه «تتبّع سريال» (إلزامي)،
/// أو بند الفاتورة فيه سيريالات فعلاً (بند تاني بدون تملّك).
/// </summary>
public static class SerialService
{
    /// <summary>
    /// Builds a new dictionary on every read, so each lookup re-runs L.T and reflects the current
    /// language; keys must match the Status strings written below.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Statuses => new Dictionary<string, string>
    {
        ["in"] = L.T("في المخزن"),
        ["sold"] = L.T("اتباع"),
        ["returned"] = L.T("اترجع للمورد")
    };

    /// <summary>ثبّت السيريالات على حركة فاتورة بكمية <paramref name="baseQty"/> — يُنفَّذ داخل ترانزاكشن الفاتورة.</summary>
    public static void Apply(AppDbContext db, InvoiceType type, Product p,
        IReadOnlyList<string> serials, decimal baseQty, int invoiceId, int? customerId)
    {
        // Blank entries are dropped and duplicates collapse before truncation, so two serials
        // sharing the first 80 characters still both survive and then hit the same row.
        var sn = serials.Select(s => s.Trim()).Where(s => s != "")
                        .Distinct().Select(s => s.Length > 80 ? s[..80] : s).ToList();
        // Untracked products with no serials typed are a no-op; untracked products with serials
        // still get rows.
        if (sn.Count == 0 && !p.TrackSerial) return;
        // Quantity is rounded to a whole count, e.g. 2.6 base units demands 3 serials.
        var qty = (int)Math.Round(baseQty);
        // The count check applies only to tracked products on sale or purchase; returns accept any
        // number of serials.
        if (p.TrackSerial && type is InvoiceType.Sale or InvoiceType.Purchase && sn.Count != qty)
            throw new InvalidOperationException(L.F("«{0}»: اكتب {1} سيريال (اتكتب {2})", p.Name, qty, sn.Count));

        foreach (var serial in sn)
        {
            // Rows are looked up per product, so the same serial text may exist under different
            // products.
            var row = db.ProductSerials.FirstOrDefault(x => x.ProductId == p.Id && x.Serial == serial);
            switch (type)
            {
                case InvoiceType.Purchase:
                    // A serial already in stock cannot be bought twice, but a sold or returned one
                    // is reused and reset below.
                    if (row != null && row.Status == "in")
                        throw new InvalidOperationException(L.F("السيريال {0} موجود في المخزن بالفعل", serial));
                    if (row == null) db.ProductSerials.Add(row = new ProductSerial { ProductId = p.Id, Serial = serial });
                    row.Status = "in"; row.PurchaseInvoiceId = invoiceId; row.PurchasedAt = DateTime.Now;
                    // Clearing the sale fields keeps a re-purchased unit from showing its previous
                    // buyer.
                    row.SaleInvoiceId = null; row.CustomerId = null; row.SoldAt = null;
                    break;
                case InvoiceType.Sale:
                    // Selling requires the serial to be in stock; any failure throws and the
                    // caller's transaction discards earlier rows.
                    if (row == null || row.Status != "in")
                        throw new InvalidOperationException(L.F("السيريال {0} مش موجود في المخزن", serial));
                    row.Status = "sold"; row.SaleInvoiceId = invoiceId; row.CustomerId = customerId; row.SoldAt = DateTime.Now;
                    break;
                case InvoiceType.SaleReturn:
                    // Returns silently skip unknown serials or ones not in the expected state
                    // instead of throwing.
                    if (row is { Status: "sold" }) row.Status = "in"; break;
                default: // مرتجع شراء
                    if (row is { Status: "in" }) row.Status = "returned"; break;
            }
        }
    }

    /// <summary>فاتورة اتلغت: نرجّع السيريالات اللي اتباعت منها لـ«في المخزن»
    /// (خانة فاتورة الشراء هتتشال بالتسلسل مع بنودها).</summary>
    public static void OnVoid(AppDbContext db, int invoiceId)
    {
        // Sold rows are reverted before purchase rows are deleted, so a unit bought and sold on
        // the same invoice ends up in stock rather than deleted.
        foreach (var r in db.ProductSerials.Where(x => x.SaleInvoiceId == invoiceId && x.Status == "sold").ToList())
        { r.Status = "in"; r.SaleInvoiceId = null; r.CustomerId = null; r.SoldAt = null; }
        // السيريالات اللي دخلت بالفاتورة دي ولسه في المخزن بتتمسح خالص.
        db.ProductSerials.RemoveRange(db.ProductSerials.Where(x => x.PurchaseInvoiceId == invoiceId && x.Status == "in"));
    }

    /// <summary>صف عرض للبحث/التقرير (دوران السيريال الواحد).</summary>
    public sealed record SerialRow(
        ProductSerial Serial, string ProductName, string? PurchaseNumber,
        string? SaleNumber, string? CustomerName, string? CustomerPhone)
    {
        /// <summary>
        /// Unknown status codes fall back to the raw stored value.
        /// </summary>
        public string StatusName => Statuses.TryGetValue(Serial.Status, out var n) ? n : Serial.Status;
    }

    /// <summary>بحث سيريالات (يحتوي النص) مع اسم الصنف ومرجع فواتير الشراء/البيع.</summary>
    public static List<SerialRow> Lookup(string serial)
    {
        serial = serial.Trim();
        // An empty search would match every serial, so it returns nothing instead.
        if (serial == "") return [];
        using var db = Db.Create();
        var rows = db.ProductSerials.AsNoTracking()
            .Where(s => s.Serial.Contains(serial))
            .OrderByDescending(s => s.Id).Take(50).ToList();
        var pids = rows.Select(r => r.ProductId).Distinct().ToList();
        // Purchase and sale invoice ids share one query, so one dictionary serves both numbers.
        var invIds = rows.SelectMany(r => new int?[] { r.PurchaseInvoiceId, r.SaleInvoiceId })
            .Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        var cids = rows.Where(r => r.CustomerId != null).Select(r => r.CustomerId!.Value).Distinct().ToList();
        var names = db.Products.AsNoTracking().Where(p => pids.Contains(p.Id))
            .ToDictionary(p => p.Id, p => p.Name);
        var nums = db.Invoices.AsNoTracking().Where(i => invIds.Contains(i.Id))
            .ToDictionary(i => i.Id, i => i.Number);
        var custs = db.Customers.AsNoTracking().Where(c => cids.Contains(c.Id))
            .ToDictionary(c => c.Id, c => c);
        // Missing referenced rows yield an empty product name or null references rather than
        // throwing.
        return rows.Select(r => new SerialRow(r,
            names.GetValueOrDefault(r.ProductId, ""),
            r.PurchaseInvoiceId is { } pi ? nums.GetValueOrDefault(pi) : null,
            r.SaleInvoiceId is { } si ? nums.GetValueOrDefault(si) : null,
            r.CustomerId is { } c && custs.TryGetValue(c, out var cc) ? cc.Name : null,
            r.CustomerId is { } c2 && custs.TryGetValue(c2, out var cc2) ? cc2.Phone : null)).ToList();
    }

    /// <summary>فيه أصناف متعلّم عليها سيريال (عشان بانر صفحة السيريالات).</summary>
    public static bool AnyTracked()
    {
        using var db = Db.Create();
        return db.Products.Any(p => p.TrackSerial);
    }

    /// <summary>السيريال اللي لسه «اتباع» على فاتورة البيع دي للصنف، واللي وصف البند بيسمّيه
    /// («… — SN سيريال») — بند المرتجع بيرجّعه للمخزن.</summary>
    public static string? SoldOn(int invoiceId, int productId, string description)
    {
        using var db = Db.Create();
        return db.ProductSerials.AsNoTracking()
            .Where(s => s.ProductId == productId && s.SaleInvoiceId == invoiceId && s.Status == "sold")
            .Select(s => s.Serial).AsEnumerable().FirstOrDefault(s => description.EndsWith(" " + s));
    }

    public static List<string> InStock(int productId)
    {
        using var db = Db.Create();
        // Capped at 500 serials, sorted by serial text rather than purchase order.
        return db.ProductSerials.AsNoTracking()
            .Where(s => s.ProductId == productId && s.Status == "in")
            .OrderBy(s => s.Serial).Select(s => s.Serial).Take(500).ToList();
    }
}
