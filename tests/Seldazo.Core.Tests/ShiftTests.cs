/*
 * Checks shift handling through the Shifts calls. A required shift gates sales, and an open
 * shift's totals add up the sales and cash expenses made while it is open. Closing compares a
 * counted amount with the expected drawer amount, and a closed shift keeps its figures. Each test
 * turns ShiftService.Enabled on for itself, after the first call shows GuardSale passing with it
 * off.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The shifts page: open, sell inside the shift, close with a count.</summary>
public class ShiftTests
{
    [Fact]
    public void A_required_shift_blocks_selling_until_it_is_opened()
    {
        using var shop = new TestShop();
        Shifts.GuardSale();   // shifts off: nothing to check
        ShiftService.Enabled = true;
        Shifts.Required = true;
        Assert.Throws<InvalidOperationException>(Shifts.GuardSale);
        Shifts.Open(100, null, null);
        Shifts.GuardSale();
        // A second Open while a shift is already open is refused.
        Assert.Throws<InvalidOperationException>(() => Shifts.Open(50, null, null));
    }

    [Fact]
    public void Closing_counts_the_drawer_against_float_plus_cash_sales()
    {
        using var shop = new TestShop();
        ShiftService.Enabled = true;
        var shift = Shifts.Open(100, null, "بداية");
        var p = Product("قلم", 50, 10, 20);
        Sell(100, (p, 2));
        // This card-paid sale of 50 counts toward SalesTotal and PayCard but not toward the
        // expected cash.
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCard = 50,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 50 }],
        });

        ExpenseService.AddExpense(new Expense
        {
            CategoryId = ExpenseService.GetCategories().First().Id, Amount = 30, Date = DateTime.Today, Method = PaymentMethod.Cash,
        });

        var t = Shifts.Totals(Shifts.OpenFor()!);
        Assert.Equal(2, t.SalesCount);
        Assert.Equal(150m, t.SalesTotal);
        Assert.Equal(100m, t.PayCash);
        Assert.Equal(50m, t.PayCard);
        Assert.Equal(170m, t.Expected);   // 100 float + 100 cash sales − 30 paid from the drawer

        // The denominations replace the typed amount: 100 + 3 × 20 = 160, ten short, and the
        // shortage comes off the drawer's account.
        var drawer = AccountService.Balance(shift.AccountId!.Value);
        // The typed 500 is ignored because a denomination count is given. postDiff true books the
        // difference to the shift's account.
        var closed = Shifts.Close(shift.Id, 500, new Dictionary<decimal, int> { [100] = 1, [20] = 3 }, postDiff: true, null);
        Assert.Equal(160m, closed.CountedCash);
        Assert.Equal(-10m, closed.CashDiff);
        Assert.Equal(-10m, AccountService.Balance(shift.AccountId!.Value) - drawer);
        Assert.False(closed.IsOpen);
        // A closed shift cannot be closed again.
        Assert.Throws<InvalidOperationException>(() => Shifts.Close(shift.Id, 200, null, false, null));

        // Later sales don't change the closed shift's snapshot.
        Sell(50, (p, 1));
        // Still 150: the sale just above came after the close and is not counted.
        Assert.Equal(150m, Shifts.Totals(Shifts.Get(shift.Id)!).SalesTotal);
        Assert.Single(Shifts.History(DateTime.Today, DateTime.Today.AddDays(1), status: ShiftStatus.Closed));
        Assert.Equal(10, Shifts.HistoryReport(Shifts.Recent(), DateTime.Today, DateTime.Today).Table.Columns.Count);
    }

    [Fact]
    public void A_close_needs_a_count()
    {
        using var shop = new TestShop();
        ShiftService.Enabled = true;
        var shift = Shifts.Open(0, null, null);
        // With neither an amount nor a count, the close is refused. A negative piece count is
        // refused even when an amount is typed.
        Assert.Throws<InvalidOperationException>(() => Shifts.Close(shift.Id, null, null, false, null));
        Assert.Throws<InvalidOperationException>(() => Shifts.Close(shift.Id, 10, new Dictionary<decimal, int> { [5] = -1 }, false, null));
    }
}
