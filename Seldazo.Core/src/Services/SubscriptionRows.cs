/*
 * Display rows for subscriptions and their bills. Each stored entity is paired with customer or
 * invoice details, and due-date text is derived by comparing NextDue with today.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

public sealed record SubscriptionRow(Subscription Sub, string CustomerName, string CustomerPhone)
{
    public string PeriodText   => SubscriptionService.PeriodName(Sub.PeriodMonths);
    public string StatusText   => SubscriptionService.StatusName(Sub.Status);
    public bool   IsActive     => Sub.Status == "active";
    /// <summary>
    /// Compares dates only. A subscription due yesterday gives -1, so Late is true and DueText
    /// shows it as 1 day overdue. One due today gives 0, which also counts as Late.
    /// </summary>
    public int    DaysLeft     => (Sub.NextDue.Date - DateTime.Today).Days;
    public bool   Late         => IsActive && DaysLeft <= 0;
    public string DueText      => IsActive
        ? (DaysLeft >= 0 ? (DaysLeft == 0 ? L.T("النهارده") : L.F("بعد {0} يوم", DaysLeft))
                         : L.F("متأخر {0} يوم", -DaysLeft))
        : "—";
    public override string ToString() => Sub.Title + " — " + CustomerName;
}

public sealed record SubscriptionBillRow(SubscriptionBill Bill, string InvoiceNumber,
    decimal Total, decimal Credit, bool Voided);
