/*
 * Produces four sales breakdowns: by product, by category, by user and by hour of day. The product
 * and category reports work on signed product lines, so returns reduce quantities and values. The
 * user and hour reports work on whole invoices and total them with Net. Percentages divide by the
 * period total and fall back to 0 when that total is zero.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using IO = System.IO;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

public static partial class ReportService
{
    // ============================================================ داخلي
    private static (DataTable Table, List<SummaryItem> Summary)
        SalesByProduct(AppDbContext db, DateTime start, DateTime end)
    {
        var lines = Signed(SalesSide(db, start, end))
                    .Where(x => x.Line.Kind == LineKind.Product).ToList();
        // The product table is read once into a dictionary keyed by Id, so each group's code,
        // barcode and unit are looked up in memory. A line whose product is not found shows an
        // empty code and its own unit.
        var products = db.Products.AsNoTracking()
            .Select(p => new { p.Id, p.Code, p.Barcode, p.Unit })
            .ToList().ToDictionary(p => p.Id);
        var dt = NewTable((L.T("الصنف"), typeof(string)), (L.T("الكود / الباركود"), typeof(string)),
            (L.T("القسم"), typeof(string)), (L.T("الكمية المباعة"), typeof(decimal)),
            (L.T("الوحدة"), typeof(string)), (L.T("المرتجع"), typeof(decimal)),
            (L.T("صافي الكمية"), typeof(decimal)), (L.T("صافي القيمة"), typeof(decimal)), (L.T("النسبة %"), typeof(decimal)));
        decimal total = lines.Sum(x => x.Sign * x.Line.LineTotal);
        // Lines with a product id group by that id alone, because Name is empty for them, so lines
        // with different descriptions still merge; lines without an id group by description.
        foreach (var g in lines.GroupBy(x => (ProductId: x.Line.ProductId,
                     Name: x.Line.ProductId is null ? x.Line.Description : ""))
                     .Select(g => (g, Net: g.Sum(x => x.Sign * x.Line.LineTotal)))
                     .OrderByDescending(x => x.Net))
        {
            var l = g.g.First().Line;
            var prod = l.ProductId is int pid && products.TryGetValue(pid, out var p) ? p : null;
            // Positive-sign lines count as sold and negative ones as returned, both in base
            // quantity: 10 sold and 2 returned give a net of 8.
            decimal sold = g.g.Where(x => x.Sign > 0).Sum(x => x.Line.BaseQty);
            decimal ret  = g.g.Where(x => x.Sign < 0).Sum(x => x.Line.BaseQty);
            dt.Rows.Add(l.Description, prod?.Code ?? prod?.Barcode ?? "", l.CategoryName,
                sold, prod?.Unit ?? l.Unit, ret, sold - ret, g.Net,
                total != 0 ? Math.Round(g.Net / total * 100, 1) : 0m);
        }
        return (dt, new List<SummaryItem> { new(L.T("عدد الأصناف"), dt.Rows.Count.ToString(), false),
                                            new(L.T("صافي المبيعات"), M(total), true) });
    }

    private static (DataTable Table, List<SummaryItem> Summary) SalesByCategory(AppDbContext db, DateTime start, DateTime end)
    {
        var lines = Signed(SalesSide(db, start, end)).Where(x => x.Line.Kind == LineKind.Product).ToList();
        var dt = NewTable((L.T("القسم"),typeof(string)),(L.T("عدد الأصناف"),typeof(int)),
            (L.T("الكمية"),typeof(decimal)),(L.T("صافي القيمة"),typeof(decimal)),(L.T("النسبة %"),typeof(decimal)));
        decimal total = lines.Sum(x => x.Sign * x.Line.LineTotal);
        foreach (var g in lines.GroupBy(x => string.IsNullOrEmpty(x.Line.CategoryName) ? L.T("بدون قسم") : x.Line.CategoryName)
                               .OrderByDescending(g => g.Sum(x => x.Sign * x.Line.LineTotal)))
        {
            decimal net = g.Sum(x => x.Sign * x.Line.LineTotal);
            // Distinct ProductId counts the products in the category, and lines lacking an id
            // count together as one.
            dt.Rows.Add(g.Key, g.Select(x => x.Line.ProductId).Distinct().Count(),
                g.Sum(x => x.Sign * x.Line.BaseQty), net,
                total != 0 ? Math.Round(net / total * 100, 1) : 0m);
        }
        return (dt, new List<SummaryItem> { new(L.T("صافي المبيعات"), M(total), true) });
    }

    private static (DataTable Table, List<SummaryItem> Summary) SalesByUser(AppDbContext db, DateTime start, DateTime end)
    {
        var invs = SalesSide(db, start, end);
        var dt = NewTable((L.T("المستخدم"),typeof(string)),(L.T("عدد الفواتير"),typeof(int)),
            (L.T("المبيعات"),typeof(decimal)),(L.T("الخصومات"),typeof(decimal)),
            (L.T("المرتجعات"),typeof(decimal)),(L.T("الصافي"),typeof(decimal)),(L.T("متوسط الفاتورة"),typeof(decimal)));
        // Users are ordered by their summed Net. The sales, discounts and average columns use only
        // Sale invoices, while the returns column shows SaleReturn NetTotal as stored.
        foreach (var g in invs.GroupBy(i => i.UserName).OrderByDescending(g => g.Sum(Net)))
        {
            var sales = g.Where(i => i.Type == InvoiceType.Sale).ToList();
            // The average is the sales NetTotal divided by the invoice count and rounded to two
            // places, so 300 over 3 invoices gives 100.00; a user with only returns gets 0.
            dt.Rows.Add(g.Key, sales.Count,
                sales.Sum(i => i.NetTotal), sales.Sum(i => i.DiscountTotal),
                g.Where(i => i.Type == InvoiceType.SaleReturn).Sum(i => i.NetTotal),
                g.Sum(Net), sales.Count > 0 ? Math.Round(sales.Sum(i => i.NetTotal) / sales.Count, 2) : 0m);
        }
        return (dt, new List<SummaryItem> { new(L.T("صافي المبيعات"), M(invs.Sum(Net)), true) });
    }

    private static (DataTable Table, List<SummaryItem> Summary) SalesByHour(AppDbContext db, DateTime start, DateTime end)
    {
        var invs = SalesSide(db, start, end);
        var dt = NewTable((L.T("الساعة"),typeof(string)),(L.T("عدد الفواتير"),typeof(int)),
            (L.T("الصافي"),typeof(decimal)),(L.T("النسبة %"),typeof(decimal)));
        decimal total = invs.Sum(Net);
        // Only hours that have invoices get a row. The invoice count includes only Sales, while
        // the net sums Net over every invoice in that hour.
        foreach (var g in invs.GroupBy(i => i.CreatedAt.Hour).OrderBy(g => g.Key))
        {
            decimal net = g.Sum(Net);
            // The label wraps at midnight through % 24, so hour 23 shows as 23:00 – 00:00.
            dt.Rows.Add($"{g.Key:00}:00 – {(g.Key + 1) % 24:00}:00",
                g.Count(i => i.Type == InvoiceType.Sale), net,
                total != 0 ? Math.Round(net / total * 100, 1) : 0m);
        }
        // The peak is the hour with the largest summed Net. On a tie, the hour met first in the
        // SalesSide list wins, and with no invoices the summary shows a dash.
        var peak = invs.GroupBy(i => i.CreatedAt.Hour).OrderByDescending(g => g.Sum(Net)).FirstOrDefault();
        return (dt, new List<SummaryItem> { new(L.T("صافي المبيعات"), M(total), true),
                                            new(L.T("ساعة الذروة"), peak == null ? "—" : $"{peak.Key:00}:00", false) });
    }
}
