/*
 * Manages cashier shifts: opening one with a starting float, working out its sales and drawer
 * totals, closing it against a counted amount, and building Z and history reports. The current
 * user and their permissions come from Session, and feature flags and denominations come from
 * AppSettings. Open and Close each run inside their own database transaction. For an open shift,
 * Totals is recomputed from Invoices and AccountMoves on every call. Close saves those totals into
 * TotalsJson, so later reads of a closed shift use that saved copy. Report is built from Totals
 * and SummaryRows, while HistoryReport reads only the columns stored on each shift.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>إعدادات الوردية + عدّ الفئات الافتراضي.</summary>
public static class Shifts
{
    /// <summary>
    /// Reads true only when the shift module is enabled and the ShiftRequired flag is set. The
    /// setter stores the flag either way, so while shifts are disabled it still reads back false.
    /// </summary>
    public static bool Required { get => ShiftService.Enabled && AppSettings.GetBool("ShiftRequired"); set => AppSettings.Set("ShiftRequired", value.ToString()); }

    /// <summary>فئات العملة للعدّ — تترتب تلقائياً بالقيمة من الأكبر للأصغر ويتشالها المكرر.
    /// بمصر (Market=EG): من 200 لـ 0.25. السعوديين فيهم كمان ورقة الـ500.</summary>
    public static List<decimal> Denoms
    {
        get
        {
            // Any market other than "EG" gets the longer default list, which adds 500 and 2.
            var def = AppSettings.Get("Market", "EG") == "EG" ? "200,100,50,20,10,5,1,0.5,0.25" : "500,200,100,50,20,10,5,2,1,0.5,0.25";
            // Splits on both the ASCII comma and the Arabic comma and parses with invariant
            // culture. Unparsable entries become 0 and are removed by the v > 0 filter. Values are
            // rounded to 2 places before Distinct, so "50, 100,abc,100" yields [100, 50].
            var list = AppSettings.Get("ShiftDenoms", def)!.Split(',', '،')
                .Select(x => decimal.TryParse(x.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? Math.Round(v, 2) : 0m)
                .Where(v => v > 0).Distinct().OrderByDescending(v => v).ToList();
            // Falls back to a single denomination of 1, so callers never receive an empty list.
            return list.Count > 0 ? list : [1];
        }
        // Applies the same filter and order as the getter but writes with invariant culture, so
        // the decimal point survives the getter's invariant parse.
        set => AppSettings.Set("ShiftDenoms", string.Join(",", value.Where(v => v > 0).Distinct().OrderByDescending(v => v).Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture))));
    }

    // ---------------- قراءة ----------------

    /// <summary>الوردية المفتوحة للمستخدم الحالي (أو userId باك)</summary>
    public static Shift? OpenFor(int? userId = null) { using var db = Db.Create(); return OpenFor(db, userId ?? Session.UserId); }
    /// <summary>
    /// A userId of 0 means nobody is logged in and returns null. If a user has several open shifts,
    /// the one with the highest Id wins.
    /// </summary>
    public static Shift? OpenFor(AppDbContext db, int userId)
        => userId == 0 ? null : db.Shifts.AsNoTracking().Where(s => s.UserId == userId && s.Status == ShiftStatus.Open).OrderByDescending(s => s.Id).FirstOrDefault();

    /// <summary>رقم الوردية اللي حركات المستخدم اتسجلت فيها (للفاتورة/السند) — null لو مفيش وردية مفتوحة</summary>
    public static int? CurrentId(AppDbContext db, int? userId = null)
    {
        // Unlike OpenFor, this returns null whenever the shift module is off, even if open shift
        // rows exist.
        if (!ShiftService.Enabled) return null;
        var uid = userId ?? Session.UserId;
        // The cast to int? makes FirstOrDefault return null rather than 0 when no open shift
        // matches.
        return uid == 0 ? null : db.Shifts.Where(s => s.UserId == uid && s.Status == ShiftStatus.Open).OrderByDescending(s => s.Id).Select(s => (int?)s.Id).FirstOrDefault();
    }

    /// <summary>لازم الوردية — لو مفعّلة وإعداد "ايقاف البيع" متعمل وماعندكش وردية مفتوحة → هيترمي خطأ</summary>
    public static void GuardSale()
    {
        // Sales are blocked only when shifts are both enabled and required; otherwise this returns
        // without touching the database.
        if (!Required) return;
        // OpenFor() creates its own context and uses the session user.
        if (OpenFor() == null) throw new InvalidOperationException(L.T("لازم تفتح وردية الأول قبل البيع (الورديات ← فتح وردية)"));
    }

    /// <summary>الخزن النقدية النشطة (للصندوق والتحويل من/إلى الدرج)</summary>
    public static List<Account> DrawerAccounts()
    {
        using var db = Db.Create();
        // Lists only active cash accounts, ordered by SortOrder with Id breaking ties.
        return db.Accounts.AsNoTracking().Where(a => a.IsActive && a.Type == AccountType.Cash).OrderBy(a => a.SortOrder).ThenBy(a => a.Id).ToList();
    }

    // ---------------- فتح ----------------

    public static Shift Open(decimal openingFloat, int? accountId, string? notes)
    {
        if (!ShiftService.Enabled) throw new InvalidOperationException(L.T("الورديات مش مفعّلة — فعّلها من المديولات"));
        // Either the ShiftClose or the ShiftManage permission is enough to open a shift.
        if (!Session.Can(Perm.ShiftClose) && !Session.Can(Perm.ShiftManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية تقفيل الوردية"));
        if (Session.UserId == 0) throw new InvalidOperationException(L.T("سجّل الدخول الأول"));
        // Rounding happens before the negative check, so an input such as -0.001 becomes 0 and is
        // accepted.
        openingFloat = Math.Round(openingFloat, 2);
        if (openingFloat < 0) throw new InvalidOperationException(L.T("المبلغ غير صحيح"));
        using var db = Db.Create();
        // The existing-shift check, the account check and the Number calculation all run inside
        // this transaction, before the insert.
        using var tx = db.Database.BeginTransaction();
        if (OpenFor(db, Session.UserId) != null) throw new InvalidOperationException(L.T("عندك وردية مفتوحة بالفعل"));
        // An explicit account must be an active cash account. A null accountId falls back to the
        // default cash account below.
        if (accountId != null && !db.Accounts.Any(a => a.Id == accountId && a.IsActive && a.Type == AccountType.Cash))
            throw new InvalidOperationException(L.T("اختار خزنة نقدي"));
        // Number is the highest number across every user's shifts plus one, so the first shift
        // ever gets 1.
        var s = new Shift
        {
            Number = (db.Shifts.Max(x => (int?)x.Number) ?? 0) + 1,
            UserId = Session.UserId,
            UserName = Session.UserName,
            AccountId = accountId ?? AccountService.Default(db, PaymentMethod.Cash),
            Status = ShiftStatus.Open,
            OpenedAt = DateTime.Now,
            OpeningFloat = openingFloat,
            OpenNotes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
        };
        db.Shifts.Add(s);
        // The audit entry goes into the same context, so it is saved by the same SaveChanges as
        // the shift.
        AuditService.Add(db, L.T("فتح وردية"), L.F("#{0} — عهدة {1:N2}", s.Number, openingFloat));
        db.SaveChanges();
        tx.Commit();
        return s;
    }

    // ---------------- الحسابات ----------------

    /// <summary>تجميع حركات الوردية. للوردية المقفولة بترجع من الـ Snapshot اللي اتخزن وقت التقفيل
    /// (الحساب مش هيتغيّر لو الفواتير والقيود اتعدلت بعد كده).
    /// للوردية المفتوحة بتتحسب لحظياً من قاعدة البيانات.</summary>
    public static ShiftTotals Totals(Shift s)
    {
        // A closed shift without a stored snapshot falls through to a live recompute. A snapshot
        // that deserializes to null gives empty totals.
        if (!s.IsOpen && !string.IsNullOrEmpty(s.TotalsJson))
            return System.Text.Json.JsonSerializer.Deserialize<ShiftTotals>(s.TotalsJson) ?? new ShiftTotals();
        using var db = Db.Create();
        return Totals(db, s);
    }

    /// <summary>
    /// Runs on the caller's context, so Close computes totals inside its own transaction.
    /// </summary>
    private static ShiftTotals Totals(AppDbContext db, Shift s)
    {
        // Loads sale and return invoices of every status. The full list is used only for the
        // Voided count; the sums use active invoices only.
        var list = db.Invoices.AsNoTracking().Where(i => i.ShiftId == s.Id
            && (i.Type == InvoiceType.Sale || i.Type == InvoiceType.SaleReturn)).ToList();
        var act = list.Where(i => i.Status == InvoiceStatus.Active).ToList();
        var sales = act.Where(i => i.Type == InvoiceType.Sale).ToList();
        var ret = act.Where(i => i.Type == InvoiceType.SaleReturn).ToList();
        // Only moves on the shift's own drawer account are counted. Any move referencing this
        // shift (RefType "shift", RefId = shift Id) is excluded, and that includes the difference
        // adjustment that Close posts.
        var moves = db.AccountMoves.AsNoTracking().Where(m => m.ShiftId == s.Id && m.AccountId == s.AccountId
            && !(m.RefType == "shift" && m.RefId == s.Id)).Select(m => new { m.Kind, m.Amount }).ToList(); // الافتتاحي مش جزء من حركة الدرج
        // كل نوع حركة جديد لازم يتسجل صراحة — "باقي حركات" بيلقط أي نوع مش معروف تلقائياً بدل ما يضيع
        string[] known = ["sale", "sale_return", "payment", "installment", "expense", "deposit", "transfer_in",
            "withdraw", "transfer_out", "void"];
        // Sums signed amounts as stored, so each bucket keeps the direction of its moves.
        decimal DrawerSum(params string[] kinds) => moves.Where(m => kinds.Contains(m.Kind)).Sum(m => m.Amount);
        var t = new ShiftTotals
        {
            Opening = s.OpeningFloat,
            SalesCount = sales.Count,
            SalesTotal = sales.Sum(i => i.NetTotal),
            ReturnsCount = ret.Count,
            ReturnsTotal = ret.Sum(i => i.NetTotal),
            // المرتجع النقدي فلوس راحت للعميل — يخصم من المعدود
            ReturnsCash = -ret.Sum(i => i.PaidCash),
            Discounts = sales.Sum(i => i.DiscountTotal),
            Voided = list.Count(i => i.Status != InvoiceStatus.Active), // هنا "ملغاة" بس مش مرتجع (اللي فوق متجمع أصلاً)
            // التفصيل بيوزن الفاتورة كلها مش المقبوض النقدي بس —
            // الفاتورة اللي فيها "جزء نقدي + جزء تحويل" بتظهر في الاثنين بقدر قيمتها في كل منهم، والمجموع يقفل.
            PayCash = sales.Sum(i => i.PaidCash),
            PayCard = sales.Sum(i => i.PaidCard),
            PayTransfer = sales.Sum(i => i.PaidTransfer),
            PayInstallment = sales.Sum(i => i.PaidTamara + i.PaidTabby),
            PayCredit = sales.Sum(i => i.CreditAmount),
            // تفصيل حركة الدرج: مبيعات+مرتجعات+قبض+مصروف+إيداع+سحب+إلغاء
            DrawerSales = DrawerSum("sale"), DrawerReturns = DrawerSum("sale_return"),
            DrawerPayments = DrawerSum("payment", "installment"), DrawerExpenses = DrawerSum("expense"),
            DrawerDeposits = DrawerSum("deposit", "transfer_in"), DrawerWithdrawals = DrawerSum("withdraw", "transfer_out"),
            DrawerVoids = DrawerSum("void"),
            DrawerOther = moves.Where(m => !known.Contains(m.Kind)).Sum(m => m.Amount),
            InvoiceCount = sales.Count + ret.Count,
        };
        // Every listed kind belongs to exactly one bucket and DrawerOther takes all the rest, so
        // each move is counted once.
        t.DrawerNet = t.DrawerSales + t.DrawerReturns + t.DrawerPayments + t.DrawerExpenses + t.DrawerDeposits + t.DrawerWithdrawals + t.DrawerVoids + t.DrawerOther;
        // Example: an opening float of 500 plus moves netting 1050 gives an Expected of 1550.00.
        t.Expected = Math.Round(s.OpeningFloat + t.DrawerNet, 2);
        return t;
    }

    /// <summary>صفوف جدول الملخص (للشاشة/الطباعة) — كل البنود بتظهر حتى لو صفر،
    /// ولو الوردية مقفولة بيتضاف المعدود والفرق.</summary>
    public static List<SummaryItem> SummaryRows(ShiftTotals t, Shift? closed = null)
    {
        // Uses the current culture's separators, with two decimals always shown.
        string M(decimal v) => v.ToString("#,0.00");
        List<SummaryItem> r = new();
        r.Add(new SummaryItem(L.T("العهدة (الرصيد الافتتاحي)"), M(t.Opening), true));
        r.Add(new SummaryItem(L.T("فواتير البيع"), L.F("{0} فاتورة — {1}", t.SalesCount, M(t.SalesTotal)), false));
        r.Add(new SummaryItem($"   {L.T("نقدي")}", M(t.PayCash), false));
        r.Add(new SummaryItem($"   {L.T("فيزا")}", M(t.PayCard), false));
        r.Add(new SummaryItem($"   {L.T("تحويل/محفظة")}", M(t.PayTransfer), false));
        r.Add(new SummaryItem($"   {L.T("تقسيط تمارا / تابي")}", M(t.PayInstallment), false));
        r.Add(new SummaryItem($"   {L.T("آجل")}", M(t.PayCredit), false));
        r.Add(new SummaryItem(L.T("المرتجعات"), L.F("{0} فاتورة — {1}", t.ReturnsCount, M(t.ReturnsTotal)), false));
        r.Add(new SummaryItem(L.T("الخصومات"), M(t.Discounts), false));
        r.Add(new SummaryItem(L.T("فواتير اتلغت"), t.Voided.ToString(), false));
        // A section header with an empty value, flagged true like the float, expected and counted
        // rows.
        r.Add(new SummaryItem(L.T("حركة الدرج"), "", true)); // راس قسم
        r.Add(new SummaryItem($"   {L.T("مبيعات نقدي")}", M(t.DrawerSales), false));
        r.Add(new SummaryItem($"   {L.T("مرتجعات نقدي")}", M(t.DrawerReturns), false));
        r.Add(new SummaryItem($"   {L.T("تحصيلات من العملاء")}", M(t.DrawerPayments), false));
        r.Add(new SummaryItem($"   {L.T("المصروفات")}", M(t.DrawerExpenses), false));
        r.Add(new SummaryItem($"   {L.T("إيداعات")}", M(t.DrawerDeposits), false));
        r.Add(new SummaryItem($"   {L.T("مسحوبات")}", M(t.DrawerWithdrawals), false));
        r.Add(new SummaryItem($"   {L.T("إلغاء فواتير (قيد عكسي)")}", M(t.DrawerVoids), false));
        r.Add(new SummaryItem($"   {L.T("حركات أخرى")}", M(t.DrawerOther), false));
        r.Add(new SummaryItem(L.T("المتوقع في الدرج"), M(t.Expected), true));
        // The counted and difference rows are added only when a closed shift is passed in.
        if (closed != null)
        {
            var diff = closed.CashDiff;
            r.Add(new SummaryItem(L.T("المعدود فعلياً"), M(closed.CountedCash), true));
            // Example: counted 1540 against expected 1550 gives diff -10, shown under the shortage
            // label as "-10.00". A positive diff gets a "+" prefix, and zero gets a check mark.
            r.Add(new SummaryItem(diff == 0 ? L.T("الفرق") : diff < 0 ? L.T("عجز") : L.T("زيادة"), (diff == 0 ? "✓ " : diff > 0 ? "+" : "") + M(diff), true));
        }
        // Always the last row, even when the shift has no invoices.
        r.Add(new SummaryItem(L.T("عدد الفواتير"), t.InvoiceCount.ToString(), false)); // دايماً متوفر حتى لو صفر
        return r;
    }

    /// <summary>صلاحية التقفيل على الوردية دي — وردية المستخدم نفسه محتاجة صلاحية التقفيل أو الإدارة،
    /// وأي وردية تانية لازم صلاحية الإدارة.</summary>
    public static bool CanManage(Shift s) => s.UserId == Session.UserId &&
        (Session.Can(Perm.ShiftClose) || Session.Can(Perm.ShiftManage)) || Session.Can(Perm.ShiftManage);

    /// <summary>تقفيل الوردية — العدّ بالفئات هو المصدر لو اتبعت. <paramref name="counted"/>
    /// بيفضل كـ fallback لو denoms فاضية (للتوافقية مع أي كود بيبعت المبلغ الجاهز).</summary>
    public static Shift Close(int shiftId, decimal? counted, IReadOnlyDictionary<decimal, int>? denoms, bool postDiff, string? notes)
    {
        // All the checks, the update, the optional adjustment and the audit entry commit together
        // or not at all.
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        // This query is tracked, so the changes made to s below are saved by SaveChanges.
        var s = db.Shifts.FirstOrDefault(x => x.Id == shiftId) ?? throw new InvalidOperationException(L.T("الوردية مش موجودة"));
        if (!s.IsOpen) throw new InvalidOperationException(L.T("الوردية دي اتقفلت قبل كده"));
        if (!CanManage(s)) throw new InvalidOperationException(L.T("ليس لديك صلاحية تقفيل وردية مستخدم تاني"));
        // Entries with a non-positive denomination or a zero count are dropped. Negative counts
        // are rejected on the next line.
        var list = (denoms ?? new Dictionary<decimal, int>()).Where(d => d.Key > 0 && d.Value != 0).ToList();
        if (list.Any(d => d.Value < 0)) throw new InvalidOperationException(L.T("المبلغ غير صحيح"));
        // A denomination count overrides any typed amount. Example: {200:3, 50:2, 0.5:4} gives 600
        // + 100 + 2 = 702.
        if (list.Count > 0) counted = list.Sum(d => d.Key * d.Value);
        if (counted == null) throw new InvalidOperationException(L.T("اكتب المبلغ المعدود في الدرج"));
        if (counted < 0) throw new InvalidOperationException(L.T("المبلغ غير صحيح"));
        // Totals are computed before the status changes, from the same context and transaction.
        var t = Totals(db, s);
        s.Status = ShiftStatus.Closed;
        s.ClosedAt = DateTime.Now;
        s.ClosedById = Session.UserId != 0 ? Session.UserId : null;
        s.ClosedBy = Session.UserName;
        s.ExpectedCash = t.Expected;
        s.CountedCash = Math.Round(counted.Value, 2);
        // Positive means surplus and negative means shortage. Counted is rounded first, while
        // Expected is already rounded.
        s.CashDiff = s.CountedCash - t.Expected;
        s.SalesTotal = t.SalesTotal;
        s.InvoiceCount = t.InvoiceCount;
        s.TotalsJson = System.Text.Json.JsonSerializer.Serialize(t); // Snapshot عشان التقرير يفضل ثابت حتى لو حصل تعديل لاحق على حركة داخل الوردية
        // Stored as [denomination, count] pairs, largest first, which Report reads back. It is
        // null when the amount was typed directly.
        s.DenomsJson = list.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(list.OrderByDescending(d => d.Key).Select(d => new[] { d.Key, (decimal)d.Value }).ToArray()) : null;
        s.CloseNotes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        // Saves the closure before the adjustment move is created.
        db.SaveChanges();
        // An adjustment is posted only when asked for, when the difference is nonzero and when the
        // shift has a drawer account. Its signed amount equals CashDiff.
        if (postDiff && s.CashDiff != 0 && s.AccountId != null)
        {
            var mv = AccountService.Move(db, s.AccountId.Value, s.CashDiff, "adjust", "shift", s.Id, L.F("فرق جرد الوردية #{0}", s.Number));
            // Move may return null. When it doesn't, ShiftId is set here and saved by the second
            // SaveChanges.
            if (mv != null) mv.ShiftId = s.Id; // عشان يظهر في ملخص الوردية نفسها مش يقع برا
        }
        AuditService.Add(db, L.T("تقفيل وردية"), L.F("#{0} — {1} — فرق الخزنة {2:N2}", s.Number, s.UserName, s.CashDiff));
        db.SaveChanges();
        tx.Commit();
        return s;
    }

    // ---------------- عرض ----------------

    /// <summary>الورديات المفتوحة (للمدير: كل المستخدمين — للمستخدم العادي: هو بس)</summary>
    public static List<Shift> OpenList()
    {
        using var db = Db.Create();
        // Lists open shifts only, oldest first.
        var q = db.Shifts.AsNoTracking().Where(s => s.Status == ShiftStatus.Open);
        // Users without ShiftManage see only their own open shifts.
        if (!Session.Can(Perm.ShiftManage)) q = q.Where(s => s.UserId == Session.UserId); // المدير بس يشوف ورديات باقي المستخدمين
        return q.OrderBy(s => s.OpenedAt).ToList();
    }

    public static List<Shift> History(DateTime from, DateTime to, int? userId = null, int? status = null, int take = 500)
    {
        using var db = Db.Create();
        // The range runs from midnight on the from date up to, but not including, midnight after
        // the to date, so the whole last day is included.
        var end = to.Date.AddDays(1);
        var q = db.Shifts.AsNoTracking().Where(s => s.OpenedAt >= from.Date && s.OpenedAt < end);
        if (!Session.Can(Perm.ShiftManage)) q = q.Where(s => s.UserId == Session.UserId); // المستخدم العادي هو بس يشوف ورديته
        else if (userId is > 0) q = q.Where(s => s.UserId == userId);
        if (status != null) q = q.Where(s => s.Status == status);
        // Newest first, capped at take rows (500 by default).
        return q.OrderByDescending(s => s.Id).Take(take).ToList();
    }

    /// <summary>آخر وردياتك (لإعادة طباعة الـ Z)</summary>
    public static List<Shift> Recent(int take = 100)
    {
        // Returns an empty list when the shift module is disabled.
        if (!ShiftService.Enabled) return new();
        using var db = Db.Create();
        var q = db.Shifts.AsNoTracking();
        if (!Session.Can(Perm.ShiftManage)) q = q.Where(s => s.UserId == Session.UserId);
        return q.OrderByDescending(s => s.Id).Take(take).ToList();
    }

    /// <summary>
    /// Returns an untracked shift, or null if the id doesn't exist.
    /// </summary>
    public static Shift? Get(int id) { using var db = Db.Create(); return db.Shifts.AsNoTracking().FirstOrDefault(s => s.Id == id); }

    // ---------------- التقارير ----------------

    /// <summary>تقرير الوردية (Z) — الملخص + عدّ الفئات + الملاحظات</summary>
    public static ReportResult Report(Shift s)
    {
        // A closed shift with a snapshot reports its saved figures, not fresh ones.
        var t = Totals(s);
        DataTable tbl = new();
        foreach (var c in new[] { L.T("البند"), L.T("القيمة") }) tbl.Columns.Add(c);
        // The shift is passed as closed only when it isn't open, so counted and difference rows
        // appear only after closing.
        foreach (var row in SummaryRows(t, s.IsOpen ? null : s)) tbl.Rows.Add(row.Label, row.Value);
        if (!string.IsNullOrEmpty(s.DenomsJson))
        {
            tbl.Rows.Add(L.T("عدّ الفئات"), "");
            // Each pair becomes a row like "200 × 3" with the value 600.00.
            foreach (var d in System.Text.Json.JsonSerializer.Deserialize<List<decimal[]>>(s.DenomsJson!) ?? [])
                tbl.Rows.Add($"   {d[0]:#,0.##} × {d[1]:0}", (d[0] * d[1]).ToString("#,0.00"));
        }
        // Notes go into the Summary items rather than the table, and only when present.
        List<SummaryItem> r = new();
        if (!string.IsNullOrEmpty(s.OpenNotes)) r.Add(new SummaryItem(L.T("ملاحظات الفتح"), s.OpenNotes));
        if (!string.IsNullOrEmpty(s.CloseNotes)) r.Add(new SummaryItem(L.T("ملاحظات التقفيل"), s.CloseNotes));
        return new ReportResult
        {
            Title = L.F("الوردية #{0}", s.Number),
            Period = L.F("{0} — من {1:yyyy/MM/dd HH:mm} إلى {2}", s.UserName, s.OpenedAt, s.ClosedAt?.ToString("yyyy/MM/dd HH:mm") ?? L.T("مفتوحة"))
                     + (s.ClosedBy != null && s.ClosedBy != s.UserName ? " — " + L.F("قفلها {0}", s.ClosedBy) : ""),
            Table = tbl, Summary = r,
        };
    }

    /// <summary>
    /// Uses only the columns stored on each shift. Open shifts show blanks where the values exist
    /// only after closing.
    /// </summary>
    public static ReportResult HistoryReport(IReadOnlyList<Shift> list, DateTime from, DateTime to)
    {
        DataTable tbl = new();
        foreach (var c in new[] { "#", L.T("المستخدم"), L.T("الفتح"), L.T("التقفيل"), L.T("العهدة"), L.T("المبيعات"), L.T("الفواتير"), L.T("المتوقع"), L.T("المعدود"), L.T("الفرق") }) tbl.Columns.Add(c);
        foreach (var s in list)
            tbl.Rows.Add(s.Number, s.UserName, s.OpenedAt.ToString("yyyy/MM/dd HH:mm"), s.ClosedAt?.ToString("yyyy/MM/dd HH:mm") ?? L.T("مفتوحة"),
                s.OpeningFloat.ToString("#,0.00"), s.IsOpen ? "" : s.SalesTotal.ToString("#,0.00"), s.IsOpen ? "" : s.InvoiceCount.ToString(),
                s.IsOpen ? "" : s.ExpectedCash.ToString("#,0.00"), s.IsOpen ? "" : s.CountedCash.ToString("#,0.00"), s.IsOpen ? "" : s.CashDiff.ToString("#,0.00"));
        // The summary sums sales and differences over closed shifts only.
        var closed = list.Where(s => !s.IsOpen).ToList();
        return new ReportResult
        {
            Title = L.T("سجل الورديات"),
            Period = L.F("من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd}", from, to),
            Table = tbl, Summary = new() { new SummaryItem(L.T("المبيعات"), closed.Sum(s => s.SalesTotal).ToString("#,0.00")), new SummaryItem(L.T("الفرق"), closed.Sum(s => s.CashDiff).ToString("#,0.00"), true) },
        };
    }
}
