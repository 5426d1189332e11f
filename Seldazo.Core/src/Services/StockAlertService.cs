/*
 * Builds inventory warnings in two ways. It finds slow-moving stock by comparing each tracked
 * product's latest sale movement with a cut-off date, and it writes the short lines shown on the
 * main screen. SlowProducts takes its threshold from the SlowDays setting unless a period is
 * passed in. DashboardLines collects counts from the inventory and order services and turns them
 * into localized sentences.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

/// <summary>صنف مركود مفيش حركة مبيعات عليه من فترة</summary>
public sealed record SlowProduct(Product Product, DateTime? LastSale, int Days)
{
    public string Name => Product.Name;
    public string StockText => Product.StockText;
    public decimal Value => Product.StockCost;
}

/// <summary>تنبيهات المخزون: أصناف قربت تخلص، ودفعات قربت تنتهي صلاحيتها</summary>
public static class StockAlertService
{
    public static int SlowDays
    {
        // A missing, non-numeric, zero or negative stored value falls back to 90 days. Writes are
        // clamped to 7–3650, so setting 1 stores 7.
        get => int.TryParse(AppSettings.Get("SlowDays", ""), out var d) && d > 0 ? d : 90;
        set => AppSettings.Set("SlowDays", Math.Clamp(value, 7, 3650).ToString());
    }

    /// <summary>الأصناف اللي مردش فيها بيع من {days} يوم — الراكدة</summary>
    public static List<SlowProduct> SlowProducts(int? days = null)
    {
        var period = days ?? SlowDays;
        var before = DateTime.Today.AddDays(-period);

        using var ctx = Db.Create();

        // Builds the latest sale timestamp per product once, as an in-memory dictionary, so the
        // per-product lookups below need no further queries.
        var last = ctx.StockMovements.AsNoTracking()
            .Where(m => m.Reason == MovementReason.Sale)
            .GroupBy(m => m.ProductId)
            .Select(g => new { g.Key, Last = g.Max(m => m.CreatedAt) })
            .ToList()
            .ToDictionary(x => x.Key, x => x.Last);

        return ctx.Products.AsNoTracking()
            .Where(p => p.IsActive && p.TrackStock && p.CreatedAt < before)
            .ToList()
            .Where(p => p.StockQty > 0)
            .Select(p =>
            {
                DateTime? lastSale = last.TryGetValue(p.Id, out var t) ? t : null;
                var since = lastSale ?? p.CreatedAt;
                // Days counts from the last sale, or from creation if the product never sold. For
                // example, a product created 120 days ago with no sales gets Days = 120.
                return new SlowProduct(p, lastSale, (int)(DateTime.Today - since.Date).TotalDays);
            })
            .Where(x => x.LastSale is null ? x.Product.CreatedAt < before : x.LastSale < before)
            .OrderByDescending(x => x.Days)
            .Take(1000)
            .ToList();
    }

    /// <summary>سطور تنبيهات الشاشة الرئيسية</summary>
    public static List<string> DashboardLines()
    {
        var lines = new List<string>();

        var low = InventoryService.LowStock();
        if (low.Count > 0)
            lines.Add(L.F("{0} صنف قرب يخلص: {1}", low.Count,
                string.Join("، ", low.Take(5).Select(p => $"{p.Name} ({p.StockText})"))));

        if (Features.Expiry)
        {
            var batches = InventoryService.Expiring();
            // Expiring batches are split into those already expired and the rest. The rest are
            // reported as expiring within the configured alert window.
            var expired = batches.Count(b => b.IsExpired);
            if (expired > 0)
                lines.Add(L.F("{0} تشغيلة منتهية الصلاحية وعليها رصيد — اعدمها من المخزون", expired));

            var soon = batches.Count - expired;
            if (soon > 0)
                lines.Add(L.F("{0} تشغيلة هتنتهي صلاحيتها خلال {1} يوم", soon, AppSettings.ExpiryAlertDays));
        }

        // An open order counts as stale once its age reaches three hours.
        var stale = OrderService.GetOpen().Count(o => o.Age.TotalHours >= 3);
        if (stale > 0)
            lines.Add(L.F("{0} طلب مفتوح بقاله أكتر من 3 ساعات", stale));

        return lines;
    }
}
