/*
 * Computes read-only sales analytics from stock movements, invoices and products, each method
 * opening its own database context. Reorder turns recent sale outflow into a daily rate and
 * suggests quantities for low or fast-selling stocked products. Abc ranks products by net revenue
 * or profit and assigns cumulative-share classes. Daily builds a zero-filled per-day net sales
 * series, which Forecast reuses for a linear weekly trend, day-of-week shares and a four-week
 * growth figure.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;

namespace Seldazo.Core.Services;

/// <summary>
/// Read-only analytics: reorder suggestions, ABC analysis and sales forecasting.
/// </summary>
public static class InsightsService
{
    public static List<ReorderRow> Reorder(int days = 30, int cover = 14)
    {
        using var db = Db.Create();
        var from = DateTime.Today.AddDays(-days);
        // Returns are counted with sales, so net outflow is the negated sum of their quantities.
        var outflow = db.StockMovements.Where(m => (m.Reason == MovementReason.Sale || m.Reason == MovementReason.SaleReturn) && m.CreatedAt >= from)
            .Select(m => new { m.ProductId, m.Qty })
            .ToList()
            .GroupBy(m => m.ProductId)
            .ToDictionary(g => g.Key, g => -g.Sum(x => x.Qty));
        var rows = new List<ReorderRow>();
        foreach (var p in db.Products.Where(p => p.IsActive && p.TrackStock).OrderBy(p => p.Name).ToList())
        {
            var daily = Math.Max(0m, outflow.GetValueOrDefault(p.Id)) / Math.Max(1, days);
            // Null when nothing sold, so such products are only flagged by MinQty.
            int? daysLeft = daily > 0 ? (int)Math.Floor(Math.Max(0m, p.StockQty) / daily) : null;
            if ((p.MinQty > 0 && p.StockQty <= p.MinQty) || (daysLeft.HasValue && daysLeft.Value < cover))
            {
                // Example: 60 sold over 30 days gives daily 2; with stock 10 and MinQty 5,
                // daysLeft is 5, target 2*14+5 = 33, suggestion 23.
                var target = daily * cover + p.MinQty;
                var suggest = Math.Ceiling(Math.Max(0m, target - p.StockQty));
                if (suggest > 0)
                    rows.Add(new ReorderRow(p, Math.Round(daily, 2), daysLeft, suggest));
            }
        }
        // Products without a daysLeft sort after all others.
        return rows.OrderBy(r => r.DaysLeft ?? 9999).ThenBy(r => r.Product.Name).ToList();
    }

    public static List<AbcRow> Abc(DateTime from, DateTime to, bool byProfit)
    {
        using var db = Db.Create();
        // Return lines are negated below so they offset sales of the same product.
        var x = db.InvoiceLines.Where(l => l.ProductId != null && l.Invoice.Status == InvoiceStatus.Active
            && (l.Invoice.Type == InvoiceType.Sale || l.Invoice.Type == InvoiceType.SaleReturn)
            && l.Invoice.CreatedAt >= from && l.Invoice.CreatedAt < to)
            .Select(l => new { l.ProductId, l.Description, l.Qty, l.UnitFactor, l.NetAmount, l.CostTotal, Ret = l.Invoice.Type == InvoiceType.SaleReturn })
            .ToList()
            .GroupBy(l => l.ProductId!.Value)
            .Select(g => new
            {
                Id = g.Key,
                Name = g.First().Description,
                Qty = g.Sum(l => (l.Ret ? -1m : 1m) * l.Qty * l.UnitFactor),
                Rev = g.Sum(l => (l.Ret ? -1m : 1m) * l.NetAmount),
                Cost = g.Sum(l => (l.Ret ? -1m : 1m) * l.CostTotal)
            })
            .Select(a => new { a.Id, a.Name, a.Qty, Rev = PricingEngine.Money(a.Rev), Profit = PricingEngine.Money(a.Rev - a.Cost) })
            .ToList()
            .OrderByDescending(a => byProfit ? a.Profit : a.Rev)
            .ToList();

        // Only positive values count toward the total, so loss-making products cannot shrink it.
        var total = x.Sum(a => Math.Max(0m, byProfit ? a.Profit : a.Rev));
        var run = 0m;
        var list = new List<AbcRow>();
        foreach (var a in x)
        {
            var v = byProfit ? a.Profit : a.Rev;
            // cum is the share reached before this row, so the top product is always A unless its
            // value is non-positive. Example: values 50, 30, 20 give cum 0, 50 and 80, so A, A, B.
            var cum = total > 0 ? run / total * 100 : 100;
            run += Math.Max(0m, v);
            var cls = v <= 0 ? "C" : cum < 80 ? "A" : cum < 95 ? "B" : "C";
            list.Add(new AbcRow(a.Id, a.Name, a.Qty, a.Rev, a.Profit, total > 0 ? Math.Round(Math.Max(0m, v) / total * 100, 2) : 0,
                total > 0 ? Math.Round(run / total * 100, 1) : 100, cls));
        }
        return list;
    }

    /// <summary>Daily signed sales (sales − returns) for the last N days; missing days = 0.</summary>
    public static SortedDictionary<DateTime, decimal> Daily(int days)
    {
        using var db = Db.Create();
        // Covers exactly days calendar days ending today.
        var start = DateTime.Today.AddDays(-(days - 1));
        var map = new SortedDictionary<DateTime, decimal>();
        for (var d = start; d <= DateTime.Today; d = d.AddDays(1)) map[d] = 0;
        var rows = db.Invoices.Where(i => i.Status == InvoiceStatus.Active && (i.Type == InvoiceType.Sale || i.Type == InvoiceType.SaleReturn) && i.CreatedAt >= start)
            .Select(i => new { i.CreatedAt, i.Type, i.NetTotal }).ToList();
        // The key check drops invoices dated after today.
        foreach (var x in rows)
            if (map.ContainsKey(x.CreatedAt.Date))
                map[x.CreatedAt.Date] += (x.Type == InvoiceType.Sale ? 1 : -1) * x.NetTotal;
        return map;
    }

    /// <summary>
    /// Deterministic forecast: least-squares trend on weekly revenue + day-of-week seasonality
    /// from the last 8 weeks. No ML framework — OLS gives a linear model and the seasonal
    /// factors are each day's share of the trailing 8-week total.
    /// </summary>
    public static ForecastResult Forecast()
    {
        var daily = Daily(84).ToList();
        // 84 days give 12 seven-day buckets, oldest first, each labelled by its first day.
        var history = daily.Chunk(7).Select(c => (wk: c[0].Key, val: c.Sum(x => x.Value))).ToList();
        var n = history.Count;
        decimal sx = 0, sy = 0, sxy = 0, sxx = 0;
        for (var i = 0; i < n; i++) { sx += i; sy += history[i].val; sxy += i * history[i].val; sxx += i * i; }
        var denom = n * sxx - sx * sx;
        // Ordinary least squares with the week index as x; a single point gives a zero denominator
        // and a flat line.
        var slope = denom != 0 ? (n * sxy - sx * sy) / denom : 0;
        var intercept = (sy - slope * sx) / Math.Max(1, n);

        // Predicts weeks n to n+3, clamped at zero.
        var next = Enumerable.Range(0, 4)
            .Select(k => (wk: DateTime.Today.AddDays(7 * k + 1), val: Math.Max(0m, PricingEngine.Money(intercept + slope * (n + k)))))
            .ToList();

        var byDow = new decimal[7];
        foreach (var (d, v) in daily.TakeLast(56)) byDow[(int)d.DayOfWeek] += v;
        var tot = byDow.Sum();
        var nextDays = Enumerable.Range(1, 7)
            .Select(k => DateTime.Today.AddDays(k))
            .Select(d => (day: d, val: PricingEngine.Money(next[0].val * (tot > 0 ? byDow[(int)d.DayOfWeek] / tot : 1 / 7m))))
            .ToList();

        var recent = history.TakeLast(4).Sum(w => w.val);
        var prior = history.SkipLast(4).TakeLast(4).Sum(w => w.val);
        // Example: recent 1200 against prior 1000 gives 20.0; no prior revenue gives null.
        return new ForecastResult(history, next, nextDays, prior > 0 ? Math.Round((recent - prior) / prior * 100, 1) : null);
    }
}
