/*
 * Checks instalment plans on a customer's credit balance. The customer owes money from a credit
 * sale, and InstallmentService.Create takes a down payment into the cash account. Create also adds
 * the interest to what the customer owes and splits the rest into dated instalments. Pay then
 * fills those instalments oldest first and marks the plan done once nothing is left, and Cancel
 * takes back the interest that has not been paid. Each test runs inside its own TestShop, which is
 * disposed when the test ends.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The installments page: a plan on a customer's balance, collecting across instalments, cancelling.</summary>
public class InstallmentsTests
{
    /// <summary>A customer who bought 1200 on credit.</summary>
    private static Customer Debtor()
    {
        // Product takes a name, a sell price, the quantity in stock and a cost.
        var p = Product("ثلاجة", 1200, 5, 800);
        // The request has no PaidCash, so the whole 1200 goes on the customer's account as credit,
        // and the customer is created from the name and phone given.
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, CustomerName = "رامي", CustomerPhone = "01000000011",
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 1200 }],
        });
        return CustomerService.FindByPhone("01000000011");
    }

    // 1200 less 200 down leaves 1000; 10% interest makes 1100 over three instalments of 366.66, the last 366.68.
    private static InstallmentPlan Plan(Customer c, DateTime start) =>
        InstallmentService.Create(c.Id, null, 1200, 200, 10, 3, 1, start, "ثلاجة");

    /// <summary>
    /// The arguments after the customer are principal, down payment, interest percent, instalment
    /// count, months between instalments, first due date and a note.
    /// </summary>
    [Fact]
    public void Create_takes_the_down_payment_and_spreads_the_rest_with_interest()
    {
        using var shop = new TestShop();
        var c = Debtor();
        var cash = AccountService.Default(PaymentMethod.Cash)!.Value;
        var before = AccountService.Balance(cash);
        // Before any plan exists, the full 1200 owed lists the customer as a debtor.
        Assert.Equal([(c.Id, 1200m)], InstallmentService.Debtors().Select(d => (d.Item1.Id, d.Item2)));
        // A principal of 1300 is more than the 1200 the customer owes, so it is refused.
        Assert.Throws<InvalidOperationException>(() => InstallmentService.Create(c.Id, null, 1300, 0, 0, 3, 1, DateTime.Today, null));
        // A down payment equal to the whole principal leaves nothing to spread, so it is refused.
        Assert.Throws<InvalidOperationException>(() => InstallmentService.Create(c.Id, null, 1200, 1200, 0, 3, 1, DateTime.Today, null));

        var start = new DateTime(2030, 1, 31);
        var plan = InstallmentService.Create(c.Id, null, 1200, 200, 10, 3, 5, start, null);

        var (p, _, _, items) = InstallmentService.Get(plan.Id);
        Assert.Equal(1, p.EveryMonths);   // an unsupported spacing falls back to monthly
        // 1100 / 3 is 366.666…, so the first two instalments are cut to 366.66 and the last takes
        // 1100 − 733.32 = 366.68. A start on a month's last day keeps each later due date on its
        // month's last day, clamped where the month is shorter.
        Assert.Equal([(366.66m, start), (366.66m, new DateTime(2030, 2, 28)), (366.68m, new DateTime(2030, 3, 31))],
            items.Select(i => (i.Amount, i.DueDate)));
        Assert.Equal(1100m, CustomerService.GetBalance(c.Id));   // 1200 + 100 interest − 200 down
        // Only the down payment reaches the cash account; the interest does not.
        Assert.Equal(200m, AccountService.Balance(cash) - before);
        // Once the balance is under a plan, the customer is no longer listed as a debtor.
        Assert.Empty(InstallmentService.Debtors());
    }

    [Fact]
    public void Payments_fill_the_oldest_instalments_first_and_the_last_closes_the_plan()
    {
        using var shop = new TestShop();
        var c = Debtor();
        var plan = Plan(c, new DateTime(2030, 1, 1));

        InstallmentService.Pay(plan.Id, 500);
        var items = InstallmentService.Get(plan.Id).Item4;
        // The 500 fills the first instalment (366.66) and leaves 500 − 366.66 = 133.34 on the
        // second.
        Assert.Equal([366.66m, 133.34m, 0m], items.Select(i => i.Paid));
        // PaidAt is set only on an instalment that is fully paid; the partly paid second one stays
        // null.
        Assert.NotNull(items[0].PaidAt);
        Assert.Null(items[1].PaidAt);
        var row = InstallmentService.Plans().Single();
        // 1100 − 500 leaves 600, and the next due date is that of the second instalment, which is
        // still open.
        Assert.Equal((600m, new DateTime(2030, 2, 1)), (row.Left, row.NextDue));

        // Paying even 0.01 more than the 600 left is refused.
        Assert.Throws<InvalidOperationException>(() => InstallmentService.Pay(plan.Id, 600.01m));
        InstallmentService.Pay(plan.Id, 600);
        Assert.Equal("done", InstallmentService.Plans().Single().P.Status);
        Assert.Equal(0m, CustomerService.GetBalance(c.Id));
        // A plan that is done takes no further payment.
        Assert.Throws<InvalidOperationException>(() => InstallmentService.Pay(plan.Id, 1));
    }

    [Fact]
    public void Cancelling_gives_back_the_interest_and_frees_the_balance()
    {
        using var shop = new TestShop();
        var c = Debtor();
        var plan = Plan(c, new DateTime(2030, 1, 1));
        InstallmentService.Pay(plan.Id, 500);

        InstallmentService.Cancel(plan.Id);

        // 1100 − 500 paid − 100 interest given back
        Assert.Equal(500m, CustomerService.GetBalance(c.Id));
        Assert.Equal("cancelled", InstallmentService.Plans().Single().P.Status);
        // With the plan cancelled, the 500 still owed puts the customer back on the debtors list.
        Assert.Equal([(c.Id, 500m)], InstallmentService.Debtors().Select(d => (d.Item1.Id, d.Item2)));
        Assert.Throws<InvalidOperationException>(() => InstallmentService.Pay(plan.Id, 100));
        // A cancelled plan refuses both a payment and a second cancel.
        Assert.Throws<InvalidOperationException>(() => InstallmentService.Cancel(plan.Id));
    }

    [Fact]
    public void Interest_and_its_refund_move_no_cash_in_the_drawer_or_the_ledger()
    {
        using var shop = new TestShop();
        AccountingService.Enabled = true;
        var c = Debtor();
        // Drawer reads the first summary value of today's cash-closing report, as formatted text.
        string Drawer() => ReportService.Run(ReportKind.CashClosing, DateTime.Today, DateTime.Today).Summary[0].Value;

        var plan = Plan(c, new DateTime(2030, 1, 1));
        Assert.Equal("200.00", Drawer());   // the down payment only; the 100 interest is on the customer's account

        InstallmentService.Cancel(plan.Id);
        Assert.Equal("200.00", Drawer());
        // The balance goes 1200 − 200 down = 1000 once the 100 interest has been taken back.
        Assert.Equal(1000m, CustomerService.GetBalance(c.Id));
        AccountingService.GenerateAuto(DateTime.Today, DateTime.Today);
        // Automatic journal entries are generated for today, and the cash account's trial-balance
        // row is read.
        var cash = AccountingService.TrialBalance(DateTime.Today, DateTime.Today).Single(r => r.Code == AccountingService.Cash);
        // The cash account has a debit of only the 200 down payment and no credit, so neither the
        // interest nor its reversal went through cash.
        Assert.Equal((200m, 0m), (cash.Debit, cash.Credit));
    }
}
