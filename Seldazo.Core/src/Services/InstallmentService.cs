/*
 * Manages customer installment plans: it creates a plan that splits an amount into dated
 * installments with optional interest, collects payments against a plan, cancels plans, and builds
 * lists for display. Each method that writes opens its own context and transaction and commits
 * only after all its rows and the audit entry are saved. The ceiling for a new plan comes from
 * Available, which is the customer balance minus the unpaid amounts on active plans. Interest is
 * booked as a negative Adjust payment when a plan is created and partly reversed on cancel. Down
 * payments and installment payments both go through Collect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>
/// أقساط على العملاء — خطة بتقسّم مبلغ لعدة أقساط بتواريخ استحقاق، والمقدّم بيتحصّل وقت عمل الخطة.
///  • السقف هو رصيد العميل ناقص الباقي على أقساطه المفتوحة.
///  • الفوايد بتتحسب على الباقي بعد المقدّم وبتتضاف على الأقساط وعلى حساب العميل.
///  • القسط الأخير بيتمّم الفرق — يطابق الرقم كل القروش.
/// </summary>
public static class InstallmentService
{
    /// <summary>المبلغ المتاح يتقسّط = رصيد العميل − الباقي على الأقساط المفتوحة.</summary>
    public static decimal Available(AppDbContext db, int customerId)
    {
        // Only plans with status "active" reserve room, so plans marked done or cancelled free
        // whatever was unpaid on them.
        var planIds = db.InstallmentPlans.Where(p => p.CustomerId == customerId && p.Status == "active")
                        .Select(p => p.Id).ToList();
        // The rows are loaded before summing, so the sum runs in memory. A partly paid installment
        // reserves only Amount − Paid: two installments of 500, one with 200 paid, reserve 800.
        var reserved = db.Installments.Where(i => planIds.Contains(i.PlanId)).ToList()
                         .Sum(i => i.Amount - i.Paid);
        // A negative result is clamped to zero, so a customer whose open installments exceed the
        // balance reports 0 rather than a negative room.
        var room = CustomerService.Balance(db, customerId) - reserved;
        return PricingEngine.Money(Math.Max(0m, room));
    }

    /// <summary>
    /// This overload opens its own context. Inside a transaction, Create calls the db overload so
    /// the check reads through the same context.
    /// </summary>
    public static decimal Available(int customerId)
    { using var db = Seldazo.Core.Data.Db.Create(); return Available(db, customerId); }

    /// <summary>بيعمل خطة تقسيط — مقدّم + أقساط بفوايد (لو %). الفوايد بترفع الإقرار.</summary>
    public static InstallmentPlan Create(int customerId, int? invoiceId, decimal total, decimal down,
        decimal interestPct, int count, int everyMonths, DateTime start, string? notes,
        PaymentMethod method = PaymentMethod.Cash, int? accountId = null)
    {
        using var db = Seldazo.Core.Data.Db.Create();
        using var tx = db.Database.BeginTransaction();
        var c = db.Customers.First(x => x.Id == customerId);
        // The down payment is floored at zero before it is compared with the total.
        total = PricingEngine.Money(total); down = PricingEngine.Money(Math.Max(0m, down));
        if (total <= 0) throw new InvalidOperationException(L.T("اكتب المبلغ"));
        if (down >= total) throw new InvalidOperationException(L.T("المقدّم أكبر من المبلغ أو بيساويه — مفيش حاجة تتقسط"));
        var avail = Available(db, customerId);
        // The 0.001 tolerance lets a total equal to the rounded Available pass.
        if (total > avail + 0.001m) throw new InvalidOperationException(L.F("المتاح للتقسيط على العميل {0} بس (رصيده بعد الأقساط المفتوحة)", avail.ToString("N2")));
        if (count < 1 || count > 120) throw new InvalidOperationException(L.T("عدد الأقساط من 1 لـ 120"));
        // Any other interval falls back to monthly instead of throwing.
        if (everyMonths is not (1 or 2 or 3 or 6 or 12)) everyMonths = 1;
        interestPct = Math.Clamp(interestPct, 0m, 100m);

        // Interest is charged only on the part left after the down payment. Total 1000, down 200
        // and 10% give rem 800, interest 80 and financed 880.
        var rem = total - down;
        var interest = PricingEngine.Money(rem * interestPct / 100m);
        var financed = rem + interest;
        // The plan number comes from the current year and the count of all existing plans plus
        // one.
        var plan = new InstallmentPlan
        {
            CustomerId = customerId, InvoiceId = invoiceId,
            Number = $"INS-{DateTime.Now:yyyy}-{db.InstallmentPlans.Count() + 1:D5}",
            Total = total, DownPayment = down, InterestPct = interestPct,
            Count = count, EveryMonths = everyMonths, StartDate = start.Date,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = DateTime.Now, UserName = Session.UserName,
        };
        db.InstallmentPlans.Add(plan);
        // Saved here so plan.Id is assigned before the installments reference it.
        db.SaveChanges();

        // الأقساط بالقروش — الأخير بيتمّم للفارق عشان الجمع يساوي الإقرار بالظبط
        var each = Math.Floor(financed / count * 100m) / 100m;
        // The first installment falls due on the start date itself. AddMonths clamps to the end of
        // the month, so a plan starting on Jan 31 has its second monthly installment due on Feb 28
        // or 29.
        for (var i = 1; i <= count; i++)
            db.Installments.Add(new Installment
            {
                PlanId = plan.Id, Seq = i,
                DueDate = start.Date.AddMonths((i - 1) * everyMonths),
                Amount = i == count ? PricingEngine.Money(financed - each * (count - 1)) : each,
            });

        // الفوايد بتتقيد على العميل مباشرة (تتدخل الكشف والحساب)
        if (interest > 0)
            db.CustomerPayments.Add(new CustomerPayment
            {
                CustomerId = customerId, Amount = -interest, Method = PaymentMethod.Adjust,
                Date = DateTime.Now, Notes = L.F("فوائد تقسيط {0}", plan.Number), UserName = Session.UserName,
            });

        // المقدّم بيتحصّل دلوقتي — مش جزء من الأقساط
        if (down > 0) Collect(db, c, down, method, accountId, L.F("مقدّم تقسيط {0}", plan.Number));

        // The audit text shows the floored per-installment amount, not the amount of the last
        // installment.
        AuditService.Add(db, L.T("خطة تقسيط"), L.F("{0} — {1} — {2} قسط × {3}", plan.Number, c.Name, count, each.ToString("N2")));
        db.SaveChanges();
        tx.Commit();
        return plan;
    }

    /// <summary>
    /// Records a customer payment, then moves the amount into the account chosen by
    /// AccountService.Pick. The SaveChanges in the middle assigns pay.Id before Move references it.
    /// This runs inside the caller's transaction.
    /// </summary>
    private static void Collect(AppDbContext db, Customer c, decimal amount, PaymentMethod method, int? accountId, string notes)
    {
        var pay = new CustomerPayment
        {
            CustomerId = c.Id, Amount = amount, Method = method, Date = DateTime.Now,
            Notes = notes, UserName = Session.UserName, AccountId = AccountService.Pick(db, accountId, method)
        };
        db.CustomerPayments.Add(pay);
        db.SaveChanges();
        if (pay.AccountId is int acc)
            AccountService.Move(db, acc, amount, "payment", "payment", pay.Id, L.F("تحصيل من {0}", c.Name));
    }

    /// <summary>بيحصّل مبلغ على خطة — بيقفل الأقساط من أقدمها لحد ما المبلغ يخلص.</summary>
    public static void Pay(int planId, decimal amount, PaymentMethod method = PaymentMethod.Cash, int? accountId = null)
    {
        using var db = Seldazo.Core.Data.Db.Create();
        using var tx = db.Database.BeginTransaction();
        var plan = db.InstallmentPlans.First(p => p.Id == planId);
        if (plan.Status != "active") throw new InvalidOperationException(L.T("الخطة مقفولة"));
        // Ordered by Seq so the loop below fills the oldest installments first.
        var items = db.Installments.Where(i => i.PlanId == planId).OrderBy(i => i.Seq).ToList();
        var remaining = PricingEngine.Money(items.Sum(i => i.Amount - i.Paid));
        amount = PricingEngine.Money(amount);
        if (amount <= 0) throw new InvalidOperationException(L.T("المبلغ يجب أن يكون أكبر من صفر"));
        // An amount above the remaining balance is rejected, so no payment is left without
        // installments to settle.
        if (amount > remaining + 0.001m) throw new InvalidOperationException(L.F("الباقي على الخطة {0} بس", remaining.ToString("N2")));

        // The collection is written before the amount is spread over the installments, and both
        // commit together.
        Collect(db, db.Customers.First(c => c.Id == plan.CustomerId), amount, method, accountId, L.F("قسط {0}", plan.Number));
        var left = amount;
        // With installments of 293.33, 293.33 and 293.34, paying 400 fully settles the first and
        // puts 106.67 on the second.
        foreach (var it in items)
        {
            if (left <= 0) break;
            var due = PricingEngine.Money(it.Amount - it.Paid);
            if (due <= 0) continue;
            var pay = Math.Min(due, left);
            left -= pay;
            it.Paid += pay;
            // An installment counts as settled within half a cent of its amount.
            if (it.Paid >= it.Amount - 0.005m) it.PaidAt = DateTime.Now;
        }
        // The plan closes when this payment covers the remaining balance within half a cent.
        if (amount >= remaining - 0.005m) plan.Status = "done";
        AuditService.Add(db, L.T("تحصيل قسط"), $"{plan.Number} — {amount:N2}");
        db.SaveChanges();
        tx.Commit();
    }

    public static void Cancel(int planId)
    {
        using var db = Seldazo.Core.Data.Db.Create();
        using var tx = db.Database.BeginTransaction();
        var plan = db.InstallmentPlans.First(p => p.Id == planId);
        if (plan.Status != "active") throw new InvalidOperationException(L.T("الخطة مقفولة"));
        // The sum is computed in memory over every installment of the plan.
        var remaining = db.Installments.Where(i => i.PlanId == planId).ToList().Sum(i => i.Amount - i.Paid);
        // الفوايد اللي اتقيدت مع الخطة بترجع بحد أقصى الباقي على الأقساط
        var refund = PricingEngine.Money(Math.Min(PricingEngine.Money((plan.Total - plan.DownPayment) * plan.InterestPct / 100m), remaining));
        if (refund > 0)
            db.CustomerPayments.Add(new CustomerPayment
            {
                CustomerId = plan.CustomerId, Amount = refund, Method = PaymentMethod.Adjust,
                Date = DateTime.Now, Notes = L.F("إلغاء فوائد تقسيط {0}", plan.Number), UserName = Session.UserName,
            });
        plan.Status = "cancelled";
        AuditService.Add(db, L.T("إلغاء خطة تقسيط"), plan.Number);
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>العملاء اللي عليهم رصيد لسه ممكن يتقسط.</summary>
    public static List<(Customer, decimal)> Debtors()
    {
        using var db = Seldazo.Core.Data.Db.Create();
        // Available runs its own queries for each customer, so this costs several queries per
        // customer.
        return db.Customers.OrderBy(c => c.Name).ToList()
                 .Select(c => (c, Available(db, c.Id))).Where(x => x.Item2 > 0.001m).ToList();
    }

    public static List<InstallmentRow> Rows(bool dueOnly, DateTime until)
    {
        using var db = Seldazo.Core.Data.Db.Create();
        // When dueOnly is false, plans of every status are included.
        var plans = db.InstallmentPlans.Where(p => !dueOnly || p.Status == "active").ToDictionary(p => p.Id);
        var custs = db.Customers.ToDictionary(c => c.Id);
        // When dueOnly is true, only unpaid installments due on or before the date of until are
        // kept. Rows are sorted by due date, then by customer name.
        return db.Installments.ToList()
            .Where(i => plans.ContainsKey(i.PlanId) && (!dueOnly || (i.Paid < i.Amount && i.DueDate.Date <= until.Date)))
            .Select(i => new InstallmentRow(i, plans[i.PlanId],
                custs.TryGetValue(plans[i.PlanId].CustomerId, out var c) ? c.Name : "",
                custs.TryGetValue(plans[i.PlanId].CustomerId, out var c2) ? c2.Phone : null))
            .OrderBy(r => r.Item.DueDate).ThenBy(r => r.CustomerName).ToList();
    }

    public static (InstallmentPlan, string CustName, string CustPhone, List<Installment>) Get(int planId)
    {
        using var db = Seldazo.Core.Data.Db.Create();
        // Reads without tracking. First throws if the plan or its customer does not exist.
        var p = db.InstallmentPlans.AsNoTracking().First(x => x.Id == planId);
        var c = db.Customers.AsNoTracking().First(x => x.Id == p.CustomerId);
        return (p, c.Name, c.Phone, db.Installments.AsNoTracking().Where(i => i.PlanId == planId).OrderBy(i => i.Seq).ToList());
    }

    public static List<(InstallmentPlan P, string CustName, decimal Left, DateTime? NextDue)> Plans()
    {
        using var db = Seldazo.Core.Data.Db.Create();
        // All installments are loaded once and grouped by plan, so each plan is looked up in a
        // dictionary instead of being queried.
        var items = db.Installments.ToList().GroupBy(i => i.PlanId).ToDictionary(g => g.Key, g => g.ToList());
        var custs = db.Customers.ToDictionary(c => c.Id, c => c.Name);
        return db.InstallmentPlans.ToList().OrderByDescending(p => p.Id)
            .Select(p =>
            {
                // A plan without installments gets an empty list, giving Left 0 and a null
                // NextDue.
                var its = items.GetValueOrDefault(p.Id) ?? new();
                return (p, custs.GetValueOrDefault(p.CustomerId, ""),
                    PricingEngine.Money(its.Sum(i => i.Amount - i.Paid)),
                    its.Where(i => i.Paid < i.Amount).OrderBy(i => i.DueDate).Select(i => (DateTime?)i.DueDate).FirstOrDefault());
            })
            .OrderBy(x => x.p.Status == "active" ? 0 : 1).ToList();
    }
}
