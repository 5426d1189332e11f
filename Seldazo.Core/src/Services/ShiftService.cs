/*
 * Builds, stores and reports shift closes for a period that runs from the previous close, or from
 * today's midnight when none exists, up to now. Preview totals invoices, expenses, customer
 * payments, voids and account moves in that window and lists current account balances. Close
 * reuses the preview, re-reads balances inside a transaction, saves a numbered JSON snapshot, and
 * can post counted differences as adjusting moves. Report later rebuilds a table and summary only
 * from that stored snapshot.
 */
using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>
/// تقفيل الوردية / يوم العمل: ملخص فترة العمل + جرد الخزنة.
/// الفترة تبدأ من نهاية آخر تقفيل (منع التداخل/الفجوات).
/// </summary>
public static class ShiftService
{
    /// <summary>
    /// Stored as the ShiftCloseEnabled setting; it reads as false when the setting is absent.
    /// </summary>
    public static bool Enabled
    {
        get => AppSettings.GetBool("ShiftCloseEnabled", false);
        set => AppSettings.Set("ShiftCloseEnabled", value.ToString());
    }

    /// <summary>
    /// The latest close is picked by the highest Id, not by ClosedAt or Number.
    /// </summary>
    public static ShiftClose? LastClose()
    {
        using var db = Db.Create();
        return db.ShiftCloses.AsNoTracking().OrderByDescending(s => s.Id).FirstOrDefault();
    }

    /// <summary>معاينة التقفيل الجاري: ملخص + أرصدة الخزنة والحسابات.</summary>
    public static ShiftPreview Preview()
    {
        using var db = Db.Create();
        var last = db.ShiftCloses.AsNoTracking().OrderByDescending(s => s.Id).FirstOrDefault();
        // The period starts exactly where the last close ended, so shifts follow each other
        // without gaps. For example, a close at 14:30 and a preview at 18:00 give a 14:30–18:00
        // window. Both ends are inclusive in the filters below.
        var from = last?.ClosedAt ?? DateTime.Today;
        var to = DateTime.Now;

        // Only Active invoices are loaded, once, and then split by type in memory.
        var invs = db.Invoices.AsNoTracking()
            .Where(i => i.CreatedAt >= from && i.CreatedAt <= to && i.Status==InvoiceStatus.Active).ToList();
        var sales = invs.Where(i => i.Type==InvoiceType.Sale).ToList();
        var returns = invs.Where(i => i.Type==InvoiceType.SaleReturn).ToList();
        var purch = invs.Where(i => i.Type==InvoiceType.Purchase).ToList();
        var expTotal = db.Expenses.AsNoTracking().Where(e => e.CreatedAt >= from && e.CreatedAt <= to)
            .Select(e => e.Amount).ToList().Sum();
        // Opening and Adjust payments are left out, so only actual collections are counted.
        var collected = db.CustomerPayments.AsNoTracking()
            .Where(p => p.Date >= from && p.Date <= to
                && p.Method!=PaymentMethod.Opening && p.Method!=PaymentMethod.Adjust)
            .Select(p => p.Amount).ToList().Sum();
        // Counts every invoice voided inside the window, whatever its type or creation time.
        var voided = db.Invoices.AsNoTracking().Count(i => i.VoidedAt >= from && i.VoidedAt <= to);
        var accMoves = db.AccountMoves.AsNoTracking().Where(m => m.CreatedAt >= from && m.CreatedAt <= to).ToList();

        var cur = AppSettings.Currency;
        string Cur(decimal v) => $"{v:N2} {cur}";
        string F(DateTime d) => d.ToString("yyyy/MM/dd HH:mm");
        var summary = new List<(string Label, string Value)>
        {
            (L.T("من"), F(from)),
            (L.T("إلى"), F(to)),
            (L.T("فواتير البيع"), L.F("{0} فاتورة — {1}", sales.Count, Cur(sales.Sum(i => i.NetTotal)))),
            (L.T("مرتجع المبيعات"), L.F("{0} فاتورة — {1}", returns.Count, Cur(returns.Sum(i => i.NetTotal)))),
            (L.T("الخصومات"), Cur(sales.Sum(i => i.DiscountTotal))),
            (L.T("فواتير الشراء"), L.F("{0} فاتورة — {1}", purch.Count, Cur(purch.Sum(i => i.NetTotal)))),
            (L.T("المحصّل نقدي"), Cur(sales.Sum(i => i.PaidCash))),
            (L.T("المحصّل فيزا"), Cur(sales.Sum(i => i.PaidCard))),
            (L.T("المحصّل تحويل/محفظة"), Cur(sales.Sum(i => i.PaidTransfer))),
            (L.T("تقسيط تمارا / تابي"), Cur(sales.Sum(i => i.PaidTamara + i.PaidTabby))),
            (L.T("بيع آجل"), Cur(sales.Sum(i => i.CreditAmount))),
            (L.T("تحصيلات من العملاء"), Cur(collected)),
            (L.T("المصروفات"), Cur(expTotal)),
            (L.T("فواتير اتلغت"), voided.ToString()),
            (L.T("صافي حركة الخزنة والحسابات"), Cur(accMoves.Sum(m => m.Amount))),
        };

        // An account with no balance entry shows zero. Counted starts as null, which means not
        // counted.
        var bal = AccountService.Balances(db);
        var accounts = db.Accounts.AsNoTracking().Where(a => a.IsActive)
            .OrderBy(a => a.SortOrder).ThenBy(a => a.Id).ToList()
            .Select(a => new CountRow(a.Id, a.Name, bal.GetValueOrDefault(a.Id), null)).ToList();

        return new ShiftPreview { From = from, To = to, Summary = summary, Accounts = accounts };
    }

    /// <summary>
    /// تنفيذ التقفيل: يرقم ويحفظ لقطة ثابتة، وفرق الخزنة اختيارياً يقيَّد كحركة تسوية.
    /// الجرد اختياري (مبلغ null = غير مجرود).
    /// </summary>
    public static ShiftClose Close(IEnumerable<CountRow> accounts, bool postCashDiff, string notes)
    {
        // Permission is checked before any data is read or written.
        if (!Session.Can(Perm.ShiftClose))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية تقفيل الوردية"));
        // Preview uses its own context outside the transaction, so From and the summary reflect
        // the moment before it opens.
        var p = Preview();
        // Rows with a null Counted are left out of the snapshot and the difference. A single
        // negative count rejects the whole close.
        var counted = accounts.Where(a => a.Counted.HasValue).ToList();
        if (counted.Any(a => a.Counted < 0)) throw new InvalidOperationException(L.T("المبلغ غير صحيح"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        // The next number is the highest stored Number plus one, or 1 when no close exists. For
        // example, a maximum of 7 gives 8.
        var number = (db.ShiftCloses.Max(s => (int?)s.Number) ?? 0) + 1;
        var bal = AccountService.Balances(db);
        // Expected is replaced with balances read inside the transaction, whatever the caller
        // supplied.
        counted = counted.Select(a => a with { Expected = bal.GetValueOrDefault(a.Id) }).ToList();
        var sc = new ShiftClose
        {
            Number = number,
            OpenedAt = p.From,
            ClosedAt = DateTime.Now,
            UserName = Session.UserName,
            SummaryJson = JsonSerializer.Serialize(p.Summary.Select(s => new[] { s.Label, s.Value })),
            CashJson = JsonSerializer.Serialize(counted.Select(a => new
            {
                a.Id, a.Name, a.Expected, a.Counted, a.Diff
            })),
            CashDiff = counted.Sum(a => a.Diff ?? 0),
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
        };
        db.ShiftCloses.Add(sc);
        // This first save assigns sc.Id, which the adjusting moves below reference.
        db.SaveChanges();
        // Only nonzero differences are posted, each as an adjust move on its own account and
        // linked to this close.
        if (postCashDiff)
            foreach (var a in counted.Where(a => a.Diff is { } d && d != 0))
                AccountService.Move(db, a.Id, a.Diff!.Value, "adjust", "shift", sc.Id,
                    L.F("فرق جرد الوردية #{0}", number));
        AuditService.Add(db, L.T("تقفيل وردية"), L.F("#{0} — فرق الخزنة {1:N2}", number, sc.CashDiff));
        db.SaveChanges();
        // The close, its moves and the audit entry take effect together. An exception before
        // Commit leaves the transaction uncommitted when it is disposed.
        tx.Commit();
        return sc;
    }

    /// <summary>سجل التقفيلات (Take يمنع تحميل كل شيء إلى الذاكرة).</summary>
    public static List<ShiftClose> LegacyHistory(int take = 100)
    {
        using var db = Db.Create();
        return db.ShiftCloses.AsNoTracking().OrderByDescending(s => s.Id).Take(take).ToList();
    }

    /// <summary>تقرير لتقفيل وردية محفوظ من اللقطة الثابتة.</summary>
    public static ReportResult Report(ShiftClose s)
    {
        var t = new DataTable();
        foreach (var c in new[] { L.T("البند"), L.T("المتوقع"), L.T("المعدود"), L.T("الفرق") })
            t.Columns.Add(c);
        // A JSON null yields an empty table instead of failing.
        var rows = JsonSerializer.Deserialize<List<CountRowDto>>(s.CashJson) ?? new();
        foreach (var a in rows)
            t.Rows.Add(a.Name, a.Expected.ToString("N2"), a.Counted?.ToString("N2") ?? "", a.Diff?.ToString("N2") ?? "");
        // Each stored array holds a label and then a value, as written in Close.
        var summary = (JsonSerializer.Deserialize<List<string[]>>(s.SummaryJson) ?? new())
            .Select(x => new SummaryItem(x[0], x[1])).ToList();
        summary.Add(new(L.T("فرق الخزنة"), s.CashDiff.ToString("N2"), true));
        // Notes appear only when non-empty; Close stores blank notes as null.
        if (!string.IsNullOrEmpty(s.Notes)) summary.Add(new(L.T("ملاحظات"), s.Notes));
        return new ReportResult
        {
            Title = L.F("تقفيل الوردية #{0}", s.Number),
            Period = L.F("من {0:yyyy/MM/dd HH:mm} إلى {1:yyyy/MM/dd HH:mm} — {2}", s.OpenedAt, s.ClosedAt, s.UserName),
            Table = t, Summary = summary,
        };
    }

    /// <summary>
    /// Has the same property names as the anonymous objects serialized into CashJson, so the
    /// snapshot deserializes back by name.
    /// </summary>
    private sealed record CountRowDto(int Id, string Name, decimal Expected, decimal? Counted, decimal? Diff);
}
