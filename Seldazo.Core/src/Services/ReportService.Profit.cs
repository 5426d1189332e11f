/*
 * Builds the income statement and the per-product profit report for a half-open period, where
 * start is included and end is excluded. CalculateProfitAndLoss does all the arithmetic and
 * returns a ProfitAndLossData record. ProfitAndLoss only lays that record out as signed table rows
 * plus four summary items, so a change to any figure belongs in the calculation. ProductProfit
 * works separately on signed product lines, grouping them per product and ranking the groups by
 * profit.
 */
using System.Data;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Microsoft.EntityFrameworkCore;

namespace Seldazo.Core.Services;

public static partial class ReportService
{
    // ===================== قائمة الدخل =====================
    static ProfitAndLossData CalculateProfitAndLoss(AppDbContext db, DateTime start, DateTime end)
    {
        // Only Sale and SaleReturn invoices from SalesSide are used here; the two lists below feed
        // every sales, cost and tax figure in the statement.
        var sales = SalesSide(db, start, end);
        var saleInvoices = sales.Where(i => i.Type == InvoiceType.Sale).ToList();
        var returns = sales.Where(i => i.Type == InvoiceType.SaleReturn).ToList();
        var expenses = ExpensesIn(db, start, end);

        var goodsLines = saleInvoices.SelectMany(i => i.Lines)
            .Where(l => l.Kind is LineKind.Product or LineKind.Custom).ToList();
        // Gross sales add discounts back onto the goods lines' NetAmount and the next line
        // subtracts them again, so gross minus discounts equals NetAmount. For example, NetAmount
        // 90, Discount 5 and InvoiceDiscount 5 give gross 100 and discounts 10.
        decimal grossSales      = goodsLines.Sum(l => l.NetAmount + l.Discount + l.InvoiceDiscount);
        decimal lineDiscounts   = goodsLines.Sum(l => l.Discount + l.InvoiceDiscount);
        // Returns are taken before tax and without their service and delivery lines, because those
        // lines are already netted inside serviceDelivery below; subtracting them in both places
        // would count them twice.
        decimal returnsNet      = returns.Sum(i => i.NetTotal - i.TaxTotal
            - i.Lines.Where(l => l.Kind is LineKind.Service or LineKind.Delivery).Sum(l => l.NetAmount));
        decimal serviceDelivery = saleInvoices.SelectMany(i => i.Lines)
            .Where(l => l.Kind is LineKind.Service or LineKind.Delivery).Sum(l => l.NetAmount)
            - returns.SelectMany(i => i.Lines).Where(l => l.Kind is LineKind.Service or LineKind.Delivery).Sum(l => l.NetAmount);

        // Example: gross 1000, discounts 50, returns 100 and service and delivery 30 give net
        // sales 880.
        decimal netSales = grossSales - lineDiscounts - returnsNet + serviceDelivery;

        // تكلفة البضاعة المباعة: بمتوسط التكلفة وقت البيع (مثبّت على السطر)
        decimal cost = saleInvoices.Sum(i => i.CostTotal) - returns.Sum(i => i.CostTotal);
        // Damage, consumption, stock counts and adjustments in the period are costed here; a count
        // or adjustment that raised quantity offsets losses instead of adding to them.
        var lossMovements = db.StockMovements.AsNoTracking()
            .Where(m => m.CreatedAt >= start && m.CreatedAt < end
                        && (m.Reason == MovementReason.Damaged
                            || m.Reason == MovementReason.Consumption
                            || m.Reason == MovementReason.StockCount
                            || m.Reason == MovementReason.Adjustment))
            .Select(m => new { m.Qty, m.CostValue }).ToList();
        // Example: a Damaged movement of Qty −3 with CostValue 30 adds 30, and a StockCount
        // movement of Qty +2 with CostValue 20 subtracts 20, leaving losses of 10.
        decimal stockLosses = lossMovements.Sum(m => m.Qty < 0 ? m.CostValue : -m.CostValue);
        decimal gross = netSales - cost - stockLosses;

        decimal totalExpenses = expenses.Sum(e => e.Amount);
        // Expenses without a category are grouped under one translated label, and groups come out
        // with the largest total first, which is the order the statement rows use.
        var expenseGroups = expenses
            .GroupBy(e => e.Category?.Name ?? L.T("بدون تصنيف"))
            .Select(g => (Name: g.Key, Total: g.Sum(e => e.Amount)))
            .OrderByDescending(x => x.Total)
            .ToList();

        // Purchases go only into an informational field and are not subtracted from profit; bought
        // goods reach profit through the cost of sales instead.
        decimal purchases = Invoices(db, start, end, InvoiceType.Purchase).Sum(i => i.NetTotal);

        // Net profit is gross profit minus expenses, and tax collected is sale tax less return
        // tax.
        return new ProfitAndLossData(
            grossSales, lineDiscounts, returnsNet, netSales,
            cost, gross, serviceDelivery,
            stockLosses, totalExpenses,
            gross - totalExpenses,
            saleInvoices.Sum(i => i.TaxTotal) - returns.Sum(i => i.TaxTotal),
            purchases,
            expenseGroups);
    }

    static (DataTable Table, List<SummaryItem> Summary) ProfitAndLoss(
        AppDbContext db, DateTime start, DateTime end)
    {
        var d = CalculateProfitAndLoss(db, start, end);

        var table = NewTable((L.T("البند"), typeof(string)), (L.T("المبلغ"), typeof(decimal)),
                             (L.T("ملاحظات"), typeof(string)));
        table.Rows.Add(L.T("إجمالي المبيعات"), d.GrossSales, L.T("قبل الخصم والضريبة"));
        table.Rows.Add(L.T("(−) الخصومات"),    -d.Discounts, "");
        table.Rows.Add(L.T("(−) مرتجع المبيعات"), -d.Returns, "");
        if (d.ServiceAndDelivery != 0) table.Rows.Add(L.T("(+) الخدمة والتوصيل"), d.ServiceAndDelivery, "");
        table.Rows.Add(L.T("= صافي المبيعات"),  d.NetSales, "");
        table.Rows.Add(L.T("(−) تكلفة البضاعة المباعة"), -d.Cost, L.T("بالمتوسط المرجح لكل صنف"));
        if (d.StockLosses != 0) table.Rows.Add(L.T("(−) عجز الجرد والتالف والاستهلاك"), -d.StockLosses, "");
        // The margin note is left blank when net sales are zero, which avoids a division by zero;
        // net sales 880 and gross profit 220 give 25%.
        table.Rows.Add(L.T("= مجمل الربح"), d.GrossProfit,
                       d.NetSales != 0 ? L.F("{0:0.#}% من المبيعات", d.GrossProfit / d.NetSales * 100) : "");
        foreach (var (name, total) in d.Expenses)
            table.Rows.Add("   (−) " + name, -total, L.T("مصروفات"));
        table.Rows.Add(L.T("= إجمالي المصروفات"), -d.TotalExpenses, "");
        table.Rows.Add(d.NetProfit >= 0 ? L.T("= صافي الربح") : L.T("= صافي الخسارة"), d.NetProfit, "");
        // للعلم فقط: ليست إيراداً ولا مصروفاً
        table.Rows.Add(L.T("للعلم: الضريبة المحصلة"), d.TaxCollected, L.T("مستحقة للضرائب — ليست إيراداً"));
        table.Rows.Add(L.T("للعلم: المشتريات"), d.Purchases, L.T("تحولت لمخزون — ليست مصروفاً"));

        var summary = new List<SummaryItem>
        {
            new(L.T("صافي المبيعات"), M(d.NetSales), false),
            new(L.T("مجمل الربح"),     M(d.GrossProfit), false),
            new(L.T("المصروفات"),      M(d.TotalExpenses), false),
            new(d.NetProfit >= 0 ? L.T("صافي الربح") : L.T("صافي الخسارة"), M(d.NetProfit), true)
        };
        return (table, summary);
    }

    // ===================== أرباح المنتجات =====================
    static (DataTable Table, List<SummaryItem> Summary) ProductProfit(
        AppDbContext db, DateTime start, DateTime end)
    {
        var lines = Signed(SalesSide(db, start, end))
            .Where(x => x.Line.Kind == LineKind.Product).ToList();

        var table = NewTable((L.T("الصنف"), typeof(string)), (L.T("صافي الكمية"), typeof(decimal)),
                             (L.T("المبيعات قبل الضريبة"), typeof(decimal)),
                             (L.T("التكلفة"), typeof(decimal)), (L.T("الربح"), typeof(decimal)),
                             (L.T("هامش الربح %"), typeof(decimal)));
        // Lines are grouped by product id, or by description when a line has none. Groups are
        // ranked by profit, and the margin is rounded to one decimal: sales 200 and cost 150 give
        // profit 50 and 25.0%.
        foreach (var g in lines.GroupBy(x => x.Line.ProductId?.ToString() ?? x.Line.Description)
                               .Select(g => (g,
                                   Sales: g.Sum(x => x.Sign * x.Line.NetAmount),
                                   Cost:  g.Sum(x => x.Sign * x.Line.CostTotal)))
                               .OrderByDescending(x => x.Sales - x.Cost))
        {
            decimal profit = g.Sales - g.Cost;
            table.Rows.Add(
                g.g.First().Line.Description,
                g.g.Sum(x => x.Sign * x.Line.BaseQty),
                g.Sales, g.Cost, profit,
                g.Sales != 0 ? Math.Round(profit / g.Sales * 100, 1) : 0m);
        }

        decimal totalSales = lines.Sum(x => x.Sign * x.Line.NetAmount);
        decimal totalCost  = lines.Sum(x => x.Sign * x.Line.CostTotal);
        var summary = new List<SummaryItem>
        {
            new(L.T("المبيعات قبل الضريبة"), M(totalSales), false),
            new(L.T("التكلفة"), M(totalCost), false),
            new(L.T("الربح"), M(totalSales - totalCost), true),
            new(L.T("هامش الربح"), totalSales != 0 ? $"{(totalSales - totalCost) / totalSales * 100:0.#}%" : "—", false)
        };
        return (table, summary);
    }
}
