/*
 * Checks the optical module. SaveRx validates and parses the prescription text and finds or
 * creates the customer. CreateOrder sells the frame and lenses as a credit sale, less a deposit.
 * SetStatus moves the order forward and collects what is left at delivery. Rx fills in valid
 * defaults, and each call overrides only the field being checked.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The optical page: the eye prescription, the glasses order as a credit sale, and its way to delivery.</summary>
public class OpticalTests
{
    /// <summary>
    /// The left-eye sphere uses a decimal comma, checked to parse as -1.5.
    /// </summary>
    private static OpticalService.RxInput Rx(string? odSph = "-1.25", string? odCyl = "-0.50", string? odAxis = "90", string? pd = "62", string? osSph = "-1,50") => new()
    {
        CustomerName = "نادية", CustomerPhone = "01000000051", Doctor = "د. هشام",
        OdSph = odSph, OdCyl = odCyl, OdAxis = odAxis, OsSph = osSph, Pd = pd,
    };

    [Fact]
    public void Order_is_a_credit_sale_less_the_deposit_and_delivery_collects_the_rest()
    {
        using var shop = new TestShop();
        Modules.Optical = true;
        var frame = Product("فريم راي بان", 800, 3, 450);
        var rx = OpticalService.SaveRx(Rx());
        Assert.Equal(-1.5m, Assert.Single(OpticalService.CustomerRx(rx.CustomerId)).OsSph);

        var order = OpticalService.CreateOrder(new OpticalService.OrderInput
        {
            RxId = rx.Id, FrameProductId = frame.Id, FramePrice = 800, LensType = "progressive", LensPrice = 1200,
            Paid = 500, Method = PaymentMethod.Cash,
        });

        // Frame 800 + lenses 1200 = 2000, with 500 paid up front.
        Assert.Equal((2000m, 500m), (order.Total, order.Deposit));
        // The unpaid 1500 becomes the invoice's credit amount and the customer's balance.
        Assert.Equal(1500m, SalesService.GetInvoice(order.InvoiceId!.Value)!.CreditAmount);
        Assert.Equal(1500m, CustomerService.GetBalance(rx.CustomerId));
        // The order takes one frame from the 3 in stock.
        Assert.Equal(2m, Stock(frame.Id));
        // Orders(true, phone) lists open orders for that phone, with what is still owed.
        Assert.Equal(1500m, Assert.Single(OpticalService.Orders(true, "01000000051")).Left);

        OpticalService.SetStatus(order.Id, "lab");
        // An order in the lab cannot go back to new.
        Assert.Throws<InvalidOperationException>(() => OpticalService.SetStatus(order.Id, "new"));
        // Delivery takes the remaining 1500 in cash, which clears the balance.
        OpticalService.SetStatus(order.Id, "delivered", 1500, PaymentMethod.Cash);

        Assert.Equal(0m, CustomerService.GetBalance(rx.CustomerId));
        Assert.Empty(OpticalService.Orders(true));
        // The delivered order drops out of the open list but appears among all orders, with
        // nothing left.
        Assert.Equal(0m, Assert.Single(OpticalService.Orders(false)).Left);
        // A delivered order cannot be cancelled.
        Assert.Throws<InvalidOperationException>(() => OpticalService.SetStatus(order.Id, "cancelled"));
    }

    [Fact]
    public void Prescription_is_checked_against_steps_pairs_and_the_module_switch()
    {
        using var shop = new TestShop();
        Assert.Throws<InvalidOperationException>(() => OpticalService.SaveRx(Rx()));   // the module is off in a retail shop
        Modules.Optical = true;

        // -1.30 is off the sphere's step, while -1.25 in the default passes.
        Assert.Throws<InvalidOperationException>(() => OpticalService.SaveRx(Rx(odSph: "-1.30")));
        // A nonzero cylinder without an axis is refused.
        Assert.Throws<InvalidOperationException>(() => OpticalService.SaveRx(Rx(odAxis: null)));
        Assert.Throws<InvalidOperationException>(() => OpticalService.SaveRx(Rx(pd: "90")));
        // A prescription with no sphere or cylinder at all is refused.
        Assert.Throws<InvalidOperationException>(() => OpticalService.SaveRx(Rx(odSph: null, odCyl: null, osSph: null)));
        // The refused saves created no customer.
        Assert.Null(CustomerService.FindByPhone("01000000051"));

        // A zero cylinder needs no axis, and a blank PD is stored as null.
        var rx = OpticalService.SaveRx(Rx(odCyl: "0", odAxis: null, pd: ""));
        Assert.Equal((0m, (decimal?)null, (decimal?)null), (rx.OdCyl, rx.OdAxis, rx.Pd));
    }

    [Fact]
    public void The_deposit_cap_taxes_the_frame_at_its_category_rate()
    {
        using var shop = new TestShop();
        Modules.Optical = true;
        // Prices are exclusive of tax, so tax is added on top.
        AppSettings.PricesIncludeTax = false;
        // The frame's category is taxed at 0%.
        var exempt = InventoryService.SaveCategory(new Category { Name = "إطارات", TaxRate = 0 });
        var frame = InventoryService.SaveProduct(new Product { Name = "فريم", Unit = "قطعة", SellPrice = 800, CategoryId = exempt.Id }, 3, 450);
        var rx = OpticalService.SaveRx(Rx());

        // Frame 800 at 0% + lenses 1000 at 14% = 1940; 2000 handed over is held at that.
        var order = OpticalService.CreateOrder(new OpticalService.OrderInput
        {
            RxId = rx.Id, FrameProductId = frame.Id, LensPrice = 1000, Paid = 2000, Method = PaymentMethod.Cash,
        });

        // The deposit is capped at the 1940 total rather than the 2000 handed over.
        Assert.Equal((1940m, 1940m), (order.Total, order.Deposit));
        // Nothing is left on credit.
        Assert.Equal(0m, CustomerService.GetBalance(rx.CustomerId));
    }
}
