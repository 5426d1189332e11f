/*
 * Follows a repair order from intake to delivery or return through RepairService. Receive opens an
 * order with an optional cash deposit, which shows on the customer's balance. Parts and labour
 * collect on the order and become an invoice only at Deliver, which also sets the status and the
 * warranty. The list test checks filtering by open state and status, and searching by serial,
 * phone and order number.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The repairs page: intake with a deposit, parts and labour on the job card, delivery or return, the list.</summary>
public class RepairsTests
{
    /// <summary>
    /// Any deposit is taken in cash at intake.
    /// </summary>
    private static RepairOrder Receive(string phone, decimal deposit = 0, string? serial = null) =>
        RepairService.Create(new RepairService.NewRepair
        {
            CustomerName = "وليد", CustomerPhone = phone, DeviceType = "موبايل", Brand = "سامسونج", Model = "A54",
            Serial = serial, Problem = "الشاشة مكسورة", Deposit = deposit, Method = PaymentMethod.Cash,
        });

    /// <summary>
    /// Labour is set by reading the order, changing Labor and saving the whole order back with
    /// Update.
    /// </summary>
    private static void SetLabor(int id, decimal labor)
    {
        var o = RepairService.Get(id).Order;
        o.Labor = labor;
        RepairService.Update(o);
    }

    [Fact]
    public void Delivery_sells_the_parts_and_labour_with_the_deposit_taken_off()
    {
        using var shop = new TestShop();
        var screen = Product("شاشة A54", 500, 5, 300);
        var order = Receive("01000000031", deposit: 200);
        var customer = order.CustomerId;
        // The 200 deposit is held as a negative balance, money owed to the customer.
        Assert.Equal(-200m, CustomerService.GetBalance(customer));

        RepairService.AddPart(order.Id, screen.Id, 1);
        SetLabor(order.Id, 150);
        Assert.Equal(5m, Stock(screen.Id));   // parts leave stock only when sold at delivery
        // 500 for the screen plus 150 labour.
        Assert.Equal(650m, RepairService.Total(order.Id));

        // The amount passed is what is paid now: 650 less the 200 deposit.
        var inv = RepairService.Deliver(order.Id, 650 - 200)!;

        // The invoice is the full 650, with 450 paid and 200 on credit. The deposit covers that
        // credit, which brings the balance to 0.
        Assert.Equal((650m, 450m, 200m), (inv.NetTotal, inv.PaidCash, inv.CreditAmount));
        Assert.Equal(0m, CustomerService.GetBalance(customer));
        Assert.Equal(4m, Stock(screen.Id));
        var done = RepairService.Get(order.Id).Order;
        // Delivery links the invoice and starts a warranty of RepairWarrantyDays from today.
        Assert.Equal((RepairService.Delivered, inv.Id, DateTime.Today.AddDays(AppSettings.RepairWarrantyDays)),
            (done.Status, done.InvoiceId, done.WarrantyUntil));
        // Once delivered, the order can't be delivered again or take more parts.
        Assert.Throws<InvalidOperationException>(() => RepairService.Deliver(order.Id));
        Assert.Throws<InvalidOperationException>(() => RepairService.AddPart(order.Id, screen.Id, 1));
    }

    [Fact]
    public void Returned_unrepaired_bills_only_the_inspection_fee()
    {
        using var shop = new TestShop();
        var screen = Product("شاشة A54", 500, 5, 300);
        var order = Receive("01000000032");
        RepairService.AddPart(order.Id, screen.Id, 1);
        SetLabor(order.Id, 100);

        // A returned order bills the 100 labour alone; the part is not sold and stays in stock.
        var inv = RepairService.Deliver(order.Id, 100, returned: true)!;

        Assert.Equal(100m, Assert.Single(SalesService.GetInvoice(inv.Id)!.Lines).LineTotal);
        Assert.Equal(5m, Stock(screen.Id));
        var back = RepairService.Get(order.Id).Order;
        // A returned order gets no warranty.
        Assert.Equal((RepairService.Returned, (DateTime?)null), (back.Status, back.WarrantyUntil));

        // With no parts and no labour there is nothing to bill.
        var free = Receive("01000000033");
        // With nothing to bill there is no invoice, yet the order is still marked Returned.
        Assert.Null(RepairService.Deliver(free.Id, 0, returned: true));
        Assert.Equal(RepairService.Returned, RepairService.Get(free.Id).Order.Status);
    }

    [Fact]
    public void List_filters_open_orders_by_status_and_searches_number_phone_and_serial()
    {
        using var shop = new TestShop();
        var a = Receive("01000000034", serial: "IMEI-777");
        var b = Receive("01000000035");
        var c = Receive("01000000036");
        RepairService.SetStatus(b.Id, RepairService.Ready);
        RepairService.Deliver(c.Id, 0);
        // SetStatus can't set Delivered; that status comes only through Deliver.
        Assert.Throws<ArgumentException>(() => RepairService.SetStatus(a.Id, RepairService.Delivered));

        // A first argument of true limits the list to open orders, which leaves out the delivered
        // order c. The open orders come back with b before a.
        Assert.Equal([b.Id, a.Id], RepairService.List(true, null, null).Select(r => r.Order.Id));
        Assert.Equal([b.Id], RepairService.List(false, RepairService.Ready, null).Select(r => r.Order.Id));
        // Search ignores case: lower-case imei-777 finds the serial IMEI-777.
        Assert.Equal([a.Id], RepairService.List(true, null, "imei-777").Select(r => r.Order.Id));
        Assert.Equal([c.Id], RepairService.List(false, null, "01000000036").Select(r => r.Order.Id));
        Assert.Equal([b.Id], RepairService.List(false, null, b.Number).Select(r => r.Order.Id));
        // Order c is delivered, so searching its phone among open orders finds nothing.
        Assert.Empty(RepairService.List(true, null, "01000000036"));
    }

    [Fact]
    public void Delivery_under_an_automatic_offer_caps_the_page_default_at_the_offer_price()
    {
        using var shop = new TestShop();
        Modules.Loyalty = true;
        // With the Loyalty module on, this offer applies by itself at delivery.
        PromoService.SaveOffer(new Offer { Name = "عشرة", Kind = "percent", Percent = 10 });
        var screen = Product("شاشة A54", 500, 5, 300);
        var order = Receive("01000000037");
        RepairService.AddPart(order.Id, screen.Id, 1);
        SetLabor(order.Id, 150);

        // The page offers the full 650; the part is 50 off, labour takes no offer.
        var inv = RepairService.Deliver(order.Id, RepairService.Total(order.Id))!;

        // The part at 500 less 10 percent is 450; with 150 labour that gives 600. The 650 offered
        // is capped at 600, so nothing is left on credit.
        Assert.Equal((600m, 600m, 0m), (inv.NetTotal, inv.PaidCash, inv.CreditAmount));
        Assert.Equal(RepairService.Delivered, RepairService.Get(order.Id).Order.Status);
    }
}
