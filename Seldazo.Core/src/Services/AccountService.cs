/*
 * Keeps each account's balance as its opening balance plus the sum of its AccountMove rows, and
 * every money operation is recorded by adding a move rather than changing a stored balance. Move
 * is the single point that builds a move. PostInvoice and Reverse call it inside the caller's
 * context and leave saving to that caller. Transfer, CashMove, Save and Delete open their own
 * context and save their own work, with Transfer and CashMove also using a transaction. Balances,
 * Statement and Report rebuild totals by summing moves in memory. Pick and Default choose which
 * account a payment method posts to, and may create missing accounts on the way.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>
/// الرصيد الحقيقى ليه مصدر واحد — سجل الحركات (AccountMoves).
/// أى بيعة/تحصيل/مرتجع/مصروف/راتب/سلفة/أصل/تحويل/سحب/إيداع بيسجل حركة، والرصيد = الافتتاحى + مجموع الحركات.
/// </summary>
public static class AccountService
{
    /// <summary>أنواع الحركات — الكود → الاسم اللى بيظهر فى كشف الحساب.</summary>
    public static IReadOnlyDictionary<string, string> Kinds => new Dictionary<string, string>
    {
        ["sale"] = Localization.L.T("فاتورة بيع"),
        ["sale_return"] = Localization.L.T("مرتجع مبيعات"),
        ["purchase"] = Localization.L.T("فاتورة شراء"),
        ["purchase_return"] = Localization.L.T("مرتجع مشتريات"),
        ["expense"] = Localization.L.T("مصروف"),
        ["payment"] = Localization.L.T("تحصيل من عميل"),
        ["transfer_in"] = Localization.L.T("تحويل وارد"),
        ["transfer_out"] = Localization.L.T("تحويل صادر"),
        ["deposit"] = Localization.L.T("إيداع"),
        ["withdraw"] = Localization.L.T("سحب"),
        ["void"] = Localization.L.T("إلغاء (قيد عكسي)"),
        ["adjust"] = Localization.L.T("تسوية"),
        ["supplier"] = Localization.L.T("مورد"),
        ["salary"] = Localization.L.T("صرف مرتبات"),
        ["advance"] = Localization.L.T("سلفة موظف"),
        ["asset_buy"] = Localization.L.T("شراء أصل"),
        ["asset_sell"] = Localization.L.T("بيع أصل"),
        ["rent_deposit"] = Localization.L.T("تأمين إيجار"),
        ["rent_refund"] = Localization.L.T("رد تأمين إيجار"),
        ["landed"] = Localization.L.T("شحن وجمارك مشتريات"),
    };

    /// <summary>
    /// Lookup for display: a kind code with no entry comes back as the raw code, so statements
    /// still show something for codes outside Kinds. Kinds builds a new dictionary on every access,
    /// so the names follow the language active at call time.
    /// </summary>
    public static string KindName(string kind) => Kinds.TryGetValue(kind, out var n) ? n : kind;

    // مفاتيح الإعدادات للافتراضى لكل طريقة دفع
    static string DefaultKey(PaymentMethod m) => m switch
    {
        PaymentMethod.Card => "AccDefaultCard",
        PaymentMethod.Transfer => "AccDefaultTransfer",
        PaymentMethod.Tamara => "AccDefaultTamara",
        PaymentMethod.Tabby => "AccDefaultTabby",
        _ => "AccDefaultCash",
    };

    // حساب تمارا/تابى: حساب نوعه «تقسيط» (اسم يحتوى تمارا/تابى)، وبيتعمل لو مش موجود
    static int InstallmentAccount(AppDbContext db, PaymentMethod method)
    {
        // The Arabic and English names are both checked so an account created under either UI
        // language is found again. Any method other than Tamara is treated as Tabby here.
        var ar = method == PaymentMethod.Tamara ? "تمارا" : "تابي";
        var en = method == PaymentMethod.Tamara ? "Tamara" : "Tabby";
        // Active installment accounts are loaded first and matched by name in memory. The Arabic
        // match is an ordinal, case-sensitive Contains, while the English one ignores case.
        var acc = db.Accounts.Where(x => x.IsActive && x.Type == AccountType.Installment).ToList()
            .FirstOrDefault(x => x.Name.Contains(ar) || x.Name.Contains(en, StringComparison.OrdinalIgnoreCase));
        if (acc != null) return acc.Id;
        // With no match, an account is created under the current UI language's name and saved at
        // once, so the returned Id is real.
        acc = new Account
        {
            Name = Localization.L.IsEnglish ? en : ar,
            Type = AccountType.Installment,
            SortOrder = 60,
            CreatedAt = DateTime.Now,
        };
        db.Accounts.Add(acc);
        db.SaveChanges();
        return acc.Id;
    }

    /// <summary>أول فتح بعد إضافة الموديول: بنعمل الخزنة والحساب البنكى بزيرو تلقائياً.</summary>
    public static void EnsureDefaults(AppDbContext db)
    {
        // Runs only when the Accounts table is completely empty, so an account deleted later is
        // never recreated.
        if (db.Accounts.Any()) return;
        db.Accounts.Add(new Account { Name = Localization.L.T("الخزنة"), Type = AccountType.Cash, SortOrder = 0, CreatedAt = DateTime.Now });
        db.Accounts.Add(new Account { Name = Localization.L.T("الحساب البنكي"), Type = AccountType.Bank, SortOrder = 50, CreatedAt = DateTime.Now });
        db.SaveChanges();
    }

    /// <summary>كل الحسابات بأرصدتها — للشاشة والتقرير.</summary>
    public static List<AccountSummary> GetSummaries(bool includeInactive = true)
    {
        using var db = Db.Create();
        EnsureDefaults(db);
        // Balances covers every account, so the fallback to OpeningBalance below only applies if
        // an account appears between the two queries.
        var sums = Balances(db);
        // Active accounts are listed first, then by SortOrder and Id. Inactive ones are dropped
        // only when includeInactive is false.
        return db.Accounts.AsNoTracking().ToList()
            .Where(a => includeInactive || a.IsActive)
            .OrderByDescending(a => a.IsActive).ThenBy(a => a.SortOrder).ThenBy(a => a.Id)
            .Select(a => new AccountSummary(a, sums.TryGetValue(a.Id, out var b) ? b : a.OpeningBalance)).ToList();
    }

    /// <summary>الحسابات اللى تتخار منها فى الفواتير والدفع (النشطة بس، الخزنة الأول).</summary>
    public static List<Account> GetActive()
    {
        using var db = Db.Create();
        EnsureDefaults(db);
        // SortOrder is ascending, so the cash account EnsureDefaults creates with SortOrder 0
        // comes before the bank account at 50.
        return db.Accounts.AsNoTracking().Where(a => a.IsActive).OrderBy(a => a.SortOrder).ThenBy(a => a.Id).ToList();
    }

    /// <summary>رصيد كل الحسابات مرة واحدة (الافتتاحى + مجموع الحركات).</summary>
    public static Dictionary<int, decimal> Balances(AppDbContext db)
    {
        // All moves are loaded and summed client-side per AccountId. Example: moves of +100 and
        // -30 on account 3 with opening balance 50 give 120.
        var moves = db.AccountMoves.AsNoTracking().Select(m => new { m.AccountId, m.Amount }).ToList()
            .GroupBy(m => m.AccountId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        // An account with no moves keeps its opening balance, because a missing key adds 0.
        return db.Accounts.AsNoTracking().ToList()
            .ToDictionary(a => a.Id, a => a.OpeningBalance + (moves.TryGetValue(a.Id, out var s) ? s : 0));
    }

    /// <summary>رصيد حساب واحد — الميزان.</summary>
    public static decimal Balance(int accountId)
    {
        using var db = Db.Create();
        // An unknown account id yields 0 rather than an error.
        return Balances(db).TryGetValue(accountId, out var b) ? b : 0;
    }

    /// <summary>الحساب الافتراضى لطريقة الدفع: المحفوظ فى الإعدادات لو متاح، وإلا النشط من النوع المناسب.</summary>
    public static int? Default(AppDbContext db, PaymentMethod method)
    {
        EnsureDefaults(db);
        // The saved setting wins only if it parses as an int and points to an active account. The
        // empty string that SetDefault stores for null fails the parse and drops through to the
        // fallbacks.
        if (int.TryParse(AppSettings.Get(DefaultKey(method), ""), out var id)
            && db.Accounts.Any(a => a.Id == id && a.IsActive)) return id;
        // The two installment methods never fall through to the type search. They always resolve
        // to a matching installment account, created if needed.
        if (method == PaymentMethod.Tamara || method == PaymentMethod.Tabby)
            return InstallmentAccount(db, method);
        // The `_` arm covers Transfer, trying a Wallet account first and then a Bank account.
        var types = method switch
        {
            PaymentMethod.Cash => new[] { AccountType.Cash },
            PaymentMethod.Card => new[] { AccountType.Bank },
            _ => new[] { AccountType.Wallet, AccountType.Bank },
        };
        foreach (var t in types)
        {
            var acc = db.Accounts.Where(x => x.IsActive && x.Type == t).OrderBy(x => x.SortOrder).ThenBy(x => x.Id).FirstOrDefault();
            if (acc != null) return acc.Id;
        }
        // Last resort is any active account by SortOrder. With no active accounts at all the
        // result is null, and callers such as PostInvoice then skip the move.
        return db.Accounts.Where(x => x.IsActive).OrderBy(x => x.SortOrder).Select(x => (int?)x.Id).FirstOrDefault();
    }

    public static int? Default(PaymentMethod method)
    {
        // Convenience overload that owns a short-lived context. Default may still save here when
        // it creates an installment account.
        using var db = Db.Create();
        return Default(db, method);
    }

    public static void SetDefault(PaymentMethod method, int? accountId)
        => AppSettings.Set(DefaultKey(method), accountId?.ToString() ?? "");

    /// <summary>الحساب اللى هيستخدم فى الفاتورة: المختار طالما هو موجود ونشط، وإلا الافتراضى.</summary>
    public static int? Pick(AppDbContext db, int? requested, PaymentMethod method)
    {
        // Only a positive id counts as an explicit choice. Null, zero or negative falls back to
        // Default.
        if (requested is > 0)
        {
            var acc = db.Accounts.FirstOrDefault(x => x.Id == requested.Value);
            // An explicit but missing or inactive account throws rather than silently switching to
            // the default, so the caller learns the choice was rejected.
            if (acc == null || !acc.IsActive)
                throw new InvalidOperationException(Localization.L.T("الحساب المختار مش موجود أو موقوف"));
            return acc.Id;
        }
        return Default(db, method);
    }

    /// <summary>قيد حركة — حركة بصفر المبالغ بنرجعها null عشان حساب مايتلوثش بصفور.</summary>
    public static AccountMove Move(AppDbContext db, int accountId, decimal amount, string kind,
        string refType, int? refId, string? notes, DateTime? at = null)
    {
        // Rounding happens before the zero check, so 0.004 becomes 0 and no move is recorded.
        // decimal Math.Round uses banker's rounding, so 10.005 becomes 10.00.
        amount = Math.Round(amount, 2);
        // Callers that read the returned move must handle the null that a zero amount produces.
        if (amount == 0) return null!;
        // Notes are trimmed and cut to 300 characters. The user name and current shift id are
        // stamped from session state at the moment of posting.
        var m = new AccountMove
        {
            AccountId = accountId,
            Amount = amount,
            Kind = kind,
            RefType = refType,
            RefId = refId,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()[..Math.Min(notes.Trim().Length, 300)],
            CreatedAt = at ?? DateTime.Now,
            UserName = Session.UserName,
            ShiftId = Shifts.CurrentId(db),
        };
        // Only added to the context; nothing is saved until the caller calls SaveChanges.
        db.AccountMoves.Add(m);
        return m;
    }

    /// <summary>يلغى كل حركة على مرجع معين (قيد عكسي بدل ما ناخدها من السجل).</summary>
    public static void Reverse(AppDbContext db, string refType, int refId, string notes)
    {
        // Moves for the reference are netted per account, so earlier voids are counted. Example:
        // +100 then a -30 void leaves net 70, and -70 is posted.
        var moves = db.AccountMoves.Where(m => m.RefType == refType && m.RefId == refId).ToList()
            .GroupBy(m => m.AccountId)
            .Select(g => (account: g.Key, net: g.Sum(x => x.Amount))).ToList();
        // A second Reverse on the same reference finds every net at 0 and posts nothing, so
        // repeating it is harmless.
        foreach (var (account, net) in moves)
            if (net != 0) Move(db, account, -net, "void", refType, refId, notes);
    }

    /// <summary>حركات الفاتورة زى ما هى: كل طريقة دفع على حسابها.</summary>
    public static void PostInvoice(AppDbContext db, Invoice invoice, int? cashAccount, int? cardAccount, int? transferAccount,
                                   int? tamaraAccount = null, int? tabbyAccount = null)
    {
        // Any invoice type other than the three named arms is recorded as purchase_return.
        var kind = invoice.Type switch
        {
            InvoiceType.Sale => "sale",
            InvoiceType.SaleReturn => "sale_return",
            InvoiceType.Purchase => "purchase",
            _ => "purchase_return",
        };
        // Each payment portion is posted separately to its own account with the amount as stored
        // on the invoice, and the invoice number becomes the note.
        foreach (var (paid, method, acc) in new[]
        {
            (invoice.PaidCash, PaymentMethod.Cash, cashAccount),
            (invoice.PaidCard, PaymentMethod.Card, cardAccount),
            (invoice.PaidTransfer, PaymentMethod.Transfer, transferAccount),
            (invoice.PaidTamara, PaymentMethod.Tamara, tamaraAccount),
            (invoice.PaidTabby, PaymentMethod.Tabby, tabbyAccount),
        })
        {
            // Unused payment methods are skipped before Pick, so an invalid account chosen for an
            // unpaid method raises no error.
            if (paid == 0) continue;
            // Pick throws for an explicitly chosen inactive account, which aborts posting of the
            // portions after it.
            var target = Pick(db, acc, method);
            if (target != null) Move(db, target.Value, paid, kind, "invoice", invoice.Id, invoice.Number);
        }
    }

    /// <summary>تحويل بين حسابين — حركة خروج وحركة دخول مربوطتين ببعض.</summary>
    public static void Transfer(int from, int to, decimal amount, string? notes)
    {
        if (from == to) throw new InvalidOperationException(Localization.L.T("اختار حسابين مختلفين"));
        if (amount <= 0) throw new InvalidOperationException(Localization.L.T("اكتب مبلغ التحويل"));
        using var db = Db.Create();
        // The balance check, both moves and their linking commit together or not at all.
        using var tx = db.Database.BeginTransaction();
        var src = db.Accounts.FirstOrDefault(x => x.Id == from && x.IsActive)
            ?? throw new InvalidOperationException(Localization.L.T("الحساب المختار مش موجود أو موقوف"));
        var dst = db.Accounts.FirstOrDefault(x => x.Id == to && x.IsActive)
            ?? throw new InvalidOperationException(Localization.L.T("الحساب المختار مش موجود أو موقوف"));
        // The balance is computed from saved data inside the transaction. The check is skipped
        // entirely when the AccAllowNegative setting is on.
        var balance = Balances(db)[from];
        if (!AppSettings.GetBool("AccAllowNegative") && balance - amount < 0)
            throw new InvalidOperationException(Localization.L.F("رصيد «{0}» مش كفاية ({1:N2})", src.Name, balance));
        var note = string.IsNullOrWhiteSpace(notes) ? "" : " — " + notes.Trim();
        var outMove = Move(db, src.Id, -amount, "transfer_out", "transfer", null, Localization.L.F("إلى {0}", dst.Name) + note);
        var inMove = Move(db, dst.Id, amount, "transfer_in", "transfer", null, Localization.L.F("من {0}", src.Name) + note);
        // The first save assigns database Ids to both moves, which the cross-links below need.
        db.SaveChanges();
        // Each side stores the other's Id, tying the outgoing and incoming moves into one pair.
        outMove.TransferId = inMove.Id;
        inMove.TransferId = outMove.Id;
        AuditService.Add(db, Localization.L.T("تحويل بين الحسابات"), $"{src.Name} ← {dst.Name} — {amount:N2}");
        // The second save persists the links together with the audit entry before the commit.
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>سحب أو إيداع نقدى على حساب (رصيد افتتاحى، مسحوبات صاحب الشركة، إيداع من البنك…).</summary>
    public static void CashMove(int accountId, bool withdraw, decimal amount, string notes)
    {
        // A positive amount and a non-blank note are both required for deposits and withdrawals
        // alike.
        if (amount <= 0) throw new InvalidOperationException(Localization.L.T("المبلغ يجب أن يكون أكبر من صفر"));
        if (string.IsNullOrWhiteSpace(notes)) throw new InvalidOperationException(Localization.L.T("اكتب البيان (مثلاً: رأس مال، مسحوبات شخصية، إيداع من البنك)"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var acc = db.Accounts.FirstOrDefault(x => x.Id == accountId && x.IsActive)
            ?? throw new InvalidOperationException(Localization.L.T("الحساب المختار مش موجود أو موقوف"));
        var balance = Balances(db)[accountId];
        // Only withdrawals are checked against the balance, and only when negative balances are
        // not allowed.
        if (withdraw && !AppSettings.GetBool("AccAllowNegative") && balance - amount < 0)
            throw new InvalidOperationException(Localization.L.F("رصيد «{0}» مش كفاية ({1:N2})", acc.Name, balance));
        // The move carries no reference type or id, so Reverse cannot target it.
        Move(db, acc.Id, withdraw ? -amount : amount, withdraw ? "withdraw" : "deposit", null, null, notes);
        AuditService.Add(db, withdraw ? Localization.L.T("سحب من حساب") : Localization.L.T("إيداع في حساب"),
            $"{acc.Name} — {amount:N2} — {notes}");
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>إضافة حساب أو تعديله.</summary>
    public static Account Save(Account input)
    {
        if (string.IsNullOrWhiteSpace(input.Name)) throw new InvalidOperationException(Localization.L.T("اكتب اسم الحساب"));
        using var db = Db.Create();
        // An Id above zero must exist or First throws. Otherwise a fresh account is created with
        // the current time.
        var acc = input.Id > 0 ? db.Accounts.First(x => x.Id == input.Id) : new Account { CreatedAt = DateTime.Now };
        acc.Name = input.Name.Trim();
        acc.Type = input.Type;
        acc.Number = string.IsNullOrWhiteSpace(input.Number) ? null : input.Number.Trim();
        // The opening balance is rounded to two places like move amounts, so sums stay consistent.
        acc.OpeningBalance = Math.Round(input.OpeningBalance, 2);
        acc.IsActive = input.IsActive;
        acc.SortOrder = input.SortOrder;
        acc.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();
        if (acc.Id == 0) db.Accounts.Add(acc);
        // The audit entry is added before the single SaveChanges, so the account and its log entry
        // are stored together.
        AuditService.Add(db, input.Id > 0 ? Localization.L.T("تعديل حساب") : Localization.L.T("إضافة حساب"),
            $"{acc.Name} — {acc.TypeName} — {Localization.L.T("رصيد افتتاحي")} {acc.OpeningBalance:N2}");
        db.SaveChanges();
        return acc;
    }

    /// <summary>حذف حساب — مينفعش لو عليه حركات.</summary>
    public static void Delete(int id)
    {
        using var db = Db.Create();
        // Deletion is refused once any move references the account, which keeps every recorded
        // move tied to an existing account.
        if (db.AccountMoves.Any(m => m.AccountId == id))
            throw new InvalidOperationException(Localization.L.T("الحساب عليه حركات — أوقفه بدل الحذف"));
        var acc = db.Accounts.First(x => x.Id == id);
        db.Accounts.Remove(acc);
        AuditService.Add(db, Localization.L.T("حذف حساب"), acc.Name);
        db.SaveChanges();
    }

    /// <summary>كشف حساب: الرصيد الافتتاحى من قبل الفترة + الحركات داخلها ورصيد جارى كل سطر.</summary>
    public static (decimal opening, List<AccountStatementRow> rows) Statement(int accountId, DateTime from, DateTime to)
    {
        using var db = Db.Create();
        var acc = db.Accounts.AsNoTracking().First(a => a.Id == accountId);
        var moves = db.AccountMoves.AsNoTracking().Where(m => m.AccountId == accountId).ToList();
        // The period runs from the start of the from-day up to but excluding midnight after the
        // to-day. Passing the same day for both covers that whole day.
        var start = from.Date;
        var end = to.Date.AddDays(1);
        // The opening balance for the statement is the account's opening balance plus every move
        // dated before the period.
        var opening = acc.OpeningBalance + moves.Where(m => m.CreatedAt < start).Sum(m => m.Amount);
        var running = opening;
        var rows = new List<AccountStatementRow>();
        // Ordering by time and then Id keeps the running balance stable when two moves share a
        // timestamp.
        foreach (var m in moves.Where(m => m.CreatedAt >= start && m.CreatedAt < end).OrderBy(m => m.CreatedAt).ThenBy(m => m.Id))
        {
            running += m.Amount;
            // Positive amounts fill the incoming column and negative amounts fill the outgoing
            // column as positive numbers. Example: -40 shows 0 incoming, 40 outgoing, and the
            // running balance drops by 40.
            rows.Add(new AccountStatementRow(m.CreatedAt, m.Notes ?? "", KindName(m.Kind),
                m.Amount > 0 ? m.Amount : 0, m.Amount < 0 ? -m.Amount : 0, running, m.UserName, m.RefType, m.RefId));
        }
        return (opening, rows);
    }

    /// <summary>ملخص الفترة لكل الحسابات + تفصيل حسب نوع الحركة (لشاشة التقرير).</summary>
    public static (List<AccountPeriodRow> accounts, List<(string kind, decimal net, int count)> kinds) Report(DateTime from, DateTime to)
    {
        using var db = Db.Create();
        var start = from.Date;
        var end = to.Date.AddDays(1);
        // All moves are loaded once and filtered per account in memory, and inactive accounts are
        // included.
        var moves = db.AccountMoves.AsNoTracking().ToList();
        var accounts = db.Accounts.AsNoTracking().OrderBy(a => a.SortOrder).ThenBy(a => a.Id).ToList()
            .Select(a =>
            {
                var mine = moves.Where(m => m.AccountId == a.Id).ToList();
                var opening = a.OpeningBalance + mine.Where(m => m.CreatedAt < start).Sum(m => m.Amount);
                var period = mine.Where(m => m.CreatedAt >= start && m.CreatedAt < end).ToList();
                var inn = period.Where(m => m.Amount > 0).Sum(m => m.Amount);
                var @out = -period.Where(m => m.Amount < 0).Sum(m => m.Amount);
                // The closing balance is opening plus incoming minus outgoing. Example: opening
                // 200, incoming 50, outgoing 30 gives 220.
                return new AccountPeriodRow(a.Name, a.TypeName, opening, inn, @out, opening + inn - @out);
            }).ToList();
        // The per-kind summary covers every account in the period and is sorted by net amount,
        // largest first.
        var kinds = moves.Where(m => m.CreatedAt >= start && m.CreatedAt < end).GroupBy(m => m.Kind)
            .Select(g => (kind: KindName(g.Key), net: g.Sum(x => x.Amount), count: g.Count()))
            .OrderByDescending(x => x.net).ToList();
        return (accounts, kinds);
    }
}
