/*
 * Tests customer accounts. Credit sales and payments drive the balance and the statement, and the
 * opening balance and manual adjustments change it under rules. Addresses keep one main address
 * plus extra rows, and a phone number belongs to one customer only.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The customers page: balances, collections, adjustments, statement and addresses, through CustomersViewModel's calls.</summary>
public class CustomersTests
{
    [Fact]
    public void Collecting_a_credit_payment_lowers_the_balance_and_fills_the_account()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 50, 10, 20);
        var cash = AccountService.Default(PaymentMethod.Cash)!.Value;
        var before = AccountService.Balance(cash);
        // The invoice totals 100 with 40 paid in cash, so 60 goes on credit, and the customer is
        // created from the name and phone.
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 40, CustomerName = "أحمد", CustomerPhone = "01000000001",
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 2, UnitPrice = 50 }],
        });
        var c = CustomerService.FindByPhone("01000000001");

        // Paying 25 brings the balance to 60 − 25 = 35, and the cash account gains 40 + 25 = 65.
        CustomerService.AddPayment(c.Id, 25, PaymentMethod.Cash, "تحصيل آجل", null);

        Assert.Equal(35m, CustomerService.GetBalance(c.Id));
        Assert.Equal(35m, CustomerService.GetSummaries("أحمد").Single().Balance);
        Assert.Equal(65m, AccountService.Balance(cash) - before);
        var st = CustomerService.GetStatement(c.Id);
        Assert.Equal([(60m, 0m), (0m, 25m)], st.Select(r => (r.Debit, r.Credit)));
        Assert.Equal(35m, st[^1].Balance);
        // A payment of 0 is refused.
        Assert.Throws<InvalidOperationException>(() => CustomerService.AddPayment(c.Id, 0, PaymentMethod.Cash, "", null));
    }

    [Fact]
    public void Opening_balance_is_set_once_and_adjustments_need_an_amount_and_a_reason()
    {
        using var shop = new TestShop();
        var c = CustomerService.Save(new Customer { Name = "منى", Phone = "01000000002" });

        // Once an opening balance exists, SetOpening returns false and leaves it at 200.
        Assert.True(CustomerService.SetOpening(c.Id, 200));
        Assert.False(CustomerService.SetOpening(c.Id, 300));
        // An adjustment of 0.004 is refused, and so is one with a blank reason.
        Assert.Throws<InvalidOperationException>(() => CustomerService.Adjust(c.Id, 0.004m, "تقريب"));
        Assert.Throws<InvalidOperationException>(() => CustomerService.Adjust(c.Id, 50, " "));
        // A negative adjustment is owed to the customer, so it comes off the 200.
        CustomerService.Adjust(c.Id, -50, "خصم اتفاق");

        Assert.Equal(150m, CustomerService.GetBalance(c.Id));
        var st = CustomerService.GetStatement(c.Id);
        Assert.Equal([(200m, 0m), (0m, 50m)], st.Select(r => (r.Debit, r.Credit)));
        Assert.Equal(150m, st[^1].Balance);
    }

    [Fact]
    public void Addresses_fill_the_main_one_first_skip_repeats_and_swap_on_make_main()
    {
        using var shop = new TestShop();
        var c = CustomerService.Save(new Customer { Name = "سارة", Phone = "01000000003" });

        // The first address fills the main one. The repeat differs only in spacing and a trailing
        // dot, so it counts as the same and is skipped.
        Assert.True(CustomerService.AddAddress(c.Id, "12 شارع النيل"));
        Assert.False(CustomerService.AddAddress(c.Id, " 12  شارع النيل. "));
        Assert.True(CustomerService.AddAddress(c.Id, "5 ميدان التحرير", "الشغل"));
        // Index 1 is the first extra row, because the main address is listed first with Id 0.
        var extra = CustomerService.Addresses(c.Id)[1];
        Assert.Equal(("الشغل", "5 ميدان التحرير"), (extra.Label, extra.Address));

        // Making the extra address main swaps the texts: the old main takes the extra row's Id,
        // and its label is cleared.
        CustomerService.MakeMainAddress(c.Id, extra.Id);
        Assert.Equal([(0, "", "5 ميدان التحرير"), (extra.Id, "", "12 شارع النيل")],
            CustomerService.Addresses(c.Id).Select(a => (a.Id, a.Label, a.Address)));

        CustomerService.DeleteAddress(c.Id, 0);   // the main address is not a row
        CustomerService.DeleteAddress(c.Id, extra.Id);
        Assert.Equal(["5 ميدان التحرير"], CustomerService.Addresses(c.Id).Select(a => a.Address));
    }

    [Fact]
    public void A_phone_belongs_to_one_customer_and_finds_it_trimmed()
    {
        using var shop = new TestShop();
        // Spaces around the phone are trimmed both on save and on lookup, and a blank lookup
        // returns null.
        var c = CustomerService.Save(new Customer { Name = "كريم", Phone = " 01000000004 " });

        Assert.Equal(c.Id, CustomerService.FindByPhone("01000000004 ").Id);
        Assert.Null(CustomerService.FindByPhone(" "));
        // Another customer cannot take the same phone, but saving the owner again with it is
        // allowed.
        Assert.Throws<InvalidOperationException>(() => CustomerService.Save(new Customer { Name = "كريم 2", Phone = "01000000004" }));
        CustomerService.Save(new Customer { Id = c.Id, Name = "كريم علي", Phone = "01000000004" });
        Assert.Equal("كريم علي", CustomerService.FindByPhone("01000000004").Name);
    }
}
