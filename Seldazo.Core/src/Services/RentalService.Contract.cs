/*
 * Creates rental contracts and manages units: it builds the rent schedule, turns it into numbered
 * bills, rejects overlapping active contracts on a unit, and recomputes each unit's status from
 * its contracts and maintenance. Create is the main path: find or create the tenant, work out the
 * period and end date, check for overlap, save the contract, generate bills with Schedule and
 * MakeBills, then optionally collect a deposit and invoice the first bill before calling Sync. The
 * listing methods Units, Contracts and Bills read rows untracked and fill in names from bulk
 * dictionary lookups rather than one query per row.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;
using static Seldazo.Core.Localization.L;

namespace Seldazo.Core.Services;

public static partial class RentalService
{
    /// <summary>بيانات عقد جديد زي ما بتيجي من الشاشة.</summary>
    public sealed class NewContract
    {
        public int UnitId { get; set; }
        /// <summary>
        /// When this is null or matches no customer, the tenant is found or created from name and
        /// phone.
        /// </summary>
        public int? CustomerId { get; set; }
        public string CustomerName { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public string? NationalId { get; set; }
        public DateTime StartDate { get; set; } = DateTime.Today;
        /// <summary>
        /// When null, Count periods counted from StartDate decide the end date.
        /// </summary>
        public DateTime? EndDate { get; set; }
        public int Count { get; set; } = 12;
        /// <summary>
        /// Null or unknown values fall back to the unit's rate period.
        /// </summary>
        public string? Period { get; set; }
        public decimal? Rent { get; set; }
        public decimal? Deposit { get; set; }
        /// <summary>
        /// Any value other than upfront is treated as periodic.
        /// </summary>
        public string Billing { get; set; } = "periodic";
        public string? CheckinNotes { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Collected as a deposit right after creation when above zero.
        /// </summary>
        public decimal DepositPaid { get; set; }
        /// <summary>
        /// When set, even to 0, the first bill is invoiced with this as the paid amount.
        /// </summary>
        public decimal? FirstPaid { get; set; }
        public PaymentMethod Method { get; set; }
        public int? AccountId { get; set; }
    }

    /// <summary>توزيع الإيجار على المدة: آخر فترة بتتحسب بالنسبة لو العقد خلص في نصها.</summary>
    public static List<(DateTime From, DateTime To, DateTime Due, decimal Amount)> Schedule(
        DateTime start, DateTime end, string period, decimal rent, string billing)
    {
        var list = new List<(DateTime, DateTime, DateTime, decimal)>();
        // Each period boundary is computed from the original start with i + 1 periods, not by
        // stepping from the previous boundary, so a start on the 31st keeps landing on month ends
        // instead of drifting after a short month.
        var from = start.Date; var full = 0m; var i = 0;
        // Stops once the next period would start past the end day, or after 1500 periods.
        while (from <= end.Date && i < 1500)
        {
            var next = Add(start, period, i + 1); var pTo = next.AddDays(-1);
            var to = pTo < end.Date ? pTo : end.Date;
            // A full period bills the whole rent; one cut short by the end day is prorated by
            // inclusive days. Monthly rent 3000 with a 30-day last period cut to 12 days gives
            // 3000 × 12 / 30 = 1200.
            var amt = to == pTo ? rent : rent * Days(from, to) / Days(from, pTo);
            // Each bill falls due on its first day; full collects the unrounded amounts for the
            // upfront total.
            list.Add((from, to, from, PricingEngine.Money(amt))); full += amt;
            from = next; i++;
        }
        // Upfront billing collapses everything into one bill for the whole term, due on the start
        // day and rounded once; an empty schedule stays empty.
        return billing == "upfront" && list.Count > 0 ? [(start.Date, end.Date, start.Date, PricingEngine.Money(full))] : list;
    }

    public static RentUnit Unit(int id)
    {
        using var db = Db.Create();
        // Untracked read; throws when the unit does not exist.
        return db.RentUnits.AsNoTracking().FirstOrDefault(u => u.Id == id) ?? throw new InvalidOperationException(T("الوحدة غير موجودة"));
    }

    // ---------- الوحدات ----------

    public static List<RentUnitRow> Units(string? status = null, string? search = null, string? kind = null)
    {
        using var db = Db.Create();
        var q = db.RentUnits.AsNoTracking().AsQueryable();
        // Status and kind filter in the database; the text search below runs in memory after
        // loading.
        if (!string.IsNullOrEmpty(status)) q = q.Where(u => u.Status == status);
        if (!string.IsNullOrEmpty(kind)) q = q.Where(u => u.Kind == kind);
        var list = q.ToList();
        if (!string.IsNullOrWhiteSpace(search))
        {
            var t = search.Trim();
            bool Has(string? v) => (v ?? "").Contains(t, StringComparison.OrdinalIgnoreCase);
            // Case-insensitive match on name, code or location.
            list = list.Where(u => Has(u.Name) || Has(u.Code) || Has(u.Location)).ToList();
        }
        var actives = db.RentContracts.AsNoTracking().Where(c => c.Status == Active).ToList();
        // When a unit has more than one active contract, such as a current one and a future one,
        // the row shows the earliest-starting.
        var contracts = actives.GroupBy(c => c.UnitId).ToDictionary(g => g.Key, g => g.OrderBy(c => c.StartDate).First());
        var cids = contracts.Values.Select(c => c.CustomerId).Distinct().ToList();
        var names = db.Customers.AsNoTracking().Where(c => cids.Contains(c.Id)).ToDictionary(c => c.Id, c => c.Name);
        return list.OrderBy(u => u.Location).ThenBy(u => u.Code).ThenBy(u => u.Name)
            .Select(u => contracts.TryGetValue(u.Id, out var c) ? new RentUnitRow(u, c, names.GetValueOrDefault(c.CustomerId)) : new RentUnitRow(u))
            .ToList();
    }

    public static RentUnit SaveUnit(RentUnit input, bool? inactive = null)
    {
        Require();
        // Clean returns null for a blank name, so a whitespace-only name is refused.
        var name = Clean(input.Name, 120) ?? throw new InvalidOperationException(T("اكتب اسم الوحدة"));
        var code = Clean(input.Code, 40);
        using var db = Db.Create();
        // A code must be unique among other units; a blank code skips the check.
        if (code != null && db.RentUnits.Any(u => u.Code == code && u.Id != input.Id))
            throw new InvalidOperationException(F("الكود {0} مستخدم لوحدة تانية", code));
        // An Id of zero or less builds a new unit that starts as available.
        var u = input.Id <= 0
            ? new RentUnit { CreatedAt = DateTime.Now, Status = Available }
            : db.RentUnits.First(x => x.Id == input.Id);
        u.Code = code; u.Name = name;
        u.Kind = Kinds.Contains(input.Kind) ? input.Kind : "other";
        u.Location = Clean(input.Location, 200); u.Description = Clean(input.Description, 3000);
        u.Rate = PricingEngine.Money(Math.Max(0, input.Rate));
        u.RatePeriod = Periods.Contains(input.RatePeriod) ? input.RatePeriod : "month";
        u.Deposit = PricingEngine.Money(Math.Max(0, input.Deposit));
        u.Notes = Clean(input.Notes, 500); u.UpdatedAt = DateTime.Now;
        if (inactive != null)
        {
            if (u.Id > 0)
            {
                if (inactive == true && u.Status == Rented)
                    throw new InvalidOperationException(T("الوحدة مؤجرة — انهي العقد الأول"));
                // true deactivates unless the unit is rented; false turns an inactive unit back to
                // available and leaves other statuses alone; null leaves the status as it is. The
                // flag is ignored for new units.
                u.Status = inactive == true ? Inactive : (u.Status == Inactive ? Available : u.Status);
            }
        }
        // Only new units get an audit entry; edits are saved without one.
        if (input.Id == 0) { db.RentUnits.Add(u); AuditService.Add(db, T("إضافة وحدة إيجار"), name); }
        db.SaveChanges();
        // Sync then corrects the status from contracts and maintenance, except when the unit is
        // inactive.
        Sync(u.Id);
        return u;
    }

    /// <summary>يعيد حالة الوحدة على حسب الحقيقة: صيانة مفتوحة &gt; عقد ساري فعلاً &gt; عقد مستقبلي = محجوزة.</summary>
    public static void Sync(int unitId)
    {
        using var db = Db.Create();
        var u = db.RentUnits.FirstOrDefault(x => x.Id == unitId);
        // Inactive units are never changed here; only SaveUnit lifts that status.
        if (u == null || u.Status == Inactive) return;
        var today = DateTime.Today;
        var maint = db.RentMaints.Any(m => m.UnitId == unitId && m.BlocksUnit && (m.Status == "open" || m.Status == "progress"));
        var occupied = db.RentContracts.Any(c => c.UnitId == unitId && c.Status == Active && c.StartDate <= today);
        var booked = db.RentContracts.Any(c => c.UnitId == unitId && c.Status == Active);
        // Priority runs: blocking maintenance that is open or in progress, then an active contract
        // that has already started, then any active contract starting later, else available.
        var next = maint ? Maintenance : occupied ? Rented : booked ? Reserved : Available;
        // Saves only when the status actually changes.
        if (next == u.Status) return;
        u.Status = next; u.UpdatedAt = DateTime.Now;
        db.SaveChanges();
    }

    public static void SyncAll()
    {
        using var db = Db.Create();
        // Ids are collected first, and each unit is then synced in its own context.
        foreach (var id in db.RentUnits.Where(u => u.Status != Inactive).Select(u => u.Id).ToList()) Sync(id);
    }

    // ---------- العقود ----------

    public static RentContract Contract(int id)
    {
        using var db = Db.Create();
        return db.RentContracts.AsNoTracking().FirstOrDefault(c => c.Id == id) ?? throw new InvalidOperationException(T("العقد غير موجود"));
    }

    /// <summary>
    /// Reuses the listing with no status filter so a contract of any status is found; First throws
    /// when the id does not exist.
    /// </summary>
    public static RentContractRow ContractRow(int id) => Contracts(null, null, 0, id).First();

    /// <summary>العقود مع الوحدة والمستأجر والمستحقات المتأخرة — كل الأسماء بـ bulk queries.</summary>
    public static List<RentContractRow> Contracts(string? status = "active", string? search = null, int unitId = 0, int id = 0)
    {
        using var db = Db.Create();
        var q = db.RentContracts.AsNoTracking().AsQueryable();
        if (id > 0) q = q.Where(c => c.Id == id);
        // The default filter is active; null or empty lists every status.
        if (!string.IsNullOrEmpty(status)) q = q.Where(c => c.Status == status);
        if (unitId > 0) q = q.Where(c => c.UnitId == unitId);
        var list = q.ToList();
        var units = db.RentUnits.AsNoTracking().ToDictionary(u => u.Id);
        var cids = list.Select(c => c.CustomerId).Distinct().ToList();
        var custs = db.Customers.AsNoTracking().Where(c => cids.Contains(c.Id)).ToDictionary(c => c.Id);
        var ids = list.Select(c => c.Id).ToList();
        var today = DateTime.Today;
        // Overdue sums due bills of any kind whose due date is before today.
        var overdue = db.RentBills.AsNoTracking()
            .Where(b => ids.Contains(b.ContractId) && b.Status == BillDue && b.DueDate < today).ToList()
            .GroupBy(b => b.ContractId).ToDictionary(g => g.Key, g => g.Sum(b => b.Amount));
        IEnumerable<RentContractRow> rows = list.Select(c =>
        {
            units.TryGetValue(c.UnitId, out var u); custs.TryGetValue(c.CustomerId, out var cu);
            return new RentContractRow(c, u?.Name ?? "", cu?.Name ?? "", cu?.Phone, overdue.GetValueOrDefault(c.Id));
        });
        if (!string.IsNullOrWhiteSpace(search))
        {
            var t = search.Trim();
            bool Has(string? v) => (v ?? "").Contains(t, StringComparison.OrdinalIgnoreCase);
            rows = rows.Where(r => Has(r.Contract.Number) || Has(r.CustomerName) || Has(r.CustomerPhone) || Has(r.UnitName));
        }
        // Sorted by the status string, then nearest end date, newest id first on ties, and capped
        // at 1000 rows.
        return rows.OrderBy(r => r.Contract.Status).ThenBy(r => r.Contract.EndDate).ThenByDescending(r => r.Contract.Id).Take(1000).ToList();
    }

    public static List<RentBillRow> Bills(int contractId)
    {
        using var db = Db.Create();
        var rows = db.RentBills.AsNoTracking().Where(b => b.ContractId == contractId).OrderBy(b => b.DueDate).ThenBy(b => b.Seq).ToList();
        var invIds = rows.Where(b => b.InvoiceId != null).Select(b => b.InvoiceId!.Value).ToList();
        var invs = db.Invoices.AsNoTracking().Where(i => invIds.Contains(i.Id)).ToDictionary(i => i.Id);
        // Invoice number and credit amount come from the linked invoice; bills with no invoice, or
        // whose invoice is not found, get null and 0.
        return rows.Select(b => b.InvoiceId != null && invs.TryGetValue(b.InvoiceId.Value, out var i)
            ? new RentBillRow(b, i.Number, i.CreditAmount)
            : new RentBillRow(b, null, 0)).ToList();
    }

    /// <summary>أول عقد ساري على الوحدة بيتداخل مع المدة (ما عدا العقد <paramref name="exceptId"/>).</summary>
    private static RentContract? Overlap(AppDbContext db, int unitId, DateTime start, DateTime end, int exceptId = 0) =>
        db.RentContracts.AsNoTracking().FirstOrDefault(c => c.UnitId == unitId && c.Status == Active && c.Id != exceptId
            && c.StartDate <= end && c.EndDate >= start);

    private static void MakeBills(AppDbContext db, int contractId, IEnumerable<(DateTime From, DateTime To, DateTime Due, decimal Amount)> rows)
    {
        // Numbering continues after the contract's highest Seq, so renewal bills follow the
        // existing ones.
        var seq = db.RentBills.Where(b => b.ContractId == contractId).Max(b => (int?)b.Seq) ?? 0;
        // Bills are only added to the context; the caller's SaveChanges commits them.
        foreach (var (from, to, due, amt) in rows)
            db.RentBills.Add(new RentBill { ContractId = contractId, Seq = ++seq, Kind = "rent", PeriodFrom = from, PeriodTo = to,
                DueDate = due, Amount = amt, Status = BillDue, CreatedAt = DateTime.Now });
    }

    /// <summary>إنشاء العقد: العميل (لو مش موجود بيتعمل بالاسم والموبايل)، العقد، المستحقات، وحجز الوحدة.</summary>
    public static RentContract Create(NewContract n)
    {
        Require();
        var unit = Unit(n.UnitId);
        // Only inactive units are refused here; clashes in time with other contracts are caught by
        // the overlap check below.
        if (unit.Status == Inactive) throw new InvalidOperationException(T("الوحدة موقوفة"));
        Customer? cust = null;
        if (n.CustomerId is int cid) { using var db = Db.Create(); cust = db.Customers.AsNoTracking().FirstOrDefault(x => x.Id == cid); }
        if (cust == null)
        {
            var phone = n.CustomerPhone.Trim();
            if (n.CustomerName.Trim() == "" || phone == "")
                throw new InvalidOperationException(T("اكتب اسم المستأجر ورقم موبايله"));
            // A customer already holding this phone is reused before a new one is saved.
            cust = CustomerService.FindByPhone(phone) ?? CustomerService.Save(new Customer
            { Name = n.CustomerName.Trim(), Phone = phone, NationalId = Clean(n.NationalId, 30) });
        }

        var period = Periods.Contains(n.Period) ? n.Period! : unit.RatePeriod;
        var start = n.StartDate.Date;
        DateTime end;
        if (n.EndDate == null)
        {
            if (n.Count < 1) throw new InvalidOperationException(T("حدد تاريخ النهاية أو عدد الفترات"));
            // Monthly with 12 periods from the first of a month ends on the last day of the
            // twelfth month.
            end = Add(start, period, n.Count).AddDays(-1);
        }
        else end = n.EndDate.Value.Date;
        if (end < start) throw new InvalidOperationException(T("تاريخ النهاية لازم يبقى بعد البداية"));
        // Terms longer than 10980 inclusive days are refused.
        if (Days(start, end) > 10980) throw new InvalidOperationException(T("مدة العقد طويلة جداً"));
        var rent = n.Rent ?? unit.Rate;
        if (rent <= 0) throw new InvalidOperationException(T("اكتب قيمة الإيجار"));
        var billing = n.Billing == "upfront" ? "upfront" : "periodic";

        RentContract c;
        using (var db = Db.Create())
        {
            // Any active contract on the unit whose range touches this one counts, including
            // contracts that start in the future.
            var clash = Overlap(db, unit.Id, start, end);
            if (clash != null) throw new InvalidOperationException(F("الوحدة مؤجرة في نفس المدة — عقد {0} ({1} ← {2})",
                clash.Number, clash.StartDate.ToString("yyyy/MM/dd"), clash.EndDate.ToString("yyyy/MM/dd")));
            // بيانات الهوية بس لما الحقل فاضي — منشغلش حاجة موجودة
            var existing = !string.IsNullOrWhiteSpace(n.NationalId) ? db.Customers.FirstOrDefault(x => x.Id == cust.Id) : null;
            if (existing != null && string.IsNullOrEmpty(existing.NationalId))
                existing.NationalId = Clean(n.NationalId, 30);
            // The number joins the current year with the total contract count plus one, padded to
            // five digits, so the 43rd contract gives 00043.
            c = new RentContract
            {
                UnitId = unit.Id, CustomerId = cust.Id,
                Number = $"RNT-{DateTime.Now:yyyy}-{db.RentContracts.Count() + 1:D5}",
                StartDate = start, EndDate = end, Period = period,
                Rent = PricingEngine.Money(rent), Billing = billing,
                Deposit = PricingEngine.Money(Math.Max(0, n.Deposit ?? unit.Deposit)),
                Status = Active, CheckinNotes = Clean(n.CheckinNotes, 1000), Notes = Clean(n.Notes, 1000),
                CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now, UserName = Session.UserName,
            };
            db.RentContracts.Add(c);
            // The first save gives the contract the Id that MakeBills needs.
            db.SaveChanges();
            MakeBills(db, c.Id, Schedule(start, end, period, rent, billing));
            AuditService.Add(db, T("عقد إيجار جديد"), $"{c.Number} — {unit.Name} — {cust.Name} ({start:yyyy-MM-dd} ← {end:yyyy-MM-dd})");
            db.SaveChanges();
        }
        // Deposit and first payment run after the contract and bills are committed, each in its
        // own context, so a failure here leaves the contract in place.
        if (n.DepositPaid > 0) CollectDeposit(c.Id, n.DepositPaid, n.Method, n.AccountId);
        // Bills orders by due date then Seq, so First is the earliest bill.
        if (n.FirstPaid != null) InvoiceBill(Bills(c.Id).First().Bill.Id, n.FirstPaid.Value, n.Method, n.AccountId);
        Sync(unit.Id);
        // Re-read so the returned contract carries the deposit counters updated by CollectDeposit.
        return Contract(c.Id);
    }
}
