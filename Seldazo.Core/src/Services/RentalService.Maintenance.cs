/*
 * Tracks maintenance requests for rental units and the money spent on units. MaintList filters
 * requests, adds each one's unit name and summed costs, and orders them by priority, then newest.
 * SaveMaint and SetMaintStatus write a request and then call Sync for its unit. AddCost records a
 * unit expense in one transaction. It can first place a charge on the tenant's active contract
 * through AddCharge, sharing the same context, then adds the expense, any account movement and a
 * RentCost row linking them. Costs lists the recorded costs.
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
    /// <summary>طلبات الصيانة: open/progress/done/cancelled — الطلب بيعلّم الوحدة تحت الصيانة لو BlocksUnit.</summary>
    public static List<RentMaintRow> MaintList(string status = "open", int unitId = 0)
    {
        using var db = Db.Create();
        var q = db.RentMaints.AsNoTracking().AsQueryable();
        // "open" here includes in-progress requests; an empty status means all.
        if (status == "open") q = q.Where(m => m.Status == "open" || m.Status == "progress");
        else if (status != "") q = q.Where(m => m.Status == status);
        if (unitId > 0) q = q.Where(m => m.UnitId == unitId);
        // All matching requests are loaded before ordering, because the priority order is computed
        // in memory; the result is cut to 500 rows only after sorting.
        var list = q.ToList();
        // Unit names are looked up from a dictionary instead of a join, so a request whose unit is
        // missing gets an empty name.
        var units = db.RentUnits.AsNoTracking().ToDictionary(u => u.Id, u => u.Name);
        var ids = list.Select(m => m.Id).ToList();
        // Costs are summed in memory per request id. A request with no cost rows gets the
        // dictionary's default value from GetValueOrDefault.
        var costs = db.RentCosts.AsNoTracking().Where(k => k.MaintId != null && ids.Contains(k.MaintId.Value))
            .ToList().GroupBy(k => k.MaintId!.Value).ToDictionary(g => g.Key, g => g.Sum(k => k.Amount));
        // Unknown priorities get index -1 and sort before urgent.
        return list.OrderBy(m => Array.IndexOf(new[] { "urgent", "high", "normal", "low" }, m.Priority)).ThenByDescending(m => m.Id).Take(500)
            .Select(m => new RentMaintRow(m, units.GetValueOrDefault(m.UnitId, ""), costs.GetValueOrDefault(m.Id))).ToList();
    }

    public static RentMaint SaveMaint(RentMaint input)
    {
        Require();
        // If Clean yields null for the title, the save is rejected before any database work.
        var title = Clean(input.Title, 200) ?? throw new InvalidOperationException(T("اكتب المطلوب"));
        using var db = Db.Create();
        RentMaint m;
        // An edit keeps the original unit and contract; only the details below change.
        if (input.Id > 0) m = db.RentMaints.First(x => x.Id == input.Id);
        else
        {
            var unit = db.RentUnits.AsNoTracking().FirstOrDefault(u => u.Id == input.UnitId)
                ?? throw new InvalidOperationException(T("الوحدة غير موجودة"));
            // A new request links to the unit's earliest-starting active contract, or to none. Its
            // number counts requests from all years, so 41 stored requests give the suffix 00042.
            m = new RentMaint
            {
                UnitId = unit.Id,
                ContractId = db.RentContracts.AsNoTracking()
                    .Where(c => c.UnitId == unit.Id && c.Status == Active).OrderBy(c => c.StartDate).Select(c => (int?)c.Id).FirstOrDefault(),
                Number = $"MNT-{DateTime.Now:yyyy}-{db.RentMaints.Count() + 1:D5}", Status = "open",
                ReportedAt = DateTime.Now, UserName = Session.UserName,
            };
            db.RentMaints.Add(m); AuditService.Add(db, T("طلب صيانة وحدة"), unit.Name + " — " + title);
        }
        m.Title = title; m.Details = Clean(input.Details, 3000);
        // Any priority outside Priorities is stored as normal.
        m.Priority = Priorities.Contains(input.Priority) ? input.Priority : "normal";
        m.ReportedBy = Clean(input.ReportedBy, 100); m.Assignee = Clean(input.Assignee, 100);
        m.BlocksUnit = input.BlocksUnit; m.Notes = Clean(input.Notes, 1000);
        db.SaveChanges();
        // Sync picks up a change to BlocksUnit at once.
        Sync(m.UnitId);
        return m;
    }

    public static void SetMaintStatus(int id, string status)
    {
        Require();
        // Only values in MaintStatuses are accepted; anything else throws with the parameter name.
        if (!MaintStatuses.Contains(status)) throw new ArgumentException(nameof(status));
        using var db = Db.Create();
        var m = db.RentMaints.First(x => x.Id == id);
        // DoneAt is cleared when a request is reopened.
        m.Status = status; m.DoneAt = status is "done" or "cancelled" ? DateTime.Now : null;
        db.SaveChanges();
        Sync(m.UnitId);
    }

    /// <summary>مصروف الوحدة: بيتسجل مصروف بالخزنة تحت تصنيف صيانة الوحدات + تكلفة الوحدة، و«اللي عليه» بيتحمّله مستحق على المستأجر الحالي.</summary>
    public static RentCost AddCost(int unitId, int? maintId, decimal amount, DateTime date, string? desc,
        PaymentMethod method = PaymentMethod.Cash, int? accountId = null, bool chargeTenant = false)
    {
        Require();
        amount = PricingEngine.Money(amount);
        if (amount <= 0) throw new InvalidOperationException(T("المبلغ يجب أن يكون أكبر من صفر"));
        // Future-dated expenses are rejected; the date comes from input only.
        if (date.Date > DateTime.Today) throw new InvalidOperationException(T("تاريخ المصروف في المستقبل"));
        RentMaint? m = null;
        // A given request id must exist, since First throws otherwise.
        if (maintId is int mid)
            using (var db = Db.Create()) m = db.RentMaints.AsNoTracking().First(x => x.Id == mid);
        // A given maintenance request overrides unitId.
        var uid = m?.UnitId ?? unitId;
        RentUnit unit; int? contractId;
        using (var db = Db.Create())
        {
            unit = db.RentUnits.AsNoTracking().FirstOrDefault(u => u.Id == uid)
                ?? throw new InvalidOperationException(T("الوحدة غير موجودة"));
            // The contract comes from the request when it has one, otherwise from the unit's
            // earliest-starting active contract. It may be null.
            contractId = m?.ContractId ?? db.RentContracts.AsNoTracking()
                .Where(c => c.UnitId == uid && c.Status == Active).OrderBy(c => c.StartDate).Select(c => (int?)c.Id).FirstOrDefault();
        }
        // The description falls back to the request title, then to a generic label.
        var description = Clean(desc, 250) ?? m?.Title ?? T("مصاريف الوحدة");

        using var tdb = Db.Create();
        // Tenant charge, category creation, expense, account movement and cost record commit
        // together or not at all.
        using var tx = tdb.Database.BeginTransaction();

        // لو المستأجر هيتحمّل المصروف بيتعمل عليه مستحق إضافي (صيانة أو رسوم) على العقد الساري
        RentBill? bill = null;
        if (chargeTenant)
        {
            if (contractId == null) throw new InvalidOperationException(T("مفيش عقد ساري على الوحدة عشان المصروف يتحمّله المستأجر"));
            // AddCharge gets tdb, so the bill is saved inside this transaction and is not
            // committed if a later step throws. The bill uses Maintenance when tied to a request,
            // otherwise extra.
            bill = AddCharge(contractId.Value, m != null ? Maintenance : "extra", amount, description, tdb: tdb);
        }
        var cat = tdb.ExpenseCategories.FirstOrDefault(x => x.Name == MaintCostCategory);
        // The category is created on first use and saved at once, so its Id exists for the expense
        // below.
        if (cat == null)
        {
            tdb.ExpenseCategories.Add(cat = new ExpenseCategory { Name = MaintCostCategory, Color = "#8D6E63", IsActive = true });
            tdb.SaveChanges();
        }
        var title = unit.Name + ": " + description;
        // An expense dated today keeps the current time; a past date is stored at noon of that
        // day.
        var exp = new Expense
        {
            CategoryId = cat.Id, Amount = amount, Date = date.Date == DateTime.Today ? DateTime.Now : date.Date.AddHours(12),
            Description = title.Length > 300 ? title[..300] : title, Method = method, UserName = Session.UserName,
            CreatedAt = DateTime.Now, AccountId = AccountService.Pick(tdb, accountId, method),
        };
        // The expense is saved before the movement so exp.Id can be referenced by it and by the
        // cost row.
        tdb.Expenses.Add(exp); tdb.SaveChanges();
        // With no account picked, the expense is recorded without a money movement.
        if (exp.AccountId is int acc)
            AccountService.Move(tdb, acc, -amount, "expense", "expense", exp.Id, T(MaintCostCategory) + " — " + title, exp.Date);
        var cost = new RentCost
        {
            UnitId = unit.Id, MaintId = m?.Id, ContractId = contractId, Date = date.Date, Amount = amount,
            Description = description, ExpenseId = exp.Id, BillId = bill?.Id, CreatedAt = DateTime.Now, UserName = Session.UserName,
        };
        tdb.RentCosts.Add(cost);
        AuditService.Add(tdb, T("مصروف وحدة إيجار"), $"{title} — {amount:N2}");
        tdb.SaveChanges();
        // If any earlier step throws, the transaction is disposed without commit and nothing from
        // this call is kept.
        tx.Commit();
        return cost;
    }

    public static List<RentCost> Costs(int unitId = 0, int maintId = 0)
    {
        using var db = Db.Create();
        var q = db.RentCosts.AsNoTracking().AsQueryable();
        if (unitId > 0) q = q.Where(k => k.UnitId == unitId);
        if (maintId > 0) q = q.Where(k => k.MaintId == maintId);
        // A zero unitId or maintId applies no filter. Rows come newest date first, ties by higher
        // id, capped at 500.
        return q.OrderByDescending(k => k.Date).ThenByDescending(k => k.Id).Take(500).ToList();
    }
}
