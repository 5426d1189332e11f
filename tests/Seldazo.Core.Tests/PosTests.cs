/*
 * Checks the point-of-sale flows through SalesService, OrderService and AuthService. It covers
 * split payments, overpayment, credit sales against a limit and the setting, pack sales, an
 * invoice discount spread over lines, service and delivery lines, discount caps with approval,
 * returns, voids, held orders and kitchen tickets. Product makes a product from a sell price,
 * stock and cost, and Sell makes a cash sale. Each test opens its own TestShop.
 */
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The point of sale's jobs, through the calls PosViewModel makes.</summary>
public class PosTests
{
    [Fact]
    public void Split_payment_posts_each_method_to_its_account()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 50, 10, 20);
        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 30, PaidCard = 70,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 2, UnitPrice = 50 }],
        });
        Assert.Equal(100m, inv.NetTotal);
        // The amounts are sorted so the check does not depend on the order of posting.
        var moves = SalesService.AccountMovesFor(inv.Id).Select(m => m.Amount).OrderBy(a => a).ToList();
        // Each payment method gets its own account move: 30 cash and 70 card.
        Assert.Equal([30m, 70m], moves);
    }

    [Fact]
    public void Paying_more_than_the_total_is_refused()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 50, 10, 20);
        // Paying 60 on a total of 50 is refused.
        Assert.Throws<InvalidOperationException>(() => Sell(60, (p, 1)));
        // The refused sale left the stock at 10.
        Assert.Equal(10m, Stock(p.Id));
    }

    [Fact]
    public void Credit_sale_charges_the_customer_within_the_limit_and_only_when_allowed()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 50, 10, 20);
        // Request sells two pens for 100; whatever cash does not cover goes on the customer's
        // credit.
        InvoiceRequest Request(decimal cash, bool allow = false) => new()
        {
            Type = InvoiceType.Sale, PaidCash = cash, CustomerName = "أحمد", CustomerPhone = "01000000001", AllowCredit = allow,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 2, UnitPrice = 50 }],
        };

        var inv = SalesService.CreateInvoice(Request(40));
        // 100 − 40 paid = 60 on credit.
        Assert.Equal(60m, inv.CreditAmount);
        var customer = CustomerService.FindByPhone("01000000001");
        Assert.Equal(60m, CustomerService.GetBalance(customer.Id));

        // A limit below the new balance refuses the next credit sale.
        customer.CreditLimit = 100;
        CustomerService.Save(customer);
        // A limit of 100 against 60 owed plus 100 more on credit is refused.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(Request(0)));

        // With credit sales switched off, only a request that allows credit passes.
        customer.CreditLimit = 0;
        CustomerService.Save(customer);
        AppSettings.AllowCreditSales = false;
        // A credit of 10 is refused when credit sales are off and the request does not allow it.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(Request(90)));
        // 100 − 90 = 10 on credit, making the balance 70.
        Assert.Equal(10m, SalesService.CreateInvoice(Request(90, allow: true)).CreditAmount);

        // A return with no money handed back comes off what the customer owes: 70 − 50.
        var ret = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.SaleReturn, RefInvoiceId = inv.Id, CustomerId = customer.Id,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 50 }],
        });
        // A return's credit amount is negative, taking 50 off the balance.
        Assert.Equal(-50m, ret.CreditAmount);
        Assert.Equal(20m, CustomerService.GetBalance(customer.Id));
    }

    [Fact]
    public void A_carton_sale_takes_qty_times_the_pack_size_from_stock()
    {
        using var shop = new TestShop();
        // The carton holds 12 units at 100. The second and third arguments are the stock and the
        // cost, so there are 30 units at 6 each.
        var p = InventoryService.SaveProduct(new Product
        {
            Name = "عصير", Unit = "علبة", SellPrice = 10, CostPrice = 6, PackUnit = "كرتونة", PackQty = 12, PackPrice = 100,
        }, 30, 6);

        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 200,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 2, UnitPrice = 100, IsPack = true }],
        });

        // Two cartons take 2 × 12 = 24 units: 30 − 24 = 6.
        Assert.Equal(6m, Stock(p.Id));
        // The cost is 24 units × 6 = 144.
        Assert.Equal(144m, inv.CostTotal);
    }

    [Fact]
    public void An_invoice_discount_spread_over_lines_keeps_its_rounding_remainder()
    {
        using var shop = new TestShop();
        // Tax is off so the totals are plain sums.
        AppSettings.TaxEnabled = false;
        var p = Product("قلم", 10, 10, 5);

        // 10 over three lines of 10: 3.33 each, and the 0.01 left goes to the first.
        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 20, InvoiceDiscount = 10,
            Lines = [.. Enumerable.Range(0, 3).Select(_ => new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 10 })],
        });

        Assert.Equal((20m, 10m), (inv.NetTotal, inv.InvoiceDiscount));
        // The first line takes 3.34 = 10 − 2 × 3.33, so the lines add up exactly to 10.
        Assert.Equal([3.34m, 3.33m, 3.33m], inv.Lines.Select(l => l.InvoiceDiscount));
    }

    [Fact]
    public void Service_charge_and_delivery_lines_fill_their_totals_but_not_the_subtotal()
    {
        using var shop = new TestShop();
        AppSettings.TaxEnabled = false;
        var p = Product("وجبة", 100, 10, 40);
        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 125, OrderType = OrderType.Delivery, DeliveryAddress = "شارع النيل",
            Lines =
            [
                new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 100 },
                new InvoiceLineRequest { Kind = LineKind.Service, Description = "خدمة 10%", Qty = 1, UnitPrice = 10 },
                new InvoiceLineRequest { Kind = LineKind.Delivery, Description = "توصيل", Qty = 1, UnitPrice = 15 },
            ],
        });
        // Only the product line makes up the subtotal. The service and delivery lines go to their
        // own totals, and all three make 100 + 10 + 15 = 125.
        Assert.Equal(100m, inv.SubTotal);
        Assert.Equal(10m, inv.ServiceCharge);
        Assert.Equal(15m, inv.DeliveryFee);
        Assert.Equal(125m, inv.NetTotal);
    }

    [Fact]
    public void Line_discount_above_the_cashiers_cap_needs_approval()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 100, 10, 20);
        // The cashier role (third seeded role) may give 5%.
        var role = AuthService.GetRoles().First(r => r.MaxDiscountPercent == 5);
        AuthService.SaveUser(new User { Username = "cashier", FullName = "كاشير", RoleId = role.Id, IsActive = true }, "pass1234");
        // The login makes the cashier the current user, whose discount cap applies.
        Assert.Null(AuthService.Login("cashier", "pass1234"));
        InvoiceRequest Request(string? approvedBy) => new()
        {
            Type = InvoiceType.Sale, PaidCash = 80, ApprovedBy = approvedBy,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 100, Discount = 20 }],
        };
        // 20 off 100 is 20%, above the 5% cap, so without an approver the sale is refused.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(Request(null)));
        // With an approver named, the discount stands: 100 − 20 = 80.
        Assert.Equal(80m, SalesService.CreateInvoice(Request("المدير")).NetTotal);
    }

    [Fact]
    public void Return_against_an_invoice_is_limited_to_what_is_left_and_restores_stock()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 50, 10, 20);
        // The sale is three pens at 50, taken from stock at a cost of 20.
        var sale = Sell(150, (p, 3));
        InvoiceRequest Return(decimal qty) => new()
        {
            Type = InvoiceType.SaleReturn, RefInvoiceId = sale.Id, PaidCash = qty * 50,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = qty, UnitPrice = 50 }],
        };
        // 7 more at 50 lift today's average to (7 × 20 + 7 × 50) / 14 = 35.
        InventoryService.Adjust(p.Id, 7, MovementReason.Adjustment, "توريد", 50);

        var ret = SalesService.CreateInvoice(Return(2));
        // 10 − 3 + 7 = 14, and the return of 2 brings it to 16.
        Assert.Equal(16m, Stock(p.Id));
        Assert.Equal(40m, ret.CostTotal);   // at the sale's cost of 20 each, not today's 35
        // The refund is one account move of −100 for 2 × 50.
        Assert.Equal(-100m, Assert.Single(SalesService.AccountMovesFor(ret.Id)).Amount);
        // Of the 3 sold, 2 have been returned, leaving 1 returnable.
        Assert.Equal(1m, Assert.Single(SalesService.Returnable(sale.Id)).Remaining);
        // A second return of 2 is more than the 1 left, so it is refused.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(Return(2)));
        // A return cannot point at another return.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.SaleReturn, RefInvoiceId = ret.Id,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 50 }],
        }));

        // A voided return no longer counts against what is left.
        SalesService.VoidInvoice(ret.Id, "خطأ", null);
        // After the return is voided, all 3 units are returnable again.
        Assert.Equal(3m, Assert.Single(SalesService.Returnable(sale.Id)).Remaining);
    }

    [Fact]
    public void Void_reverses_stock_money_and_the_customers_credit()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 50, 10, 20);
        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 30, CustomerName = "منى", CustomerPhone = "01000000002",
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 2, UnitPrice = 50 }],
        });
        var customer = CustomerService.FindByPhone("01000000002");

        // A blank reason is refused.
        Assert.Throws<InvalidOperationException>(() => SalesService.VoidInvoice(inv.Id, " ", null));
        SalesService.VoidInvoice(inv.Id, "خطأ في الإدخال", null);

        // The void puts both pens back: stock returns to 10.
        Assert.Equal(10m, Stock(p.Id));
        // The goods a void brings back stand in the stock report's adjustments column.
        Assert.Equal(2m, ReportService.Run(ReportKind.StockMovements, DateTime.Today, DateTime.Today).Table.Rows[0][5]);
        // The invoice's money moves are removed.
        Assert.Empty(SalesService.AccountMovesFor(inv.Id));
        // The 70 charged to the customer's account is undone.
        Assert.Equal(0m, CustomerService.GetBalance(customer.Id));
        Assert.Equal(InvoiceStatus.Voided, SalesService.GetInvoice(inv.Id)!.Status);
        // An invoice already voided cannot be voided again.
        Assert.Throws<InvalidOperationException>(() => SalesService.VoidInvoice(inv.Id, "مرة تانية", null));
    }

    [Fact]
    public void A_sale_with_an_active_return_cannot_be_voided()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 50, 10, 20);
        var sale = Sell(100, (p, 2));
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.SaleReturn, RefInvoiceId = sale.Id, PaidCash = 50,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 50 }],
        });
        // While a return against the sale is active, the sale cannot be voided.
        Assert.Throws<InvalidOperationException>(() => SalesService.VoidInvoice(sale.Id, "سبب", null));
    }

    [Fact]
    public void Held_order_is_saved_reopened_and_closed_by_its_sale()
    {
        using var shop = new TestShop();
        var p = Product("قهوة", 30, 20, 10);
        var lines = new List<OrderLine> { new() { ProductId = p.Id, Description = p.Name, Qty = 2, UnitPrice = 30 } };
        // Save returns the order and the lines sent to the kitchen; with markKitchen false nothing
        // is sent.
        var (order, _) = OrderService.Save(new OpenOrder { OrderType = OrderType.Takeaway, CustomerName = "علي" }, lines, 60, markKitchen: false);

        var held = Assert.Single(OrderService.GetOpen());
        Assert.Equal(order.Id, held.Id);
        // LinesOf rebuilds the order's lines from the stored order, as reopening it would.
        var reopened = OrderService.LinesOf(OrderService.Get(order.Id)!);
        Assert.Equal(2m, Assert.Single(reopened).Qty);

        // OpenOrderId ties the sale to the held order, and the sale closes it.
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 60, OpenOrderId = order.Id, OrderType = OrderType.Takeaway,
            Lines = reopened.Select(l => new InvoiceLineRequest { Kind = l.Kind, ProductId = l.ProductId, Qty = l.Qty, UnitPrice = l.UnitPrice }).ToList(),
        });
        Assert.Empty(OrderService.GetOpen());
        Assert.Equal(OpenOrderStatus.Closed, OrderService.Get(order.Id)!.Status);
    }

    [Fact]
    public void Kitchen_gets_only_what_was_not_sent_before()
    {
        using var shop = new TestShop();
        var p = Product("شاي", 10, 50, 2);
        var line = new OrderLine { ProductId = p.Id, Description = p.Name, Qty = 2, UnitPrice = 10, Kitchen = true };
        var (order, first) = OrderService.Save(new OpenOrder { OrderType = OrderType.Takeaway }, [line], 20, markKitchen: true);
        // The first save with kitchen marking sends both cups.
        Assert.Equal(2m, Assert.Single(first).Qty);

        line.Qty = 5;
        // Saving the same line again, raised to 5 under the same order Id, sends only the 5 − 2 =
        // 3 that are new.
        var (_, second) = OrderService.Save(new OpenOrder { Id = order.Id, OrderType = OrderType.Takeaway }, [line], 50, markKitchen: true);
        Assert.Equal(3m, Assert.Single(second).Qty);
        // KitchenOf keeps the total sent per line key, now 5.
        Assert.Equal(5m, OrderService.KitchenOf(OrderService.Get(order.Id)!)[line.Key]);

        // An order already sent to the kitchen is cancelled only with a reason.
        Assert.Throws<InvalidOperationException>(() => OrderService.Cancel(order.Id, ""));
        OrderService.Cancel(order.Id, "العميل مشي");
        Assert.Empty(OrderService.GetOpen());
    }
}
