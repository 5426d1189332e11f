/*
 * Checks subscription billing in a services shop. Each billed period becomes a bill, and its
 * unpaid part is added to the customer's balance. Renewals move NextDue on by one period, and
 * RenewDue bills every overdue period of the active subscriptions. The status decides which
 * subscriptions can be billed. Client saves one customer per test, so every balance is read from
 * that customer.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;

namespace Seldazo.Core.Tests;

/// <summary>The subscriptions page: add with a first bill, renew, renew everything due, pause, resume and cancel.</summary>
public class SubscriptionsTests
{
    private static Customer Client() => CustomerService.Save(new Customer { Name = "شركة الأمل", Phone = "01000000021" });

    [Fact]
    public void Billing_now_invoices_the_first_period_with_the_unpaid_part_on_credit()
    {
        using var shop = new TestShop(BusinessType.Services);
        var c = Client();
        var start = new DateTime(2030, 1, 20);

        // NextDue moves from 20 Jan to 20 Feb, so the 1 acts as a one-month period. billNow bills
        // that period at once, and paying 100 of 300 leaves 200 on credit.
        var s = SubscriptionService.Create(c.Id, null, "إنترنت منزلي", 300, 1, start, null, null, billNow: true, paid: 100);

        Assert.Equal((1, new DateTime(2030, 2, 20)), (s.Renewals, s.NextDue));
        var bill = Assert.Single(SubscriptionService.Bills(s.Id));
        // The billed period ends the day before the next due date: 20 Jan to 19 Feb.
        Assert.Equal((300m, 200m, new DateTime(2030, 2, 19)), (bill.Total, bill.Credit, bill.Bill.PeriodTo));
        Assert.Equal(200m, CustomerService.GetBalance(c.Id));

        // The balance stays 200, consistent with the 300 covering the whole renewed period.
        SubscriptionService.Renew(s.Id, 300);
        Assert.Equal(new DateTime(2030, 3, 20), SubscriptionService.Get(s.Id).Sub.NextDue);
        Assert.Equal(200m, CustomerService.GetBalance(c.Id));
        Assert.Throws<InvalidOperationException>(() => SubscriptionService.Create(c.Id, null, "استضافة", 100, 2, start, null, null));
    }

    [Fact]
    public void RenewDue_catches_up_every_overdue_period_and_ends_at_the_end_date()
    {
        using var shop = new TestShop(BusinessType.Services);
        var c = Client();
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Due on the first of two months ago, last month and this month, ending next month.
        var ending = SubscriptionService.Create(c.Id, null, "صيانة شهرية", 100, 1, month.AddMonths(-2), month.AddMonths(1), null);
        var open = SubscriptionService.Create(c.Id, null, "استضافة", 50, 1, month.AddMonths(-1), null, null);
        var future = SubscriptionService.Create(c.Id, null, "دعم", 70, 1, month.AddMonths(1), null, null);

        // The first subscription gets 3 bills (two months ago, last month, this month) and the
        // second gets 2, so Done is 5. The future one gets none.
        var (done, errors) = SubscriptionService.RenewDue();

        Assert.Equal((5, 0), (done, errors.Count));
        // After its third bill the next due date reaches the end date, so the status becomes
        // Ended.
        Assert.Equal(SubscriptionService.Ended, SubscriptionService.Get(ending.Id).Sub.Status);
        Assert.Equal(month.AddMonths(1), SubscriptionService.Get(open.Id).Sub.NextDue);
        Assert.Empty(SubscriptionService.Bills(future.Id));
        Assert.Equal(400m, CustomerService.GetBalance(c.Id));   // 3 × 100 + 2 × 50 on credit
        // An ended subscription cannot be renewed.
        Assert.Throws<InvalidOperationException>(() => SubscriptionService.Renew(ending.Id));
    }

    [Fact]
    public void Paused_subscriptions_are_not_billed_and_resume_from_today()
    {
        using var shop = new TestShop(BusinessType.Services);
        var c = Client();
        var s = SubscriptionService.Create(c.Id, null, "إنترنت", 300, 1, DateTime.Today.AddDays(-10), null, null);

        SubscriptionService.SetStatus(s.Id, SubscriptionService.Paused);
        Assert.Throws<InvalidOperationException>(() => SubscriptionService.Renew(s.Id));
        // RenewDue skips the paused subscription even though its start date is ten days past.
        Assert.Equal(0, SubscriptionService.RenewDue().Done);

        // The ten paused days are skipped, not billed.
        SubscriptionService.SetStatus(s.Id, SubscriptionService.Active);
        Assert.Equal(DateTime.Today, SubscriptionService.Get(s.Id).Sub.NextDue);

        SubscriptionService.SetStatus(s.Id, SubscriptionService.Cancelled);
        Assert.Throws<InvalidOperationException>(() => SubscriptionService.SetStatus(s.Id, SubscriptionService.Paused));
        // Ended cannot be set by hand and throws an ArgumentException, unlike the refusal for the
        // cancelled subscription just above.
        Assert.Throws<ArgumentException>(() => SubscriptionService.SetStatus(s.Id, SubscriptionService.Ended));
        Assert.Equal(0, SubscriptionService.RenewDue().Done);
        // Nothing was billed at any point, so the balance stays zero.
        Assert.Equal(0m, CustomerService.GetBalance(c.Id));
    }

    [Fact]
    public void Billing_a_service_under_an_automatic_offer_caps_the_payment_at_the_offer_price()
    {
        using var shop = new TestShop(BusinessType.Services);
        Modules.Loyalty = true;
        PromoService.SaveOffer(new Offer { Name = "عشرة", Kind = "percent", Percent = 10 });
        var c = Client();
        var service = InventoryService.SaveProduct(new Product { Name = "باقة إنترنت", Unit = "شهر", SellPrice = 300, TrackStock = false }, 0, null);

        // The automatic 10% offer brings the 300 price down to 270. The payment of 300 is capped
        // at 270, leaving no credit.
        var s = SubscriptionService.Create(c.Id, service.Id, null, 300, 1, DateTime.Today, null, null, billNow: true, paid: 300);

        var bill = Assert.Single(SubscriptionService.Bills(s.Id));
        Assert.Equal((270m, 0m), (bill.Total, bill.Credit));
        Assert.Equal(0m, CustomerService.GetBalance(c.Id));
    }
}
