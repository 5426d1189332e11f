/*
 * Builds five reports on purchases and stock, plus a sales report broken down by order type. Each
 * one returns a DataTable of rows and a list of summary items. The date-range reports get their
 * invoices from the SalesSide and Invoices helpers, while the stock reports read products directly
 * or through InventoryService. Column headers pass through L.T, and money summaries are formatted
 * with M. Every row must be added in the same order as the columns declared in NewTable, because
 * values are matched to columns by position.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using System.Data;

namespace Seldazo.Core.Services;

/// <summary>
/// التقارير لا تعدّل شيئاً — قراءة فقط، لذا يُستخدم AsNoTracking.
/// </summary>
public static partial class ReportService
{
    private static (DataTable table, List<SummaryItem> summary) SalesByOrderType(AppDbContext db, DateTime start, DateTime end)
    {
        var sales = SalesSide(db, start, end);

        var table = NewTable((L.T("نوع الطلب"), typeof(string)), (L.T("عدد الفواتير"), typeof(int)),
            (L.T("الصافي"), typeof(decimal)), (L.T("الخدمة"), typeof(decimal)),
            (L.T("التوصيل"), typeof(decimal)), (L.T("متوسط الفاتورة"), typeof(decimal)));
        // Groups are ordered by the order-type key. The net column sums Net over every invoice in
        // the group, while the count, service, delivery and average columns use only Sale
        // invoices. Any other invoice types that SalesSide returns therefore change only the net
        // figure.
        foreach (var g in sales.GroupBy(i => i.OrderType).OrderBy(g => g.Key))
        {
            var saleInvoices = g.Where(i => i.Type == InvoiceType.Sale).ToList();
            // The average uses Sale invoices only and is rounded to 2 places. For example,
            // NetTotal values of 100, 50 and 25 give 175 / 3 = 58.33. A group with no sales shows
            // 0 instead of dividing by zero.
            table.Rows.Add(Display.Of(g.Key), saleInvoices.Count, g.Sum(Net),
                saleInvoices.Sum(i => i.ServiceCharge), saleInvoices.Sum(i => i.DeliveryFee),
                saleInvoices.Count > 0 ? Math.Round(saleInvoices.Sum(i => i.NetTotal) / saleInvoices.Count, 2) : 0m);
        }
        return (table, new() { new SummaryItem(L.T("صافي المبيعات"), M(sales.Sum(Net)), true) });
    }

    private static (DataTable table, List<SummaryItem> summary) Returns(AppDbContext db, DateTime start, DateTime end)
    {
        var returns = Invoices(db, start, end, InvoiceType.SaleReturn);
        var table = NewTable((L.T("رقم المرتجع"), typeof(string)), (L.T("التاريخ"), typeof(string)), (L.T("الفاتورة الأصلية"), typeof(string)),
            (L.T("العميل"), typeof(string)), (L.T("الأصناف"), typeof(string)), (L.T("المبلغ"), typeof(decimal)),
            (L.T("السبب / ملاحظات"), typeof(string)), (L.T("المستخدم"), typeof(string)));
        // The items column lists only Product lines, each joined as description × quantity. A
        // missing original invoice number or missing notes is shown as an empty string.
        foreach (var r in returns)
            table.Rows.Add(r.Number, r.CreatedAt.ToString("yyyy/MM/dd HH:mm"), r.RefInvoiceNumber ?? "", r.DisplayParty,
                string.Join("، ", r.Lines.Where(l => l.Kind == LineKind.Product).Select(l => l.Description + " × " + Q(l.Qty))),
                r.NetTotal, r.Notes ?? "", r.UserName);
        return (table, new() { new SummaryItem(L.T("عدد المرتجعات"), returns.Count.ToString(), false), new SummaryItem(L.T("إجمالي المرتجعات"), M(returns.Sum(r => r.NetTotal)), true) });
    }

    private static (DataTable table, List<SummaryItem> summary) Purchases(AppDbContext db, DateTime start, DateTime end)
    {
        var buys = Invoices(db, start, end, InvoiceType.Purchase, InvoiceType.PurchaseReturn);
        var table = NewTable((L.T("الرقم"), typeof(string)), (L.T("التاريخ"), typeof(string)), (L.T("النوع"), typeof(string)),
            (L.T("المورد"), typeof(string)), (L.T("فاتورة المورد"), typeof(string)), (L.T("عدد البنود"), typeof(int)),
            (L.T("قبل الضريبة"), typeof(decimal)), (L.T("الضريبة"), typeof(decimal)), (L.T("الإجمالي"), typeof(decimal)),
            (L.T("المدفوع"), typeof(decimal)), (L.T("آجل"), typeof(decimal)));
        // The before-tax amount is NetTotal minus TaxTotal. Paid is shown by its absolute value,
        // so the column has no minus sign whatever sign is stored.
        foreach (var i in buys)
            table.Rows.Add(i.Number, i.CreatedAt.ToString("yyyy/MM/dd"), i.TypeName, i.DisplayParty, i.SupplierRef ?? "",
                i.Lines.Count, i.NetTotal - i.TaxTotal, i.TaxTotal, i.NetTotal, Math.Abs(i.Paid), i.CreditAmount);
        var purchaseInvoices = buys.Where(i => i.Type == InvoiceType.Purchase).ToList();
        var returned = buys.Where(i => i.Type == InvoiceType.PurchaseReturn).ToList();
        // Purchase tax is the tax on purchases minus the tax on returns. For example, 150 − 30 =
        // 120.
        return (table, new() { new SummaryItem(L.T("فواتير الشراء"), M(purchaseInvoices.Sum(i => i.NetTotal)), true), new SummaryItem(L.T("مرتجع المشتريات"), M(returned.Sum(i => i.NetTotal)), false), new SummaryItem(L.T("ضريبة المشتريات"), M(purchaseInvoices.Sum(i => i.TaxTotal) - returned.Sum(i => i.TaxTotal)), false) });
    }

    private static (DataTable table, List<SummaryItem> summary) PurchasesBySupplier(AppDbContext db, DateTime start, DateTime end)
    {
        var buys = Invoices(db, start, end, InvoiceType.Purchase, InvoiceType.PurchaseReturn);
        // Balances is called without the date range, so the current-balance column is not limited
        // to the report period.
        var balances = SupplierService.Balances(db);

        var table = NewTable((L.T("المورد"), typeof(string)), (L.T("عدد الفواتير"), typeof(int)), (L.T("المشتريات"), typeof(decimal)),
            (L.T("المرتجع"), typeof(decimal)), (L.T("الصافي"), typeof(decimal)), (L.T("الرصيد الحالي"), typeof(decimal)));
        // Rows are grouped by the pair of supplier id and display name. The same id with two
        // display names gives two rows. Rows are ordered by net value, largest first. The balance
        // is 0 when the id is null or has no entry.
        foreach (var g in buys.GroupBy(i => (i.SupplierId, i.DisplayParty)).OrderByDescending(g => g.Sum(Net)))
            table.Rows.Add(g.Key.DisplayParty, g.Count(i => i.Type == InvoiceType.Purchase),
                g.Where(i => i.Type == InvoiceType.Purchase).Sum(i => i.NetTotal), g.Where(i => i.Type == InvoiceType.PurchaseReturn).Sum(i => i.NetTotal),
                g.Sum(Net), g.Key.SupplierId is int id && balances.TryGetValue(id, out var b) ? b : 0m);
        return (table, new() { new SummaryItem(L.T("صافي المشتريات"), M(buys.Sum(Net)), true) });
    }

    private static (DataTable table, List<SummaryItem> summary) InventoryValuation(AppDbContext db)
    {
        var canSeeCost = Session.Can(Perm.InventoryCost);
        var products = db.Products.AsNoTracking().Include(p => p.Category)
            .Where(p => p.IsActive && p.TrackStock).OrderBy(p => p.Name).ToList();

        var table = NewTable((L.T("الصنف"), typeof(string)), (L.T("الكود / الباركود"), typeof(string)), (L.T("القسم"), typeof(string)),
            (L.T("الرصيد"), typeof(decimal)), (L.T("الوحدة"), typeof(string)), (L.T("الرصيد بالوحدات"), typeof(string)),
            (L.T("سعر البيع"), typeof(decimal)), (L.T("القيمة بسعر البيع"), typeof(decimal)));
        // The cost columns are added only for users with the InventoryCost permission, and each
        // row below adds its cost values under the same condition. This keeps the row length equal
        // to the column count.
        if (canSeeCost)
        {
            table.Columns.Add(L.T("متوسط التكلفة"), typeof(decimal));
            table.Columns.Add(L.T("القيمة بالتكلفة"), typeof(decimal));
            table.Columns.Add(L.T("الربح المتوقع"), typeof(decimal));
        }
        foreach (var p in products)
        {
            // Negative stock is clamped to 0 before pricing. For example, a quantity of −3 at 10
            // gives 0, not −30. The summary total uses the same formula, so it matches the column.
            var sellValue = Math.Round(Math.Max(0, p.StockQty) * p.SellPrice, 2);
            var row = new List<object?> { p.Name, p.Code ?? p.Barcode ?? "", p.CategoryName, p.StockQty, p.Unit, p.StockText, p.SellPrice, sellValue };
            if (canSeeCost)
            {
                row.Add(p.AverageCost);
                row.Add(p.StockCost);
                // Expected profit is the clamped sale value minus StockCost.
                row.Add(sellValue - p.StockCost);
            }
            table.Rows.Add(row.ToArray());
        }
        // The in-stock count includes only positive quantities. Items at zero are counted in
        // neither this line nor the negative line.
        var summary = new List<SummaryItem>
        {
            new(L.T("عدد الأصناف بالمخزن"), products.Count(p => p.StockQty > 0).ToString(), false),
            new(L.T("القيمة بسعر البيع"), M(products.Sum(p => Math.Round(Math.Max(0, p.StockQty) * p.SellPrice, 2))), true),
            new(L.T("أصناف رصيدها سالب"), products.Count(p => p.StockQty < 0).ToString(), false),
        };
        // Inserting at index 2 places the cost value right after the sale-price value and before
        // the negative-stock count.
        if (canSeeCost) summary.Insert(2, new SummaryItem(L.T("القيمة بالتكلفة"), M(products.Sum(p => p.StockCost)), false));
        return (table, summary);
    }

    private static (DataTable table, List<SummaryItem> summary) LowStock()
    {
        var low = InventoryService.LowStock();
        // Only active suppliers are in this map. A product whose supplier is missing from it shows
        // an empty name.
        var suppliers = SupplierService.GetActive().ToDictionary(s => s.Id, s => s.Name);
        var table = NewTable((L.T("الصنف"), typeof(string)), (L.T("القسم"), typeof(string)), (L.T("الرصيد"), typeof(string)),
            (L.T("حد الطلب"), typeof(decimal)), (L.T("المقترح طلبه"), typeof(decimal)), (L.T("آخر تكلفة"), typeof(decimal)), (L.T("المورد"), typeof(string)));
        // The suggested order is twice the reorder limit minus current stock, with a floor of 0.
        // For example, a limit of 10 and stock of 4 gives 16, while stock of 25 gives 0.
        foreach (var p in low)
            table.Rows.Add(p.Name, p.CategoryName, p.StockText, p.MinQty, Math.Max(0, p.MinQty * 2 - p.StockQty), p.CostPrice, p.SupplierId is int id && suppliers.TryGetValue(id, out var n) ? n : "");
        return (table, new() { new SummaryItem(L.T("عدد النواقص"), low.Count.ToString(), true) });
    }
}
