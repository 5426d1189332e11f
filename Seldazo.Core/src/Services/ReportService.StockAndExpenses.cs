/*
 * Builds the stock and expense reports. Expiring and SlowMoving take no period and only lay out
 * rows supplied by InventoryService and StockAlertService. StockMovements reconciles each
 * product's quantity from an opening balance through the period's movements. The expense reports
 * read the half-open period through ExpensesIn, which also loads each category and sorts by date.
 * The public CalculateProfitAndLoss turns two calendar dates into that range before delegating.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

public static partial class ReportService
{
    private static (DataTable Table, List<SummaryItem> Summary) Expiring()
    {
        var rows = InventoryService.Expiring();
        var dt = NewTable((L.T("الصنف"), typeof(string)), (L.T("التشغيلة"), typeof(string)), (L.T("تاريخ الانتهاء"), typeof(string)),
            (L.T("الأيام المتبقية"), typeof(int)), (L.T("الكمية"), typeof(decimal)), (L.T("القيمة بالتكلفة"), typeof(decimal)), (L.T("الحالة"), typeof(string)));
        // A missing expiry date shows blank and a missing days-left value shows 0. A batch that is
        // not expired is marked under a month when DaysLeft is 30 or less, and otherwise as near,
        // including when DaysLeft is null.
        foreach (var b in rows)
            dt.Rows.Add(b.ProductName, b.BatchNo, b.ExpiryDate?.ToString("yyyy/MM/dd") ?? "",
                b.DaysLeft ?? 0, b.Qty, b.Value, b.IsExpired ? L.T("منتهي") : (b.DaysLeft is <= 30 ? L.T("أقل من شهر") : L.T("قريب")));
        // The last summary item counts every batch that is not expired and is labelled with the
        // configured alert window in days.
        return (dt, [new SummaryItem(L.T("منتهي الصلاحية"), rows.Count(b => b.IsExpired).ToString(), true),
            new SummaryItem(L.T("قيمة المنتهي"), M(rows.Where(b => b.IsExpired).Sum(b => b.Value))),
            new SummaryItem(L.F("هينتهي خلال {0} يوم", AppSettings.ExpiryAlertDays), rows.Count(b => !b.IsExpired).ToString())]);
    }

    private static (DataTable Table, List<SummaryItem> Summary) SlowMoving()
    {
        var rows = StockAlertService.SlowProducts();
        var dt = NewTable((L.T("الصنف"), typeof(string)), (L.T("الرصيد"), typeof(string)), (L.T("آخر بيع"), typeof(string)),
            (L.T("أيام بدون بيع"), typeof(int)), (L.T("القيمة بالتكلفة"), typeof(decimal)));
        // A product that was never sold shows a translated placeholder instead of a last-sale
        // date.
        foreach (var r in rows)
            dt.Rows.Add(r.Name, r.StockText, r.LastSale?.ToString("yyyy/MM/dd") ?? L.T("لم يُبع"), r.Days, r.Value);
        return (dt, [new SummaryItem(L.T("عدد الأصناف الراكدة"), rows.Count.ToString(), true),
            new SummaryItem(L.T("قيمتها بالتكلفة"), M(rows.Sum(s => s.Value)))]);
    }

    private static (DataTable Table, List<SummaryItem> Summary) StockMovements(AppDbContext db, DateTime start, DateTime end)
    {
        // الوارد والمنصرف بسبب الحركة
        var movements = db.StockMovements.AsNoTrackingWithIdentityResolution().Include(m => m.Product).Where(m => m.CreatedAt >= start && m.CreatedAt < end).ToList();
        // الرصيد الافتتاحي = مجموع حركات الصنف قبل بداية الفترة
        var before = db.StockMovements.AsNoTracking().Where(m => m.CreatedAt < start)
            .Select(m => new { m.ProductId, m.Qty }).ToList().GroupBy(m => m.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
        // Movements are loaded with identity resolution so that a product's movements share one
        // Product object, which the grouping below keys on. Opening balances are the summed Qty of
        // each product's movements before start.
        var dt = NewTable((L.T("الصنف"), typeof(string)), (L.T("أول المدة"), typeof(decimal)), (L.T("مشتريات"), typeof(decimal)), (L.T("مبيعات"), typeof(decimal)),
            (L.T("مرتجعات"), typeof(decimal)), (L.T("تسويات وجرد"), typeof(decimal)), (L.T("تالف واستهلاك"), typeof(decimal)), (L.T("آخر المدة"), typeof(decimal)));
        // Only products with a movement in the period appear, sorted by name; a product with an
        // opening balance but no movement gets no row.
        foreach (var g in movements.GroupBy(m => m.Product).OrderBy(g => g.Key.Name))
        {
            var qty = before.TryGetValue(g.Key.Id, out var opening) ? opening : 0m;
            decimal QtyFor(params MovementReason[] r) => g.Where(m => r.Contains(m.Reason)).Sum(m => m.Qty);
            // Sales and damage or consumption are negated so they show as positive outflows, while
            // returns combine sale and purchase returns with their stored signs. The closing
            // column is opening plus every in-period Qty: opening 5, purchases 10 and sales −4
            // give 11.
            dt.Rows.Add(g.Key.Name, qty, QtyFor(MovementReason.Purchase, MovementReason.OpeningBalance), -QtyFor(MovementReason.Sale), QtyFor(MovementReason.SaleReturn, MovementReason.PurchaseReturn),
                QtyFor(MovementReason.Adjustment, MovementReason.StockCount, MovementReason.Void), -QtyFor(MovementReason.Damaged, MovementReason.Consumption), qty + g.Sum(m => m.Qty));
        }
        // Value in sums CostValue over movements that raised quantity, and value out sums it over
        // movements that lowered quantity.
        return (dt, [new SummaryItem(L.T("أصناف عليها حركة"), dt.Rows.Count.ToString(), true),
            new SummaryItem(L.T("قيمة الوارد"), M(movements.Where(m => m.Qty > 0).Sum(m => m.CostValue))),
            new SummaryItem(L.T("قيمة المنصرف"), M(movements.Where(m => m.Qty < 0).Sum(m => m.CostValue)))]);
    }

    // ───── تقارير المصروفات (Expenses) ─────

    private static List<Expense> ExpensesIn(AppDbContext db, DateTime start, DateTime end) =>
        db.Expenses.AsNoTrackingWithIdentityResolution().Include(e => e.Category)
            .Where(e => e.Date >= start && e.Date < end).OrderBy(e => e.Date).ToList();

    private static (DataTable Table, List<SummaryItem> Summary) ExpensesByCategory(AppDbContext db, DateTime start, DateTime end)
    {
        var items = ExpensesIn(db, start, end);
        var total = items.Sum(e => e.Amount);
        // الميزانية الشهرية تُعرض بمقياس الفترة (شهر = معامل 1)
        var factor = Math.Max(1, Math.Round((decimal)(end - start).TotalDays / 30, 1));
        var dt = NewTable((L.T("القسم"), typeof(string)), (L.T("عدد المصروفات"), typeof(int)), (L.T("الإجمالي"), typeof(decimal)),
            (L.T("النسبة %"), typeof(decimal)), (L.T("الميزانية للفترة"), typeof(decimal)), (L.T("الفرق عن الميزانية"), typeof(decimal)));
        foreach (var g in items.GroupBy(e => e.Category).OrderByDescending(g => g.Sum(e => e.Amount)))
        {
            var sum = g.Sum(e => e.Amount);
            // The budget scales the monthly budget by days/30, rounded to one decimal with a floor
            // of 1. A 90-day period gives a factor of 3.0, while a 7-day period still gets one
            // full month.
            var budget = Math.Round((g.Key.MonthlyBudget) * factor, 2);
            // The share is 0 when the total is not positive, and the budget difference is 0 when
            // the category has no positive budget.
            dt.Rows.Add(g.Key.Name, g.Count(), sum, total > 0 ? Math.Round(sum / total * 100, 1) : 0,
                budget, budget > 0 ? budget - sum : 0);
        }
        return (dt, [new SummaryItem(L.T("إجمالي المصروفات"), M(total), true), new SummaryItem(L.T("عدد المصروفات"), items.Count.ToString())]);
    }

    private static (DataTable Table, List<SummaryItem> Summary) ExpensesDetail(AppDbContext db, DateTime start, DateTime end)
    {
        var items = ExpensesIn(db, start, end);
        var dt = NewTable((L.T("التاريخ"), typeof(string)), (L.T("القسم"), typeof(string)), (L.T("البيان"), typeof(string)),
            (L.T("المبلغ"), typeof(decimal)), (L.T("طريقة الدفع"), typeof(string)), (L.T("بواسطة"), typeof(string)));
        // Rows keep ExpensesIn's date order, and an expense without a category shows an empty
        // name.
        foreach (var e in items)
            dt.Rows.Add(e.Date.ToString("yyyy/MM/dd"), e.Category?.Name ?? "", e.Description, e.Amount, e.MethodName, e.UserName);
        return (dt, [new SummaryItem(L.T("إجمالي المصروفات"), M(items.Sum(e => e.Amount)), true)]);
    }

    /// <summary>قائمة الدخل للفترة</summary>
    public static ProfitAndLossData CalculateProfitAndLoss(DateTime from, DateTime to)
    {
        using var db = Db.Create();
        // The end is the day after to, so a from and to on the same day cover that one full day,
        // with times of day ignored.
        var start = from.Date; var end = to.Date.AddDays(1);
        return CalculateProfitAndLoss(db, start, end);
    }
}
