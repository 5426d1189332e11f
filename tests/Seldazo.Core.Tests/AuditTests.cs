/*
 * Fills the log with 250 entries for today and one for yesterday. It then checks that Query
 * filters by period and search, counts every match, and returns pages of 100 with the newest
 * first.
 */
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;

namespace Seldazo.Core.Tests;

/// <summary>The audit log page: a period and a search, paged 100 at a time, through AuditViewModel's call.</summary>
public class AuditTests
{
    [Fact]
    public void Query_pages_the_newest_first_within_the_period_and_search()
    {
        using var shop = new TestShop();
        using (var db = Db.Create())
        {
            for (var i = 1; i <= 250; i++) AuditService.Add(db, "فحص الدرج", $"سطر {i}");
            db.AuditLog.Add(new AuditEntry { CreatedAt = DateTime.Today.AddDays(-1).AddHours(10), UserName = "المدير", Action = "فحص الدرج", Details = "أمس" });
            db.SaveChanges();
        }

        var (rows, total) = AuditService.Query(DateTime.Today, DateTime.Today, "فحص الدرج", 1, 100);
        Assert.Equal(250, total);
        Assert.Equal(100, rows.Count);
        Assert.Equal("سطر 250", rows[0].Details);
        Assert.Equal("سطر 51", AuditService.Query(DateTime.Today, DateTime.Today, "فحص الدرج", 2, 100).Rows[^1].Details);
        Assert.Equal(50, AuditService.Query(DateTime.Today, DateTime.Today, "فحص الدرج", 3, 100).Rows.Count);
        Assert.Equal("سطر 250", AuditService.Query(DateTime.Today, DateTime.Today, "فحص الدرج", 0, 100).Rows[0].Details);

        // The search reads the details too; the period keeps yesterday apart.
        Assert.Equal(1, AuditService.Query(DateTime.Today, DateTime.Today, "سطر 125", 1, 100).Total);
        Assert.Equal("أمس", Assert.Single(AuditService.Query(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1), null, 1, 100).Rows).Details);
        // Without a search, the day's other log rows count as well, so the total is above 250.
        Assert.True(AuditService.Query(DateTime.Today, DateTime.Today, null, 1, 100).Total > 250);
    }
}
