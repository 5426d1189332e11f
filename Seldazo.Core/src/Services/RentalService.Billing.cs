/*
 * Handles the money side of a contract once it exists: free-form charges, turning due bills into
 * sale invoices, invoicing everything due in one batch, collecting and settling the deposit,
 * renewing, ending early and cancelling. Bills are RentBill rows that start as due, and
 * InvoiceBill is the one place here that turns a bill into an invoice, through
 * SalesService.CreateInvoice, and then marks it invoiced with the invoice id. Deposit money moves
 * through AccountService.Move, while counters on the contract record what was paid, refunded,
 * applied and kept. Each step opens its own short-lived context, and End and Cancel finish by
 * calling Sync on the unit.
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
    /// <summary>
    /// Shared guard for the deposit, renew, end and cancel paths; any status other than active,
    /// including ended, is rejected.
    /// </summary>
    private static void RequireActive(RentContract c)
    {
        if (c.Status != Active) throw new InvalidOperationException(T("العقد مش ساري"));
    }

    /// <summary>مستحق حر خارج الدورة (تلفيات / رسوم إضافية) — يتفوتر زي اللي بيتولد من العقد.</summary>
    /// <param name="tdb">A caller's open transaction to save the charge in; otherwise it is saved on its own.</param>
    public static RentBill AddCharge(int contractId, string kind, decimal amount, string? desc, DateTime? due = null,
        AppDbContext? tdb = null)
    {
        Require();
        // Only cancelled contracts refuse charges, so an ended contract can still be billed for
        // damage or extras afterwards.
        if (Contract(contractId).Status == Cancelled) throw new InvalidOperationException(T("العقد ملغي"));
        if (amount <= 0) throw new InvalidOperationException(T("المبلغ يجب أن يكون أكبر من صفر"));
        // When the caller passes a context this stays null, so the using disposes nothing and the
        // caller keeps ownership of its context and transaction; otherwise a fresh context lives
        // until the method returns.
        using var own = tdb == null ? Db.Create() : null;
        var db = tdb ?? own!;
        // Seq continues the contract's numbering: with no bills Max yields null, null + 1 stays
        // null and the fallback gives 1, while a highest Seq of 4 gives 5. Kind becomes extra when
        // it is unknown or is rent, so this method never creates a rent bill.
        var b = new RentBill
        {
            ContractId = contractId, Seq = db.RentBills.Where(x => x.ContractId == contractId).Max(x => (int?)x.Seq) + 1 ?? 1,
            Kind = BillKinds.Contains(kind) && kind != "rent" ? kind : "extra",
            Description = Clean(desc, 300), DueDate = (due ?? DateTime.Today).Date,
            Amount = PricingEngine.Money(amount), Status = BillDue, CreatedAt = DateTime.Now,
        };
        // Saved straight away even inside a caller's context, so the returned bill already has its
        // Id.
        db.RentBills.Add(b); db.SaveChanges();
        return b;
    }

    /// <summary>يفوتر مستحق واحد: فاتورة مبيع بخدمة، محاسبة/مخزون من المسار الرسمي، والمستحق يتقفل.</summary>
    public static Invoice InvoiceBill(int billId, decimal? paid = null, PaymentMethod method = PaymentMethod.Cash, int? accountId = null)
    {
        Require();
        RentBill b; RentContract c; RentUnit u;
        // The bill is read untracked in a short context; its status is written later, in a second
        // context, once the invoice exists.
        using (var db = Db.Create()) b = db.RentBills.AsNoTracking().FirstOrDefault(x => x.Id == billId)
            ?? throw new InvalidOperationException(T("المستحق غير موجود"));
        // Only due bills can be invoiced, so the same bill cannot produce a second invoice.
        if (b.Status != BillDue) throw new InvalidOperationException(T("المستحق اتفوتر قبل كده"));
        c = Contract(b.ContractId);
        if (c.Status == Cancelled) throw new InvalidOperationException(T("العقد ملغي"));
        u = Unit(c.UnitId);
        // Rent bills describe the period they cover; other kinds use their stored description or,
        // failing that, the kind's display name.
        var desc = b.Kind == "rent"
            ? F("إيجار {0} من {1} لحد {2} ({3})", u.Name, b.PeriodFrom?.ToString("yyyy/MM/dd") ?? "", b.PeriodTo?.ToString("yyyy/MM/dd") ?? "", c.Number)
            : F("{0} — {1} ({2})", b.Description ?? BillKindName(b.Kind), u.Name, c.Number);
        // Runs the single line through the sales preview with the current tax rate and no invoice
        // discount, to learn the total the invoice will carry and so bound the payment.
        var total = SalesService.Preview(InvoiceType.Sale,
            new List<LineInput> { new LineInput { Qty = 1, UnitPrice = b.Amount, TaxRate = AppSettings.EffectiveTaxRate, Discountable = true } },
            0m).Total;
        // With no paid amount the full total is taken as paid; any value is rounded and clamped to
        // 0..total, so 0 leaves the invoice entirely unpaid and 1200 paid against a total of 1140
        // becomes 1140.
        var amt = Math.Clamp(PricingEngine.Money(paid ?? total), 0, total);
        // The amount goes to exactly one channel: cash, card, or transfer for any other method,
        // and the account id follows that same channel. The line description is cut to 250
        // characters.
        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, CustomerId = c.CustomerId, AllowCredit = true,
            ApprovedBy = Session.UserName,
            Notes = F("عقد إيجار {0}", c.Number),
            PaidCash = method == PaymentMethod.Cash ? amt : 0,
            PaidCard = method == PaymentMethod.Card ? amt : 0,
            PaidTransfer = method is not (PaymentMethod.Cash or PaymentMethod.Card) ? amt : 0,
            AccountCash = method == PaymentMethod.Cash ? accountId : null,
            AccountCard = method == PaymentMethod.Card ? accountId : null,
            AccountTransfer = method is not (PaymentMethod.Cash or PaymentMethod.Card) ? accountId : null,
            Lines = { new InvoiceLineRequest { Kind = LineKind.Custom, Qty = 1, UnitPrice = b.Amount,
                Description = desc.Length > 250 ? desc[..250] : desc } },
        });
        // Runs only after CreateInvoice has returned; the bill is loaded tracked here so the
        // invoiced status and the invoice link are saved together.
        using (var db = Db.Create()) { var storedBill = db.RentBills.First(x => x.Id == billId);
            storedBill.Status = BillInvoiced; storedBill.InvoiceId = inv.Id; db.SaveChanges(); }
        return inv;
    }

    /// <summary>فوترة المستحقات اللي ميعادها وصل على كل العقود السارية — على الحساب من غير تحصيل.</summary>
    public static int IssueDue(DateTime? upto = null)
    {
        Require();
        // Bills due on or before this day are included; any time part is dropped.
        var day = (upto ?? DateTime.Today).Date;
        List<int> ids;
        using (var db = Db.Create())
        {
            // Active contract ids are loaded first and used as an in-list filter, so due bills on
            // ended or cancelled contracts are skipped.
            var active = db.RentContracts.Where(c => c.Status == Active).Select(c => c.Id).ToList();
            // Oldest due date first, then id, so older bills are invoiced first.
            ids = db.RentBills.Where(b => b.Status == BillDue && b.DueDate <= day && active.Contains(b.ContractId))
                .OrderBy(b => b.DueDate).ThenBy(b => b.Id).Select(b => b.Id).ToList();
        }
        // Paid 0 raises each invoice with nothing collected. An exception on one bill stops the
        // loop, leaving earlier bills invoiced and later ones still due; the return value is the
        // number of bills selected.
        foreach (var id in ids) InvoiceBill(id, 0);
        return ids.Count;
    }

    // ---------- التأمين وإنهاء العقد ----------

    /// <summary>تحصيل التأمين (أو جزء منه): يدخل الصندوق/البنك وبيتسجل على العقد.</summary>
    public static void CollectDeposit(int contractId, decimal amount,
        PaymentMethod method = PaymentMethod.Cash, int? accountId = null)
    {
        Require();
        // Rounded before the checks so the comparisons use stored precision.
        amount = PricingEngine.Money(amount);
        if (amount <= 0) throw new InvalidOperationException(T("المبلغ يجب أن يكون أكبر من صفر"));
        using var db = Db.Create();
        var c = db.RentContracts.First(x => x.Id == contractId); RequireActive(c);
        // The running total may not pass the agreed deposit, with 0.001 allowed for rounding; with
        // a deposit of 3000 and 2000 already paid, up to 1000 more is accepted.
        if (c.DepositPaid + amount > c.Deposit + 0.001m)
            throw new InvalidOperationException(F("التأمين المتفق عليه {0:N2} — اتدفع منه {1:N2}", c.Deposit, c.DepositPaid));
        // Pick resolves the account from the explicit id or the payment method; a null result
        // aborts before any money moves.
        var acc = AccountService.Pick(db, accountId, method)
            ?? throw new InvalidOperationException(T("اختار الحساب"));
        var name = db.Customers.AsNoTracking().First(x => x.Id == c.CustomerId).Name;
        // The account movement, the contract counters and the audit entry share this context and
        // are committed by the one SaveChanges at the end.
        AccountService.Move(db, acc, amount, "rent_deposit", "rent", c.Id, F("تأمين عقد {0} — {1}", c.Number, name));
        // The first account that took a deposit is remembered; later collections keep it.
        c.DepositPaid += amount; c.DepositAccountId ??= acc; c.UpdatedAt = DateTime.Now;
        AuditService.Add(db, T("تحصيل تأمين إيجار"), $"{c.Number} — {amount:N2}");
        db.SaveChanges();
    }

    /// <summary>تجديد العقد بعد نهايته بفترات إضافية — المستحقات الجديدة وحجز الوحدة من جديد.</summary>
    public static void Renew(int contractId, int count, decimal? rent = null)
    {
        Require();
        // count must be from 1 to 600 periods.
        if (count < 1 || count > 600) throw new InvalidOperationException(T("عدد الفترات غير صحيح"));
        using var db = Db.Create();
        var c = db.RentContracts.First(x => x.Id == contractId); RequireActive(c);
        // A new rent applies to the added periods and becomes the contract rent; without one the
        // current rent continues.
        var rentV = rent ?? c.Rent;
        if (rentV <= 0) throw new InvalidOperationException(T("اكتب قيمة الإيجار"));
        // The extension starts the day after the current end; for a monthly contract ending on a
        // month's last day and count 3, it runs from the next first of the month to the last day
        // of the third month after.
        var start = c.EndDate.Date.AddDays(1);
        var end = Add(start, c.Period, count).AddDays(-1);
        // The contract's own id is excluded so it does not clash with itself; any other active
        // contract on the unit that overlaps the new range blocks renewal.
        var clash = Overlap(db, c.UnitId, start, end, c.Id);
        if (clash != null) throw new InvalidOperationException(F("الوحدة محجوزة في المدة دي — عقد {0}", clash.Number));
        // New bills continue the existing Seq numbering and follow the contract's billing mode, so
        // an upfront contract gets one bill for the whole extension.
        MakeBills(db, c.Id, Schedule(start, end, c.Period, rentV, c.Billing));
        c.EndDate = end; c.Rent = PricingEngine.Money(rentV); c.UpdatedAt = DateTime.Now;
        AuditService.Add(db, T("تجديد عقد إيجار"), $"{c.Number} → {end:yyyy-MM-dd} — {rentV:N2}");
        db.SaveChanges();
    }

    /// <summary>إنهاء العقد قبل آخر يوم: الفترة الجارية بتتقص، المستحقات المتبقية بتتلغي، والتأمين بيتسوى.</summary>
    public static void End(int contractId, DateTime endDate, decimal refund = 0, decimal applied = 0, decimal kept = 0,
        string? checkout = null, PaymentMethod method = PaymentMethod.Cash, int? accountId = null)
    {
        Require();
        var c0 = Contract(contractId); RequireActive(c0);
        endDate = endDate.Date;
        // The end day must fall inside the current term: before the start the contract should be
        // cancelled, after the end it must be renewed first.
        if (endDate < c0.StartDate) throw new InvalidOperationException(T("يوم الإنهاء قبل بداية العقد — الغي العقد بدل ما تنهيه"));
        if (endDate > c0.EndDate) throw new InvalidOperationException(T("يوم الإنهاء بعد نهاية العقد — جدّد العقد الأول"));
        // The deposit is settled first and committed on its own, so a settlement error leaves
        // bills and contract unchanged; bill trimming runs afterwards in a separate context.
        Settle(c0, refund, applied, kept, method, accountId);
        using var db = Db.Create();
        // Only due rent bills that reach past the end day are touched; invoiced bills and extra
        // charges keep their amounts.
        foreach (var b in db.RentBills.Where(b => b.ContractId == contractId && b.Kind == "rent" && b.Status == BillDue && b.PeriodTo > endDate).ToList())
        {
            // Bills starting after the end day are cancelled; the one that straddles it is
            // prorated by inclusive days. A 30-day period of 3000 ended on its 10th day becomes
            // 3000 × 10 / 30 = 1000 and now ends on the end day.
            if (b.PeriodFrom > endDate) b.Status = Cancelled;
            else { b.Amount = PricingEngine.Money(b.Amount * Days(b.PeriodFrom!.Value, endDate) / Days(b.PeriodFrom.Value, b.PeriodTo!.Value));
                b.PeriodTo = endDate; }
        }
        // Reloaded tracked here because c0 came from an untracked read.
        var c = db.RentContracts.First(x => x.Id == contractId);
        c.Status = Ended; c.EndDate = endDate; c.CheckoutNotes = Clean(checkout, 1000);
        c.EndedAt = DateTime.Now; c.UpdatedAt = DateTime.Now;
        AuditService.Add(db, T("إنهاء عقد إيجار"), $"{c0.Number} — {endDate:yyyy-MM-dd}");
        db.SaveChanges();
        // Called after the save so the unit's status is recomputed without this contract.
        Sync(c0.UnitId);
    }

    /// <summary>رد/خصم رصيد التأمين — عدادات التأمين في العقد وحركة الحساب مع بعض.</summary>
    private static void Settle(RentContract c, decimal refund, decimal applied, decimal kept,
        PaymentMethod method, int? accountId)
    {
        // Negative inputs count as zero, and each part is rounded before being compared with the
        // held deposit.
        refund = PricingEngine.Money(Math.Max(0, refund));
        applied = PricingEngine.Money(Math.Max(0, applied));
        kept = PricingEngine.Money(Math.Max(0, kept));
        // Nothing to settle returns at once, which is how End with default arguments skips the
        // deposit step.
        if (refund + applied + kept == 0) return;
        // Refund, applied and kept together may not exceed the deposit held, with 0.001 allowed
        // for rounding.
        if (refund + applied + kept > c.DepositHeld + 0.001m)
            throw new InvalidOperationException(F("التأمين اللي مع المحل {0:N2} بس", c.DepositHeld));
        // Applying deposit to debt is limited to the tenant's current customer balance.
        if (applied > 0)
        {
            var bal = CustomerService.GetBalance(c.CustomerId);
            if (applied > bal + 0.001m)
                throw new InvalidOperationException(F("مديونية المستأجر {0:N2} بس — فوتر المستحقات الأول", Math.Max(0, bal)));
        }
        int? acc;
        using (var db = Db.Create())
        {
            // An account is needed only when money leaves, for a refund or an applied amount; a
            // kept amount alone needs none and only moves its counter.
            acc = refund + applied > 0 ? AccountService.Pick(db, accountId, method)
                ?? throw new InvalidOperationException(T("اختار الحساب")) : null;
            var name = db.Customers.AsNoTracking().First(x => x.Id == c.CustomerId).Name;
            if (refund > 0) AccountService.Move(db, acc!.Value, -refund, "rent_refund", "rent", c.Id,
                F("رد تأمين عقد {0} — {1}", c.Number, name));
            // The applied part also leaves the account here; it returns through the customer
            // payment recorded after this context is saved.
            if (applied > 0) AccountService.Move(db, acc!.Value, -applied, "rent_refund", "rent", c.Id,
                F("تأمين عقد {0} اتخصم من المديونية", c.Number));
            var rc = db.RentContracts.First(x => x.Id == c.Id);
            rc.DepositRefunded += refund; rc.DepositApplied += applied; rc.DepositKept += kept;
            rc.UpdatedAt = DateTime.Now;
            db.SaveChanges();
        }
        // Runs after the counters are committed, as its own call, using the same method and
        // account as the withdrawal above.
        if (applied > 0) CustomerService.AddPayment(c.CustomerId, applied, method, F("من تأمين عقد {0}", c.Number), acc);
    }

    /// <summary>إلغاء عقد لسه متفوترش منه حاجة — لو فيه مستحقات اتفوترت لازم الإنهاء العادي.</summary>
    public static void Cancel(int contractId, PaymentMethod method = PaymentMethod.Cash, int? accountId = null)
    {
        Require();
        var c = Contract(contractId); RequireActive(c);
        // Cancelling is allowed only while no bill has been invoiced; after that, End must be
        // used.
        using (var db = Db.Create())
            if (db.RentBills.Any(b => b.ContractId == contractId && b.Status == BillInvoiced))
                throw new InvalidOperationException(T("العقد اتفوتر منه مستحقات — انهيه بدل ما تلغيه"));
        // Any deposit still held is refunded in full, using the given method and account, before
        // the contract is cancelled.
        if (c.DepositHeld > 0) Settle(c, c.DepositHeld, 0, 0, method, accountId);
        using var db2 = Db.Create();
        // Every remaining due bill, rent or extra, is cancelled so none is left open on a
        // cancelled contract.
        foreach (var b in db2.RentBills.Where(b => b.ContractId == contractId && b.Status == BillDue).ToList()) b.Status = Cancelled;
        var rc = db2.RentContracts.First(x => x.Id == contractId);
        rc.Status = Cancelled; rc.EndedAt = DateTime.Now; rc.UpdatedAt = DateTime.Now;
        AuditService.Add(db2, T("إلغاء عقد إيجار"), c.Number);
        db2.SaveChanges();
        // Sync frees or re-labels the unit now that this contract is no longer active.
        Sync(c.UnitId);
    }
}
