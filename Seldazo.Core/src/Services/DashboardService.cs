/*
 * Gathers the figures a dashboard shows into one DashboardData, built anew on each call to Load.
 * One database context supplies active invoices since the earlier of two start dates, this month's
 * expenses, customer dues, supplier balances and the latest invoices. Inventory, order, alert and
 * settings services supply the rest. Sale and return invoices are split in memory into today,
 * month and per-day sets, which feed the same net and profit helpers.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

public static class DashboardService
{
    public static DashboardData Load()
    {
        using var db = Db.Create();
        var today = DateTime.Today;
        var month = new DateTime(today.Year, today.Month, 1);
        var from14 = today.AddDays(-13);
        // Taking the earlier of the two starts lets one query serve both the month totals and the
        // 14-day chart; on the 5th, from14 falls in last month and wins, while on the 20th the
        // month start does.
        var since = from14 < month ? from14 : month;

        // Only active invoices count, and their lines are loaded for the top-product lists.
        var invoices = db.Invoices.Include(i => i.Lines).AsNoTracking()
            .Where(i => i.CreatedAt >= since && i.Status == InvoiceStatus.Active).AsSplitQuery().ToList();

        // Returns count against sales. A 100 sale and a 30 return give 70; their profit likewise.
        static decimal Net(IEnumerable<Invoice> list) => list.Sum(i => i.Type == InvoiceType.Sale ? i.NetTotal : -i.NetTotal);
        static decimal Profit(IEnumerable<Invoice> list) => list.Sum(i => i.Type == InvoiceType.Sale ? i.Profit : -i.Profit);

        var sales = invoices.Where(i => i.Type is InvoiceType.Sale or InvoiceType.SaleReturn).ToList();
        var todaySales = sales.Where(i => i.CreatedAt >= today).ToList();
        var monthSales = sales.Where(i => i.CreatedAt >= month).ToList();

        var expenses = db.Expenses.AsNoTracking().Where(e => e.Date >= month)
            .Select(e => new { e.Date, e.Amount }).ToList();

        // Returns are left out here, so a returned item still counts toward its product; products
        // are grouped by description, ranked by summed line total, and six are kept.
        static List<TopProduct> Top(IEnumerable<Invoice> list) =>
            list.Where(i => i.Type == InvoiceType.Sale).SelectMany(i => i.Lines)
                .Where(l => l.Kind == LineKind.Product)
                .GroupBy(l => l.Description)
                .Select(g => new TopProduct(g.Key, g.Sum(l => l.BaseQty), g.Sum(l => l.LineTotal)))
                .OrderByDescending(t => t.Total).Take(6).ToList();

        var (pCount, pCost, pRetail) = InventoryService.Valuation();
        var openOrders = OrderService.GetOpen();

        var alerts = StockAlertService.DashboardLines();
        alerts.AddRange(ModuleAlerts.Lines());

        var backup = AppSettings.LastBackupAt;
        // A missing backup time counts as overdue, and the warning goes to the front, ahead of
        // stock and module alerts.
        if (backup is null || (DateTime.Now - backup.Value).TotalDays > 2)
            alerts.Insert(0, L.T("آخر نسخة احتياطية من أكتر من يومين — اعمل نسخة دلوقتي"));

        // TodayCash sums paid cash of every invoice type created today. Customer dues are the
        // credit on active sale and return invoices that have a customer, less all customer
        // payments; supplier dues add only positive balances. Recent takes the eight highest Ids
        // of any status.
        return new DashboardData
        {
            TodaySales = Net(todaySales),
            TodayCount = todaySales.Count(i => i.Type == InvoiceType.Sale),
            TodayReturns = todaySales.Where(i => i.Type == InvoiceType.SaleReturn).Sum(i => i.NetTotal),
            TodayProfit = Profit(todaySales),
            TodayExpenses = expenses.Where(e => e.Date >= today).Sum(e => e.Amount),
            TodayCash = invoices.Where(i => i.CreatedAt >= today).Sum(i => i.PaidCash),
            TodayPurchases = invoices.Where(i => i.CreatedAt >= today && i.Type == InvoiceType.Purchase).Sum(i => i.NetTotal),
            MonthSales = Net(monthSales),
            MonthProfit = Profit(monthSales),
            MonthExpenses = expenses.Sum(e => e.Amount),
            ProductsCount = pCount,
            StockCost = pCost,
            StockRetail = pRetail,
            LowStockCount = InventoryService.LowStock().Count,
            ExpiringCount = Features.Expiry ? InventoryService.Expiring().Count : 0,
            CustomersDue = db.Invoices.AsNoTracking().Where(i => i.Status == InvoiceStatus.Active && i.CustomerId != null && (i.Type == InvoiceType.Sale || i.Type == InvoiceType.SaleReturn)).Select(i => i.CreditAmount).ToList().Sum() - db.CustomerPayments.AsNoTracking().Select(p => p.Amount).ToList().Sum(),
            SuppliersDue = SupplierService.Balances(db).Values.Where(v => v > 0).Sum(),
            OpenOrders = openOrders.Count,
            OpenOrdersTotal = openOrders.Sum(o => o.Total),
            Last14Days = Enumerable.Range(0, 14).Select(d => from14.AddDays(d)).Select(d =>
            {
                // Days run from from14 through today inclusive; a day with no invoices yields zero
                // sales and a zero count.
                var day = sales.Where(i => i.CreatedAt.Date == d).ToList();
                return new DayPoint(d, Net(day), day.Count(i => i.Type == InvoiceType.Sale));
            }).ToList(),
            TopToday = Top(todaySales),
            TopMonth = Top(monthSales),
            Recent = db.Invoices.AsNoTracking().OrderByDescending(i => i.Id).Take(8).ToList(),
            Alerts = alerts,
        };
    }
}
