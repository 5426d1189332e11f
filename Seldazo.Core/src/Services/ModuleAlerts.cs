/*
 * Builds short owner alert lines from module data. Each block runs only when its module is enabled
 * and the session holds the matching permission, so the list can be empty.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>Module-related owner alerts
/// (overdue/due installments, items about to run out).</summary>
public static class ModuleAlerts
{
    public static List<string> Lines()
    {
        var lines = new List<string>();
        if (Modules.Installments && Session.Can(Perm.InstallmentsManage))
        {
            // Rows fetched with yesterday as the cutoff are reported as late, together with their
            // summed Left.
            var open = InstallmentService.Rows(true, DateTime.Today.AddDays(-1));
            if (open.Count > 0)
                lines.Add(L.F("{0} قسط متأخر — {1}", open.Count,
                    open.Sum(r => r.Left).ToString("N2")));
            // Only rows whose due date falls on today are counted.
            var dueToday = InstallmentService.Rows(true, DateTime.Today)
                .Count(r => r.Item.DueDate.Date == DateTime.Today);
            if (dueToday > 0) lines.Add(L.F("{0} قسط مستحق النهارده", dueToday));
        }
        if (Modules.Procurement && Session.Can(Perm.ProcurementRequest))
        {
            var days = AppSettings.GetInt("ReorderDays", 30);
            var cover = AppSettings.GetInt("ReorderCover", 14);
            // A null DaysLeft does not match, so only items with a known forecast of five days or
            // less count.
            var soon = InsightsService.Reorder(days, cover).Count(r => r.DaysLeft is <= 5);
            if (soon > 0) lines.Add(L.F("{0} صنف هيخلص خلال 5 أيام", soon));
        }
        return lines;
    }
}
