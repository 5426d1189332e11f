/*
 * Tests RentalService end to end on a fresh TestShop per fact. Each fact saves a unit with Flat,
 * opens a contract with Rent, then reads back the bills, the default cash account, the tenant's
 * customer balance and the unit's status. Cash movements are checked as a difference from a
 * balance read before the contract, so nothing depends on what the seed data put in the cash
 * account.
 */
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;
using Seldazo.Core.Services;
using Xunit;

namespace Seldazo.Core.Tests;

/// <summary>The rentals page: contracts and their bills, invoicing what is due, the deposit, ending, unit status and profit.</summary>
public class RentalsTests
{
    /// <summary>
    /// Set once to the first day of this month, so monthly bills fall on whole months: a 3-period
    /// contract from Month ends one day before Month plus 3 months.
    /// </summary>
    private static readonly DateTime Month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    private static RentUnit Flat(string name = "شقة 3") =>
        RentalService.SaveUnit(new RentUnit { Name = name, Kind = "apartment", Rate = 3000, RatePeriod = "month", Deposit = 6000 });

    /// <summary>
    /// Defaults to 3 periods, periodic billing and no deposit. As the facts show, firstPaid null
    /// leaves the first bill to IssueDue, while 0 invoices it on account with nothing paid.
    /// </summary>
    private static RentContract Rent(RentUnit u, DateTime start, int count = 3, decimal depositPaid = 0, decimal? firstPaid = null,
        DateTime? end = null, decimal? rent = null, string billing = "periodic") => RentalService.Create(new RentalService.NewContract
    {
        UnitId = u.Id, CustomerName = "عادل", CustomerPhone = "01000000061", StartDate = start, EndDate = end, Count = count,
        Rent = rent, Billing = billing, DepositPaid = depositPaid, FirstPaid = firstPaid, Method = PaymentMethod.Cash,
    });

    private static decimal Cash() => AccountService.Balance(AccountService.Default(PaymentMethod.Cash)!.Value);

    [Fact]
    public void Contract_bills_each_period_invoices_the_first_and_takes_the_deposit()
    {
        using var shop = new TestShop();
        var u = Flat();
        var cash = Cash();

        // Cash rises by the 6000 deposit plus the 3000 first month, 9000 in all.
        var c = Rent(u, Month, depositPaid: 6000, firstPaid: 3000);

        Assert.Equal(Month.AddMonths(3).AddDays(-1), c.EndDate);
        var bills = RentalService.Bills(c.Id);
        Assert.Equal([(Month, 3000m, "invoiced"), (Month.AddMonths(1), 3000m, "due"), (Month.AddMonths(2), 3000m, "due")],
            bills.Select(b => (b.Bill.DueDate, b.Bill.Amount, b.Bill.Status)));
        Assert.Equal(0m, bills[0].Credit);
        Assert.Equal(9000m, Cash() - cash);
        Assert.Equal(RentalService.Rented, RentalService.Unit(u.Id).Status);
        // The deposit is already collected, and a second contract overlapping the third month of
        // the same unit is refused.
        Assert.Throws<InvalidOperationException>(() => RentalService.CollectDeposit(c.Id, 1));
        Assert.Throws<InvalidOperationException>(() => Rent(u, Month.AddMonths(2)));
    }

    [Fact]
    public void A_short_last_period_is_prorated_and_upfront_billing_makes_one_bill()
    {
        using var shop = new TestShop();
        var start = new DateTime(2030, 1, 1);
        var c = Rent(Flat(), start, end: new DateTime(2030, 2, 10), rent: 3100);
        // 3100 for February's first 10 of 28 days
        Assert.Equal([3100m, 1107.14m], RentalService.Bills(c.Id).Select(b => b.Bill.Amount));
        // A start years ahead leaves the unit Reserved, not Rented.
        Assert.Equal(RentalService.Reserved, RentalService.Unit(c.UnitId).Status);

        // Upfront billing makes one bill for the whole term: 3 × 1000 = 3000, due on 1 January and
        // covering up to 31 March.
        var up = Rent(Flat("محل 1"), start, count: 3, rent: 1000, billing: "upfront");
        var bill = Assert.Single(RentalService.Bills(up.Id)).Bill;
        Assert.Equal((3000m, start, new DateTime(2030, 3, 31)), (bill.Amount, bill.DueDate, bill.PeriodTo));
    }

    [Fact]
    public void IssueDue_puts_due_bills_on_account_and_profit_sets_invoiced_rent_against_costs()
    {
        using var shop = new TestShop();
        var u = Flat();
        // Started two months back with 4 periods, so three bills (months −2, −1 and 0) are due by
        // today, giving 3 × 3000 = 9000 on account; the second IssueDue finds nothing left.
        var c = Rent(u, Month.AddMonths(-2), count: 4);

        Assert.Equal(3, RentalService.IssueDue());
        Assert.Equal(0, RentalService.IssueDue());
        Assert.Equal(9000m, CustomerService.GetBalance(c.CustomerId));

        var last = RentalService.Bills(c.Id)[3].Bill;
        // Paying 1000 against the 3000 bill puts 2000 on credit, so the balance goes from 9000 to
        // 11000; the bill can't be invoiced again.
        Assert.Equal(2000m, RentalService.InvoiceBill(last.Id, 1000).CreditAmount);
        Assert.Throws<InvalidOperationException>(() => RentalService.InvoiceBill(last.Id, 0));
        Assert.Equal(11000m, CustomerService.GetBalance(c.CustomerId));

        // A cost the tenant bears, paid from a stopped account, fails whole: no charge is left on the contract.
        var stopped = AccountService.Save(new Account { Name = "خزنة قديمة", Type = AccountType.Cash, IsActive = false });
        Assert.Throws<InvalidOperationException>(() => RentalService.AddCost(u.Id, null, 200, DateTime.Today, "كسر",
            PaymentMethod.Cash, stopped.Id, chargeTenant: true));
        // The failed cost added no bill, so the count is still the original 4.
        Assert.Equal(4, RentalService.Bills(c.Id).Count);

        var cost = RentalService.AddCost(u.Id, null, 500, DateTime.Today, "سباكة", chargeTenant: true);
        var charge = Assert.Single(RentalService.Bills(c.Id), b => b.Bill.Id == cost.BillId).Bill;
        Assert.Equal((500m, "extra"), (charge.Amount, charge.Kind));
        var row = Assert.Single(RentalService.Profit(Month.AddMonths(-2), Month.AddMonths(2)));
        // Income is the four 3000 rents (12000), set against the 500 cost for a net of 11500.
        Assert.Equal((12000m, 500m, 11500m), (row.Income, row.Cost, row.Net));
        // Ending the range the day before Month keeps only the first two rents, 6000.
        Assert.Equal(6000m, RentalService.Profit(Month.AddMonths(-2), Month.AddDays(-1)).Single().Income);
    }

    [Fact]
    public void Ending_settles_the_deposit_cuts_the_running_period_and_frees_the_unit()
    {
        using var shop = new TestShop();
        var u = Flat();
        var cash = Cash();
        var c = Rent(u, Month, depositPaid: 6000, firstPaid: 0);
        var endDay = Month.AddMonths(1).AddDays(9);

        // Both splits are refused; the accepted one below adds up exactly to the 6000 held.
        Assert.Throws<InvalidOperationException>(() => RentalService.End(c.Id, endDay, refund: 7000));
        Assert.Throws<InvalidOperationException>(() => RentalService.End(c.Id, endDay, applied: 3500));
        // 3000 of the deposit pays the invoiced first month, 2000 goes back, 1000 is kept.
        RentalService.End(c.Id, endDay, refund: 2000, applied: 3000, kept: 1000, checkout: "سليمة");

        var ended = RentalService.Contract(c.Id);
        Assert.Equal((RentalService.Ended, endDay, 0m), (ended.Status, ended.EndDate, ended.DepositHeld));
        // endDay is the 10th of next month, so the running bill is cut to 10 days: in a 30-day
        // month 3000 × 10 / 30 = 1000, rounded by Money.
        var running = PricingEngine.Money(3000m * 10 / DateTime.DaysInMonth(endDay.Year, endDay.Month));
        Assert.Equal([(3000m, "invoiced"), (running, "due"), (3000m, "cancelled")],
            RentalService.Bills(c.Id).Select(b => (b.Bill.Amount, b.Bill.Status)));
        Assert.Equal(endDay, RentalService.Bills(c.Id)[1].Bill.PeriodTo);
        Assert.Equal(0m, CustomerService.GetBalance(c.CustomerId));
        Assert.Equal(4000m, Cash() - cash);   // 6000 in, 2000 back to the tenant
        Assert.Equal(RentalService.Available, RentalService.Unit(u.Id).Status);
    }

    [Fact]
    public void SyncAll_brings_each_units_status_back_in_line_except_inactive_ones()
    {
        using var shop = new TestShop();
        var rented = Flat("شقة 1");
        var empty = Flat("شقة 2");
        var off = Flat("شقة 4");
        Rent(rented, DateTime.Today);
        RentalService.SaveUnit(off, inactive: true);
        // Statuses are written straight to the database so that two of them no longer match the
        // units' contracts.
        using (var db = Db.Create())
        {
            // As if yesterday's reservation started today and a contract was removed by hand.
            db.RentUnits.Single(x => x.Id == rented.Id).Status = RentalService.Reserved;
            db.RentUnits.Single(x => x.Id == empty.Id).Status = RentalService.Rented;
            db.SaveChanges();
        }

        // Rented has a contract running from today and goes back to Rented, empty has none and
        // becomes Available, and the inactive unit stays Inactive.
        RentalService.SyncAll();

        Assert.Equal([RentalService.Rented, RentalService.Available, RentalService.Inactive],
            new[] { rented, empty, off }.Select(x => RentalService.Unit(x.Id).Status));
    }
}
