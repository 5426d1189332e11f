/*
 * Builds a plain-text report of one calendar day's sales, returns, expenses, profit, top product
 * and alerts, and turns a phone number and text into a wa.me link. Text opens its own Db context
 * and loads the day's active sale and sale-return invoices with their lines. Returns are netted
 * against sales, and expenses reduce profit only.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

/// <summary>One-day summary the owner sends to themselves.</summary>
public static class DailySummary
{
    /// <summary>Owner's own WhatsApp number ("" = use shop phone).</summary>
    public static string OwnerWhatsApp
    {
        // An empty or whitespace-only stored value falls back to the trimmed shop phone.
        get => AppSettings.Get("OwnerWhatsApp", "").Trim() is { Length: > 0 } o
            ? o : AppSettings.ShopPhone.Trim();
        set => AppSettings.Set("OwnerWhatsApp", value.Trim());
    }

    public static string Text(DateTime? day = null)
    {
        // Dropping the time makes the window run from midnight to the next midnight, so a day
        // given at 14:30 still covers the whole day.
        var d = (day ?? DateTime.Today).Date;
        using var db = Db.Create();
        var invs = db.Invoices.AsNoTracking().Include(i => i.Lines)
            .Where(i => i.Status == InvoiceStatus.Active
                     && (i.Type == InvoiceType.Sale || i.Type == InvoiceType.SaleReturn)
                     && i.CreatedAt >= d && i.CreatedAt < d.AddDays(1)).ToList();
        var sales = invs.Where(i => i.Type == InvoiceType.Sale).ToList();
        var ret = invs.Where(i => i.Type == InvoiceType.SaleReturn).ToList();
        // Returns are subtracted, so sales of 500 and returns of 120 give 380.
        var netSales = sales.Sum(i => i.NetTotal) - ret.Sum(i => i.NetTotal);
        var exp = db.Expenses.AsNoTracking()
            .Where(e => e.Date >= d && e.Date < d.AddDays(1)).Select(e => e.Amount).ToList().Sum();
        // Profit is sale profit minus return profit minus all of the day's expenses.
        var profit = sales.Sum(i => i.Profit) - ret.Sum(i => i.Profit) - exp;
        var cur = AppSettings.Currency;

        var lines = new List<string>();
        lines.Add("📊 " + L.F("ملخص يوم {0} — {1}", d.ToString("yyyy/MM/dd"), AppSettings.ShopName));
        lines.Add("");
        lines.Add("🛒 " + L.F("المبيعات: {0} {1} ({2} فاتورة)", netSales.ToString("N2"), cur, sales.Count));
        if (ret.Count > 0) lines.Add("↩️ " + L.F("المرتجع: {0} فاتورة", ret.Count));
        lines.Add("💰 " + L.F("صافي الربح: {0} {1}", profit.ToString("N2"), cur));
        if (exp > 0) lines.Add("🧾 " + L.F("المصروفات: {0} {1}", exp.ToString("N2"), cur));

        // Top item of the day.
        var top = sales.SelectMany(i => i.Lines).Where(l => l.Kind == LineKind.Product)
            .GroupBy(l => l.Description).OrderByDescending(g => g.Sum(l => l.LineTotal)).FirstOrDefault();
        // Only product lines on sale invoices count, grouped by description and ranked by summed
        // LineTotal; top is null when there are none.
        if (top != null) lines.Add("⭐ " + L.F("أكتر صنف: {0}", top.Key));

        // Any alert lines.
        var alerts = StockAlertService.DashboardLines().Concat(ModuleAlerts.Lines()).Take(4).ToList();
        // Stock alerts come before module alerts and only four are kept, so module lines can be
        // cut.
        if (alerts.Count > 0)
        {
            lines.Add("");
            lines.Add("⚠️ " + L.T("تنبيهات:"));
            lines.AddRange(alerts.Select(a => "• " + a));
        }
        return string.Join("\n", lines);
    }

    // E.164 without the leading '+': country-code prefix per market.
    static readonly Dictionary<string, string> Dial = new()
    {
        ["EG"] = "20", ["SA"] = "966", ["UAE"] = "971", ["KW"] = "965", ["QA"] = "974",
        ["BH"] = "973", ["OM"] = "968", ["JO"] = "962", ["IQ"] = "964", ["LB"] = "961",
        ["SY"] = "963", ["PS"] = "970", ["YE"] = "967", ["SD"] = "249", ["LY"] = "218",
        ["TN"] = "216", ["DZ"] = "213", ["MA"] = "212"
    };

    public static string? WhatsAppLink(string phone, string text)
    {
        // Only the digits of phone are kept; spaces, dashes and '+' are dropped.
        var num = new string(phone.Where(char.IsDigit).ToArray());
        // With no digits, no link is returned.
        if (num.Length == 0) return null;
        // Normalize to international format (E.164 without '+').
        if (num.StartsWith("00")) num = num[2..];
        else if (Dial.TryGetValue(AppSettings.Market, out var cc)
                 && (!num.StartsWith(cc) || num.Length <= 10))
            num = cc + num.TrimStart('0');
        // For market EG, "0100 123 4567" becomes "201001234567". A leading "00" is stripped
        // instead, and an unknown market leaves the digits unchanged. The text is URI-escaped.
        return $"https://wa.me/{num}?text={Uri.EscapeDataString(text)}";
    }
}
