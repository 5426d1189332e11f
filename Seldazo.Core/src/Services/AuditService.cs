/*
 * Writes audit rows either into a caller's context, where they commit or roll back with that
 * caller's SaveChanges, or through a standalone context that saves at once. Query pages through
 * the rows by date range and text.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>سجل العمليات — كل إجراء حساس بيتسجل مين عمله ومتى.</summary>
public static class AuditService
{
    /// <summary>يسجل عملية في نفس العقد بتاعة العملية نفسها — لو العملية اترجعت السجل يترجع معاها.</summary>
    public static void Add(AppDbContext db, string action, string? details = null, string? userName = null)
    {
        db.AuditLog.Add(new AuditEntry
        {
            CreatedAt = DateTime.Now,
            UserName = userName ?? Session.UserName,
            Action = action,
            Details = details,
        });
    }

    /// <summary>يسجل عملية منفصلة (تسجيل الدخول والخروج والتحويل).</summary>
    public static void Log(string action, string? details = null, string? userName = null)
    {
        // Uses its own short-lived context, so the entry is committed immediately and apart from
        // any other pending work.
        using var db = Db.Create();
        Add(db, action, details, userName);
        db.SaveChanges();
    }

    public static (List<AuditEntry> Rows, int Total) Query(DateTime from, DateTime to, string? search, int page = 1, int pageSize = 100)
    {
        using var db = Db.Create();
        // The end is the exclusive midnight after 'to', so passing the same day as from and to
        // covers that whole day.
        var end = to.Date.AddDays(1);
        var q = db.AuditLog.AsNoTracking().Where(a => a.CreatedAt >= from.Date && a.CreatedAt < end);
        if (!string.IsNullOrWhiteSpace(search))
            q = q.Where(a => a.Action.Contains(search) || a.UserName.Contains(search) ||
                              (a.Details != null && a.Details.Contains(search)));
        // Counted before paging, so Total is every match and not just this page.
        var total = q.Count();
        page = Math.Max(1, page);
        // Highest Id first; page 3 with pageSize 100 skips 200 rows.
        var rows = q.OrderByDescending(a => a.Id).Skip((page - 1) * pageSize).Take(pageSize).ToList();
        return (rows, total);
    }
}
