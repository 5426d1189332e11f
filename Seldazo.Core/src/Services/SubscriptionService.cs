/*
 * Manages recurring subscriptions whose every renewal is issued as a full sale invoice through
 * SalesService. Create validates and stores a subscription and can bill the first cycle through
 * Renew. Renew prices the cycle, creates the invoice, then records a SubscriptionBill and advances
 * NextDue. Every mutating method calls Require first and writes an audit entry before saving.
 * Ended is set automatically once NextDue reaches EndDate. RenewDue loops Renew over everything
 * due, and List feeds Get, RenewDue and YearlyRevenue.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;
using static Seldazo.Core.Localization.L;

namespace Seldazo.Core.Services;

/// <summary>
/// الاشتراكات المتكررة: خدمة متفق عليها بسعر ثابت وفواتير دورية.
/// كل تجديد = فاتورة بيع كاملة عبر SalesService، والمستحق = grand total
/// للفاتورة، واللي ما اتدفعش بيتسجّل على العميل على الأجل.
/// RenewDue بيجدّد كل اللي ميعاد تجديده وصل (حتى 120 دورة
/// لكل اشتراك في المرة الواحدة). الإدارة يدوياً من شاشة الاشتراكات.
/// </summary>
public static class SubscriptionService
{
    /// <summary>
    /// Create accepts only these month counts. PeriodName's fallback covers stored values outside
    /// this list.
    /// </summary>
    public static readonly int[] Periods = { 1, 3, 6, 12, 24, 36, 60 };

    /// <summary>
    /// Statuses are stored as these plain strings. SetStatus accepts only the first three as
    /// targets, and Ended is set only by the end-date checks.
    /// </summary>
    public const string Active = "active", Paused = "paused", Cancelled = "cancelled", Ended = "ended";

    public static string PeriodName(int months) => months switch
    {
        1 => T("شهري"),
        3 => T("كل 3 شهور"),
        6 => T("كل 6 شهور"),
        12 => T("سنوي"),
        24 => T("كل سنتين"),
        36 => T("كل 3 سنين"),
        60 => T("كل 5 سنين"),
        _ => F("كل {0} شهر", months),
    };

    public static string StatusName(string s) => s switch
    {
        Active => T("شغال"),
        Paused => T("موقوف مؤقتاً"),
        Cancelled => T("ملغي"),
        Ended => T("انتهى"),
        _ => s,
    };

    /// <summary>
    /// آخر يوم في الدورة اللي بتبدأ <paramref name="from"/> — الدورة الشهرية: من 20/5 لـ 19/6.
    /// (الدورة السنوية من 20/4/2026 لـ 19/4/2027.)
    /// </summary>
    public static DateTime PeriodEnd(DateTime from, int months) => from.Date.AddMonths(months).AddDays(-1);

    /// <summary>
    /// Throws unless the current session holds SubscriptionsManage. Create, Update, Renew and
    /// SetStatus each call it before touching the database.
    /// </summary>
    private static void Require()
    {
        if (!Session.Can(Perm.SubscriptionsManage))
            throw new InvalidOperationException(T("ليس لديك صلاحية هذه العملية"));
    }

    /// <summary>تسجيل اشتراك جديد. billNow=true وتفعّلت فاتورة من أول دورة فوراً.</summary>
    public static Subscription Create(int customerId, int? productId, string? title, decimal price,
        int periodMonths, DateTime start, DateTime? end, string? notes,
        bool billNow = false, decimal paid = 0, PaymentMethod method = PaymentMethod.Cash, int? accountId = null)
    {
        Require();
        using var db = Db.Create();
        var cust = db.Customers.FirstOrDefault(x => x.Id == customerId)
                   ?? throw new InvalidOperationException(T("اختار العميل"));
        // A given product id must exist, because First throws otherwise. Its name becomes the
        // title when none was typed.
        var prod = productId is int pid ? db.Products.First(x => x.Id == pid) : null;
        title = (title ?? "").Trim();
        if (title == "") title = prod?.Name ?? "";
        if (title == "") throw new InvalidOperationException(T("اكتب اسم الاشتراك أو اختار الخدمة"));
        // Price goes through PricingEngine.Money before the positive check, so the check applies
        // to the value that will be stored.
        price = PricingEngine.Money(price);
        if (price <= 0) throw new InvalidOperationException(T("اكتب سعر الاشتراك"));
        if (Array.IndexOf(Periods, periodMonths) < 0) throw new InvalidOperationException(T("اختار مدة الاشتراك"));
        // End must fall strictly after start, so a start and end on the same day are refused.
        if (end.HasValue && end.Value.Date <= start.Date)
            throw new InvalidOperationException(T("تاريخ النهاية لازم يكون بعد البداية"));

        // NextDue begins at the start date, so the first cycle is due immediately. The number
        // combines the current year with the existing subscription count plus one; for example, 41
        // stored subscriptions give SUB-<year>-00042. Titles longer than 150 characters are cut.
        var s = new Subscription
        {
            CustomerId = cust.Id,
            ProductId = prod?.Id,
            Number = $"SUB-{DateTime.Now:yyyy}-{db.Subscriptions.Count() + 1:D5}",
            Title = title.Length > 150 ? title[..150] : title,
            Price = price,
            PeriodMonths = periodMonths,
            StartDate = start.Date,
            NextDue = start.Date,
            EndDate = end?.Date,
            Status = Active,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = DateTime.Now,
            UserName = Session.UserName,
        };
        db.Subscriptions.Add(s);
        AuditService.Add(db, T("اشتراك جديد"), F("{0} — {1} — {2} {3:N2}", s.Number, cust.Name, s.Title, price));
        // Saved before billing because Renew loads the subscription by id in its own context.
        db.SaveChanges();

        if (billNow) Renew(s.Id, paid, method, accountId);
        // Re-read through Get so the result reflects the NextDue, Renewals and status written by a
        // first renewal.
        return Get(s.Id).Sub;
    }

    public static void Update(int id, string title, decimal price, DateTime? end, string notes)
    {
        Require();
        using var db = Db.Create();
        var s = db.Subscriptions.First(x => x.Id == id);
        price = PricingEngine.Money(price);
        if (price <= 0) throw new InvalidOperationException(T("اكتب سعر الاشتراك"));
        // Unlike Create, the end date is checked against the stored StartDate, since the start
        // cannot be changed here.
        if (end.HasValue && end.Value.Date <= s.StartDate)
            throw new InvalidOperationException(T("تاريخ النهاية لازم يكون بعد البداية"));
        // A blank title keeps the existing one, but blank notes clear the stored notes.
        if (!string.IsNullOrWhiteSpace(title)) s.Title = title.Trim();
        s.Price = price;
        s.EndDate = end?.Date;
        s.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        // Moving the end date to or before the next due date ends an active subscription
        // immediately.
        if (s.Status == Active && s.EndDate.HasValue && s.NextDue >= s.EndDate.Value)
            s.Status = Ended;
        AuditService.Add(db, T("تعديل اشتراك"), F("{0} — {1} {2:N2}", s.Number, s.Title, price));
        db.SaveChanges();
    }

    /// <summary>تجديد = فاتورة بيع للدورة الحالية (throws لو الفاتورة اترفضت بسبب حد الائتمان).</summary>
    public static Invoice Renew(int id, decimal paid = 0, PaymentMethod method = PaymentMethod.Cash, int? accountId = null)
    {
        Require();
        Subscription s;
        // Read untracked in a short-lived context because the invoice is created outside it. A
        // fresh context reloads the subscription afterwards for the update.
        using (var db = Db.Create())
            s = db.Subscriptions.AsNoTracking().First(x => x.Id == id);
        if (s.Status != Active) throw new InvalidOperationException(T("الاشتراك مش شغال — شغّله الأول"));

        var from = s.NextDue.Date;
        // No cycle may start on or after EndDate.
        if (s.EndDate.HasValue && from >= s.EndDate.Value.Date)
            throw new InvalidOperationException(T("الاشتراك خلص (عدّى تاريخ النهاية)"));
        // Example: NextDue 20/5 on a monthly plan gives the cycle 20/5–19/6. With EndDate 10/6 the
        // cycle is cut to 20/5–9/6, while the line still carries the full Price.
        var to = PeriodEnd(from, s.PeriodMonths);
        if (s.EndDate.HasValue && to >= s.EndDate.Value.Date) to = s.EndDate.Value.Date.AddDays(-1);

        var desc = F("{0} — من {1:yyyy/MM/dd} لـ {2:yyyy/MM/dd}", s.Title, from, to);
        // A product-backed subscription bills that product, otherwise a custom line carrying only
        // the description and price.
        var line = s.ProductId is int pid
            ? new InvoiceLineRequest { Kind = LineKind.Product, ProductId = pid, Description = desc, Qty = 1, UnitPrice = s.Price }
            : new InvoiceLineRequest { Kind = LineKind.Custom, Description = desc, Qty = 1, UnitPrice = s.Price };
        decimal taxRate;
        int? categoryId;
        using (var db = Db.Create())
        {
            var prod = s.ProductId is int ppid
                ? db.Products.AsNoTracking().Include(x => x.Category).First(x => x.Id == ppid)
                : null;
            // Tax comes from the product and its category when there is one, otherwise from the
            // shop's effective rate. The category id feeds promotion matching in the preview.
            taxRate = prod != null ? InventoryService.TaxRateOf(prod, prod.Category) : AppSettings.EffectiveTaxRate;
            categoryId = prod?.CategoryId;
        }
        // This preview prices the single line with its tax and the automatic offers so that paid
        // can be capped at the invoice's grand total. Anything not paid becomes credit on the customer.
        var preview = SalesService.Preview(InvoiceType.Sale, new[]
            { new LineInput { Qty = 1, UnitPrice = s.Price, TaxRate = taxRate } }, 0,
            new[] { new PromoLine(line.Kind, s.ProductId, categoryId) }, new PromoRequest(null, 0, s.CustomerId, null));
        // Example: paid 200 against a preview total of 115.00 is cut to 115.00, and a negative
        // amount becomes 0.
        paid = Math.Clamp(PricingEngine.Money(paid), 0, preview.Total);

        // The whole payment goes into one channel chosen by method: cash, card, or transfer for
        // any other method, and the account id follows the same channel. AllowCredit lets the
        // unpaid part stand. If CreateInvoice throws, no bill is recorded and NextDue stays
        // unchanged.
        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale,
            Lines = { line },
            CustomerId = s.CustomerId,
            AllowCredit = true,
            ApprovedBy = Session.UserName,
            Notes = F("اشتراك {0}", s.Number),
            PaidCash = method == PaymentMethod.Cash ? paid : 0,
            PaidCard = method == PaymentMethod.Card ? paid : 0,
            PaidTransfer = method is not (PaymentMethod.Cash or PaymentMethod.Card) ? paid : 0,
            AccountCash = method == PaymentMethod.Cash ? accountId : null,
            AccountCard = method == PaymentMethod.Card ? accountId : null,
            AccountTransfer = method is not (PaymentMethod.Cash or PaymentMethod.Card) ? accountId : null,
        });

        using (var db = Db.Create())
        {
            var cur = db.Subscriptions.First(x => x.Id == id);
            db.SubscriptionBills.Add(new SubscriptionBill
            {
                SubscriptionId = id, InvoiceId = inv.Id,
                PeriodFrom = from, PeriodTo = to, CreatedAt = DateTime.Now,
            });
            // NextDue advances from the billed cycle's start, not from today. A subscription
            // several cycles behind therefore stays behind, and RenewDue can step it forward one
            // cycle at a time.
            cur.NextDue = from.AddMonths(cur.PeriodMonths);
            cur.Renewals++;
            cur.LastInvoiceId = inv.Id;
            if (cur.EndDate.HasValue && cur.NextDue >= cur.EndDate.Value.Date) cur.Status = Ended;
            AuditService.Add(db, T("تجديد اشتراك"), cur.Number + " — " + desc);
            db.SaveChanges();
        }
        return inv;
    }

    /// <summary>تشغيل الموقوف / إيقاف الشغال / إلغاء نهائي.</summary>
    public static void SetStatus(int id, string status)
    {
        Require();
        // Ended is never accepted as a target here.
        if (status != Active && status != Paused && status != Cancelled) throw new ArgumentException("status");
        using var db = Db.Create();
        var s = db.Subscriptions.First(x => x.Id == id);
        // Asking for the current status again returns without saving or writing an audit entry.
        if (s.Status == status) return;
        // Cancelled or ended subscriptions can only be reactivated; pausing or cancelling them
        // again is refused.
        if (s.Status is Cancelled or Ended && status != Active)
            throw new InvalidOperationException(T("الاشتراك مقفول"));
        if (status == Active && s.Status == Paused && s.NextDue < DateTime.Today)
            s.NextDue = DateTime.Today;          // طال وقفه: نبدأ من اليوم ما نفوترش الفترة السابقة تاني
        // Reactivation is refused once the next due date reaches EndDate, and this also covers
        // cancelled subscriptions whose dates have run out.
        if (status == Active && s.EndDate.HasValue && s.NextDue >= s.EndDate.Value.Date)
            throw new InvalidOperationException(T("الاشتراك خلص (عدّى تاريخ النهاية) — عدّل تاريخ النهاية الأول"));
        s.Status = status;
        AuditService.Add(db, T("حالة اشتراك"), s.Number + " — " + StatusName(status));
        db.SaveChanges();
    }

    public static List<SubscriptionRow> List(DateTime? dueUntil = null, string? search = null)
    {
        using var db = Db.Create();
        IQueryable<Subscription> q = db.Subscriptions.AsNoTracking();
        // With dueUntil, only active subscriptions due on or before that date and still before
        // their end date are kept. Without it, every subscription in every status is returned.
        if (dueUntil.HasValue)
        {
            var d = dueUntil.Value.Date;
            q = q.Where(s => s.Status == Active && s.NextDue <= d
                             && (s.EndDate == null || s.NextDue < s.EndDate));
        }
        var subs = q.ToList();
        // Customers for all listed subscriptions are fetched in one query. A missing customer
        // yields an empty name and a null phone.
        var custs = db.Customers.AsNoTracking().Where(c => subs.Select(s => s.CustomerId).Contains(c.Id))
                                .ToDictionary(c => c.Id);
        IEnumerable<SubscriptionRow> rows = subs.Select(s => new SubscriptionRow(
            s,
            custs.TryGetValue(s.CustomerId, out var c) ? c.Name : "",
            custs.TryGetValue(s.CustomerId, out var c2) ? c2.Phone : null));
        // Search runs in memory over customer name, title, phone and number. Phone matching is
        // case-sensitive, while the other fields ignore case.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var t = search.Trim();
            rows = rows.Where(r => r.CustomerName.Contains(t, StringComparison.OrdinalIgnoreCase)
                                   || r.Sub.Title.Contains(t, StringComparison.OrdinalIgnoreCase)
                                   || (r.CustomerPhone ?? "").Contains(t)
                                   || r.Sub.Number.Contains(t, StringComparison.OrdinalIgnoreCase));
        }
        // Sorts active rows first, then paused, then all other statuses, each group by due date
        // and then by customer name.
        return rows
            .OrderBy(r => r.Sub.Status == Active ? 0 : r.Sub.Status == Paused ? 1 : 2)
            .ThenBy(r => r.Sub.NextDue)
            .ThenBy(r => r.CustomerName)
            .ToList();
    }

    /// <summary>
    /// Builds the full list and picks one row, so an unknown id throws from First.
    /// </summary>
    public static SubscriptionRow Get(int id) => List().First(r => r.Sub.Id == id);

    public static List<SubscriptionBillRow> Bills(int id)
    {
        using var db = Db.Create();
        var bills = db.SubscriptionBills.AsNoTracking()
            .Where(b => b.SubscriptionId == id)
            .OrderByDescending(b => b.Id).ToList();
        var ids = bills.Select(b => b.InvoiceId).ToList();
        var invs = db.Invoices.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionary(i => i.Id);
        // A bill whose invoice cannot be found shows "?" with zero totals and counts as voided.
        // Otherwise any invoice status other than Active counts as voided.
        return bills.Select(b => invs.TryGetValue(b.InvoiceId, out var i)
            ? new SubscriptionBillRow(b, i.Number, i.NetTotal, i.CreditAmount, i.Status != InvoiceStatus.Active)
            : new SubscriptionBillRow(b, "?", 0, 0, true)).ToList();
    }

    /// <summary>
    /// تشغيل الفوترة اليومية: يجدّد كل اشتراك شغّال ميعاد تجديده النهارده أو قبل (حتى 120 دورة لكل اشتراك
    /// في المرة الواحدة). بيرجّع عدد الفواتير اللي اتعملت والأخطاء.
    /// </summary>
    public static (int Done, List<string> Errors) RenewDue()
    {
        int done = 0;
        var errors = new List<string>();
        foreach (var row in List(dueUntil: DateTime.Today))
        {
            // Each due subscription is renewed repeatedly until it stops being active or its
            // NextDue passes today, capped at 120 cycles per run. For example, a monthly
            // subscription due exactly three months ago gets four invoices: the three missed
            // cycles plus the one starting today.
            for (int guard = 0; guard < 120; guard++)
            {
                try { Renew(row.Sub.Id); done++; }
                catch (InvalidOperationException ex) { errors.Add($"{row.Sub.Number}: {ex.Message}"); break; }
                // Re-read after each renewal because Renew may have advanced NextDue or set the
                // status to Ended.
                var cur = Get(row.Sub.Id).Sub;
                if (cur.Status != Active || cur.NextDue > DateTime.Today) break;
            }
        }
        return (done, errors);
    }

    /// <summary>إجمالي إيراد الاشتراكات الشغالة المتوقّع في السنة.</summary>
    public static decimal YearlyRevenue()
        => PricingEngine.Money(List().Where(r => r.IsActive).Sum(r => r.Sub.Price * 12 / r.Sub.PeriodMonths));

    /// <summary>نص رسالة تذكير للعميل.</summary>
    public static string ReminderText(SubscriptionRow r)
        => F("أهلاً {0}، فكرة بس إن اشتراك «{1}» ميعاد تجديده {2:yyyy/MM/dd} بمبلغ {3:N2} {4}. شكراً — {5}",
            r.CustomerName, r.Sub.Title, r.Sub.NextDue, r.Sub.Price, AppSettings.Currency, AppSettings.ShopName);
}
