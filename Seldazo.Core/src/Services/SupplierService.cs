/*
 * Keeps supplier records and their money accounts, where a balance is never stored on the supplier
 * but is summed from its SupplierMove rows each time it is read. Each public method opens its own
 * context through Db.Create. Move and Reverse instead take the caller's context and only add
 * entries, so the caller must call SaveChanges. GetSummaries, Balance and Statement all read those
 * same move rows, so a posted move shows up in every view. Save, Delete, Pay and Adjust also write
 * an audit entry in the same save as their change.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

// ====== Supplier accounts ==================================================
// Amount-only supplier balances kept as movements (SupplierMove): "opening", "invoice",
// "return", "payment" (money the shop sends to the supplier, minus), "receipt" (money handed
// back by the supplier, plus), "adjust" and "void". Move posts nothing for 0, Reverse cancels
// with an opposite entry (never an edit), and Pay posts the supplier movement together with
// its account line in one transaction.
public static class SupplierService {
    /// <summary>
    /// Returns the localized label for a stored kind code; a code not listed is shown as the raw
    /// code itself.
    /// </summary>
    public static string KindName(string kind) => kind switch {
        "opening" => L.T("رصيد افتتاحي"),
        "invoice" => L.T("فاتورة شراء آجل"),
        "return" => L.T("مرتجع مشتريات"),
        "payment" => L.T("دفعة للمورد"),
        "receipt" => L.T("استلام من المورد"),
        "adjust" => L.T("تسوية"),
        "void" => L.T("إلغاء (قيد عكسي)"),
        _ => kind
    };

    /// <summary>
    /// Zero gets the settled label. Any other balance shows its absolute value under one of two
    /// labels picked by sign, so -150.5 is shown as 150.50 under the negative-side label.
    /// </summary>
    public static string BalanceText(decimal b) =>
        b == 0 ? L.T("خالص") : b > 0 ? L.F("علينا {0:N2}", b) : L.F("لينا {0:N2}", -b);

    /// <summary>
    /// The search text is trimmed and matched against name, phone or address, with null phone and
    /// address skipped. The result puts active suppliers first, then sorts by name.
    /// </summary>
    public static List<SupplierSummary> GetSummaries(string? search, bool includeInactive = true) {
        using var db = Db.Create();
        var q = db.Suppliers.AsNoTracking().AsQueryable();
        if (!includeInactive) q = q.Where(s => s.IsActive);
        if (!string.IsNullOrWhiteSpace(search)) {
            var s = search.Trim();
            q = q.Where(x => x.Name.Contains(s) || (x.Phone != null && x.Phone.Contains(s)) || (x.Address != null && x.Address.Contains(s)));
        }
        // Only active purchase invoices with a supplier are counted. Their rows are pulled once
        // and grouped in memory by SupplierId.
        var list = q.ToList();
        // Active purchase invoices once for the counts and totals, balances from the supplier moves.
        var stats = db.Invoices.AsNoTracking()
            .Where(i => i.SupplierId != null && i.Type == InvoiceType.Purchase && i.Status == InvoiceStatus.Active)
            .Select(i => new { i.SupplierId, i.NetTotal, i.CreatedAt })
            .ToList().GroupBy(i => i.SupplierId!.Value)
            .ToDictionary(g => g.Key, g => (Count: g.Count(), Purchases: g.Sum(x => x.NetTotal), LastAt: g.Max(x => x.CreatedAt)));
        // Holds the balances of all suppliers from a single pass over every move; a supplier with
        // no moves is absent here and gets 0 below.
        var bal = Balances(db);
        return list
            .Select(x => {
                // A supplier with no active purchase invoice gets a count of 0, purchases of 0 and
                // no last date.
                var (count, purchases, lastAt) = stats.TryGetValue(x.Id, out var v) ? (v.Count, v.Purchases, (DateTime?)v.LastAt) : (0, 0m, null);
                return new SupplierSummary(x, count, purchases, lastAt, bal.TryGetValue(x.Id, out var b) ? b : 0m);
            })
            .OrderByDescending(x => x.Supplier.IsActive).ThenBy(x => x.Supplier.Name).ToList();
    }

    // A supplier's balance — query-time sum of its moves.
    public static Dictionary<int, decimal> Balances(AppDbContext db) =>
        db.SupplierMoves.AsNoTracking().Select(m => new { m.SupplierId, m.Money }).ToList()
          .GroupBy(m => m.SupplierId).ToDictionary(g => g.Key, g => g.Sum(m => m.Money));

    /// <summary>
    /// Computes every supplier's balance and then picks one; an id with no moves returns 0.
    /// </summary>
    public static decimal Balance(int supplierId) {
        using var db = Db.Create();
        return Balances(db).TryGetValue(supplierId, out var b) ? b : 0m;
    }

    public static List<Supplier> GetActive() {
        using var db = Db.Create();
        return db.Suppliers.AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.Name).ToList();
    }

    // Posts an opening balance once per supplier; false when the amount is 0 or one exists already.
    public static bool SetOpening(int supplierId, decimal amount) {
        if (amount == 0) return false;
        using var db = Db.Create();
        // Any existing opening move blocks a new one, even if it was later offset by an adjust, so
        // the opening can be posted only once per supplier.
        if (db.SupplierMoves.Any(m => m.SupplierId == supplierId && m.Kind == "opening")) return false;
        Move(db, supplierId, amount, "opening", null, null, null, L.T("رصيد افتتاحي"));
        db.SaveChanges();
        return true;
    }

    /// <summary>
    /// An input Id of 0 creates a new supplier; any other Id updates that supplier and throws if it
    /// does not exist. Either the suppliers permission or the purchases permission is enough.
    /// </summary>
    public static Supplier Save(Supplier input, decimal openingBalance = 0m) {
        if (!Session.Can(Perm.SuppliersManage) && !Session.Can(Perm.PurchasesManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية الموردين"));
        var name = input.Name.Trim();
        if (name == "") throw new InvalidOperationException(L.T("اكتب اسم المورد"));
        using var db = Db.Create();
        var lower = name.ToLower();
        // Loads every supplier and compares trimmed, lowercased names in memory, skipping the
        // record being edited, so " Nour " clashes with an existing "nour".
        if (db.Suppliers.ToList().Any(s => s.Id != input.Id && s.Name.Trim().ToLower() == lower))
            throw new InvalidOperationException(L.T("فيه مورد بنفس الاسم"));
        var sup = input.Id != 0 ? db.Suppliers.First(x => x.Id == input.Id) : new Supplier { CreatedAt = DateTime.Now };
        if (input.Id == 0) db.Suppliers.Add(sup);
        sup.Name = name;
        sup.Phone = string.IsNullOrWhiteSpace(input.Phone) ? null : input.Phone.Trim();
        sup.Address = string.IsNullOrWhiteSpace(input.Address) ? null : input.Address.Trim();
        sup.TaxId = string.IsNullOrWhiteSpace(input.TaxId) ? null : input.TaxId.Trim();
        sup.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();
        sup.IsActive = input.IsActive;
        AuditService.Add(db, input.Id == 0 ? L.T("إضافة مورد") : L.T("تعديل مورد"), name, null);
        // This first save assigns the new supplier its generated Id, which the opening move below
        // needs. openingBalance is used only when creating.
        db.SaveChanges();
        if (input.Id == 0 && openingBalance != 0) {
            Move(db, sup.Id, openingBalance, "opening", null, null, null, L.T("رصيد افتتاحي"));
            db.SaveChanges();
        }
        return sup;
    }

    // Suppliers with invoices or account moves can only be deactivated; their products are unlinked.
    public static void Delete(int id) {
        using var db = Db.Create();
        var sup = db.Suppliers.First(x => x.Id == id);
        // Any invoice linked to the supplier blocks deletion, whatever its type or status.
        if (db.Invoices.Any(i => i.SupplierId == id))
            throw new InvalidOperationException(L.T("المورد ده عليه فواتير — أوقفه بدل ما تمسحه عشان السجل يفضل كامل"));
        if (db.SupplierMoves.Any(m => m.SupplierId == id))
            throw new InvalidOperationException(L.T("المورد ده عليه حركات في حسابه — أوقفه بدل ما تمسحه"));
        // Products are unlinked in the same SaveChanges as the removal, so they stay in place with
        // no supplier reference left.
        foreach (var product in db.Products.Where(p => p.SupplierId == id)) product.SupplierId = null;
        db.Suppliers.Remove(sup);
        AuditService.Add(db, L.T("حذف مورد"), sup.Name, null);
        db.SaveChanges();
    }

    // Adds one move to the context (no save); nothing is posted for a zero amount.
    internal static SupplierMove? Move(AppDbContext db, int supplierId, decimal money, string kind, int? accountId, string? refType, int? refId, string? notes) {
        // The amount is rounded before the zero test, so 0.004 posts nothing. Math.Round defaults
        // to rounding half to even, so 0.005 also becomes 0.00 while 0.015 becomes 0.02.
        money = Math.Round(money, 2);
        if (money == 0) return null;
        var move = new SupplierMove {
            SupplierId = supplierId,
            CreatedAt = DateTime.Now,
            Kind = kind,
            Money = money,
            AccountId = accountId,
            RefType = refType,
            RefId = refId,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            UserName = Session.UserName
        };
        db.SupplierMoves.Add(move);
        return move;
    }

    // Cancels whatever a document posted with an opposite "void" entry per supplier.
    internal static void Reverse(AppDbContext db, string refType, int refId, string? notes) {
        // Earlier void entries are left out of the sum, so only what the document itself posted is
        // offset, grouped per supplier.
        foreach (var g in db.SupplierMoves.Where(m => m.RefType == refType && m.RefId == refId && m.Kind != "void").ToList().GroupBy(m => m.SupplierId)) {
            // For example, +1000 and -200 posted for one document sum to 800, so a void of -800 is
            // added; a document that nets to 0 gets no entry.
            var sum = g.Sum(x => x.Money);
            if (sum != 0) Move(db, g.Key, -sum, "void", null, refType, refId, notes);
        }
    }

    /// <summary>
    /// With receive set, the supplier balance and the account both go up by the amount; otherwise
    /// both go down.
    /// </summary>
    public static void Pay(int supplierId, decimal amount, bool receive, PaymentMethod method, int? accountId, string? notes) {
        if (!Session.Can(Perm.SuppliersManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية الموردين"));
        if (amount <= 0) throw new InvalidOperationException(L.T("المبلغ يجب أن يكون أكبر من صفر"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var sup = db.Suppliers.First(x => x.Id == supplierId);
        // Pick resolves the account from the given id or the payment method; when it yields none,
        // no account line is written.
        var acc = AccountService.Pick(db, accountId, method);
        // The overdraft check applies only to outgoing payments and only when the setting forbids
        // negative balances. For example, an account holding 300 paying 500 throws and reports
        // 300.
        if (!receive && acc is int payFrom && !AppSettings.GetBool("AccAllowNegative", false)) {
            var accBal = AccountService.Balances(db)[payFrom];
            if (accBal - amount < 0)
                throw new InvalidOperationException(L.F("رصيد الحساب مش كفاية ({0:N2})", accBal));
        }
        var text = (receive ? L.F("استلام من {0}", sup.Name) : L.F("دفعة لـ {0}", sup.Name))
            + (string.IsNullOrWhiteSpace(notes) ? "" : " — " + notes.Trim());
        // Payments are stored negative and receipts positive, with the resolved account id kept on
        // the move.
        var move = Move(db, sup.Id, receive ? amount : -amount, receive ? "receipt" : "payment", acc, null, null, notes)!;
        // Saving here gives the move its Id, so the move can point to itself as RefType "supplier"
        // and the account line can refer to it. Both are saved inside the open transaction and
        // commit together.
        db.SaveChanges();
        move.RefType = "supplier";
        move.RefId = move.Id;
        if (acc is int accId)
            AccountService.Move(db, accId, receive ? amount : -amount, "supplier", "supplier", move.Id, text, null);
        AuditService.Add(db, receive ? L.T("استلام من مورد") : L.T("دفعة لمورد"), $"{sup.Name} — {amount:N2}", null);
        db.SaveChanges();
        tx.Commit();
    }

    public static void Adjust(int supplierId, decimal money, string? notes) {
        if (!Session.Can(Perm.SuppliersManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية الموردين"));
        // The sign of money is used as given, so an adjust can raise or lower the balance, and a
        // reason is required.
        if (money == 0) throw new InvalidOperationException(L.T("اكتب المبلغ"));
        if (string.IsNullOrWhiteSpace(notes)) throw new InvalidOperationException(L.T("اكتب السبب"));
        using var db = Db.Create();
        var sup = db.Suppliers.First(x => x.Id == supplierId);
        Move(db, sup.Id, money, "adjust", null, null, null, notes);
        AuditService.Add(db, L.T("تسوية حساب مورد"), $"{sup.Name} — {money:N2} — {notes}", null);
        db.SaveChanges();
    }

    // Opening balance before the period, then every move in it with the running balance.
    public static (decimal, List<SupplierStatementRow>) Statement(int supplierId, DateTime from, DateTime to) {
        using var db = Db.Create();
        var moves = db.SupplierMoves.AsNoTracking().Where(m => m.SupplierId == supplierId).ToList();
        // The period runs from midnight of from up to midnight after to, so every move on the to
        // day is included.
        var start = from.Date;
        var end = to.Date.AddDays(1);
        // Moves before the period are summed into the opening balance, which seeds the running
        // total.
        var opening = moves.Where(m => m.CreatedAt < start).Sum(m => m.Money);
        var running = opening;
        var rows = new List<SupplierStatementRow>();
        // Sorting by time and then Id keeps moves with equal timestamps in the order they were
        // posted.
        foreach (var m in moves.Where(m => m.CreatedAt >= start && m.CreatedAt < end).OrderBy(m => m.CreatedAt).ThenBy(m => m.Id)) {
            running += m.Money;
            // A negative amount goes to the first amount column as a positive value and a positive
            // amount goes to the second. For example, a -250 payment shows 250 and 0.
            rows.Add(new SupplierStatementRow(m.CreatedAt, KindName(m.Kind), m.Notes ?? "",
                m.Money < 0 ? -m.Money : 0m, m.Money > 0 ? m.Money : 0m, running, m.UserName, m.RefType, m.RefId));
        }
        return (opening, rows);
    }

    // The supplier's latest 500 invoices with their lines.
    public static List<Invoice> Invoices(int supplierId) {
        using var db = Db.Create();
        // The highest Ids are taken as the latest 500. AsSplitQuery loads the lines in a separate
        // query instead of one joined result.
        return db.Invoices.AsNoTracking().Include(i => i.Lines)
            .Where(i => i.SupplierId == supplierId)
            .OrderByDescending(i => i.Id).Take(500)
            .AsSplitQuery().ToList();
    }
}
