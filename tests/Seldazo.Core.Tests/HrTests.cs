/*
 * Drives HrService the way the HR page does, each test on a fresh TestShop with the HR module
 * switched on. Employees are saved, punch in and out, and take leave that draws on their balance.
 * A monthly payroll is built from salary, absence, commission on the linked user's sales and
 * recorded moves. Paying it moves money out of the cash account and locks the period.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The HR page: employees, punches, leaves, moves and the monthly payroll, through HrViewModel's calls.</summary>
public class HrTests
{
    /// <summary>
    /// Every hire earns 2600 basic over 26 work days, a day rate of 100, plus 400 allowances less
    /// 100 insurance, so a month with nothing else nets 2900.
    /// </summary>
    private static Employee Hire(string name, int? userId = null, decimal commission = 0, decimal leave = 0) =>
        HrService.SaveEmployee(new Employee
        {
            Name = name, JobTitle = "بائع", ContractType = "full", BasicSalary = 2600, Allowances = 400, Insurance = 100,
            CommissionPct = commission, WorkDays = 26, LeaveBalance = leave, UserId = userId, IsActive = true,
        });

    [Fact]
    public void Employee_is_saved_punches_in_and_out_and_annual_leave_draws_on_the_balance()
    {
        using var shop = new TestShop();
        Modules.Hr = true;
        // The saved name comes back trimmed.
        var e = Hire(" سامي ", leave: 5);
        Assert.Equal("سامي", e.Name);
        Assert.Single(HrService.Employees());
        var admin = AuthService.GetUsers().Single();
        // Re-saving by Id links the admin user to this employee.
        HrService.SaveEmployee(new Employee { Id = e.Id, Name = "سامي", WorkDays = 26, LeaveBalance = 5, UserId = admin.Id, IsActive = true });
        // One user links to one employee.
        Assert.Throws<InvalidOperationException>(() => Hire("منى", userId: admin.Id));

        // First punch of the day is in, the next is out, then a new pair opens.
        Assert.True(HrService.Punch(e.Id, "pos"));
        Assert.False(HrService.Punch(e.Id, "pos"));
        Assert.True(HrService.Punch(e.Id, "pos"));
        var rows = HrService.AttendanceOf(DateTime.Today, DateTime.Today, e.Id);
        Assert.Equal(2, rows.Count);
        Assert.Single(rows, r => r.Row.CheckOut == null);

        // Today through two days on is three days, taking the balance from 5 to 2.
        HrService.SaveLeave(e.Id, "annual", DateTime.Today, DateTime.Today.AddDays(2), null);
        Assert.Equal(2m, HrService.Employees().Single().LeaveBalance);
        // A second three-day annual leave exceeds the 2 left and is refused.
        Assert.Throws<InvalidOperationException>(() => HrService.SaveLeave(e.Id, "annual", DateTime.Today, DateTime.Today.AddDays(2), null));
        // Sick leave leaves the balance alone.
        HrService.SaveLeave(e.Id, "sick", DateTime.Today, DateTime.Today.AddDays(2), null);
        Assert.Equal(2m, HrService.Employees().Single().LeaveBalance);
        // Deleting the annual leave returns its three days.
        HrService.DeleteLeave(HrService.Leaves(e.Id).Single(l => l.Row.Kind == "annual").Row.Id);
        Assert.Equal(5m, HrService.Employees().Single().LeaveBalance);
    }

    [Fact]
    public void Absence_comes_from_unpaid_leave_or_from_attendance_when_set()
    {
        using var shop = new TestShop();
        Modules.Hr = true;
        var e = Hire("سامي", leave: 10);
        // The first of last month, so the whole period lies in the past.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        var period = first.ToString("yyyy-MM");
        HrService.SaveLeave(e.Id, "unpaid", first.AddDays(9), first.AddDays(11), null);   // 3 days
        HrService.SaveLeave(e.Id, "annual", first.AddDays(12), first.AddDays(13), null);  // 2 days
        foreach (var d in Enumerable.Range(0, 9).Concat(Enumerable.Range(14, 11)))         // 20 days
            HrService.SaveAttendance(e.Id, first.AddDays(d), TimeSpan.FromHours(9), TimeSpan.FromHours(17), null);

        // The day rate is 2600 / 26 = 100.
        var line = HrService.Lines(HrService.Build(period).Id).Single().Line;
        // Only the 3 unpaid days count as absent here, at 100 each.
        Assert.Equal(3m, line.DaysAbsent);
        Assert.Equal(300m, line.Absence);
        Assert.Equal(2600m + 400 - 300 - 100, line.Net);

        // 26 work days − 20 punched − 5 on leave + the 3 unpaid counted back = 4.
        HrService.AbsenceFromAttendance = true;
        // An unpaid period can be built again, and its total is this single employee's net.
        var payroll = HrService.Build(period);
        line = HrService.Lines(payroll.Id).Single().Line;
        Assert.Equal(4m, line.DaysAbsent);
        Assert.Equal(400m, line.Absence);
        Assert.Equal(line.Net, payroll.Total);
    }

    [Fact]
    public void Payroll_adds_commission_and_moves_and_is_paid_once()
    {
        using var shop = new TestShop();
        Modules.Hr = true;
        AppSettings.TaxEnabled = false;
        // The role whose discount cap is 5 serves as the cashier's role.
        var role = AuthService.GetRoles().First(r => r.MaxDiscountPercent == 5);
        AuthService.SaveUser(new User { Username = "cashier", FullName = "كاشير", RoleId = role.Id, IsActive = true }, "pass1234");
        var cashierId = AuthService.GetUsers().Single(u => u.Username == "cashier").Id;
        var e = Hire("سامي", userId: cashierId, commission: 10);

        // The cashier sells 1000, less a 500 return: commission 10% of 500.
        var p = Product("ساعة", 500, 10, 200);
        // Login returns null on success; the sale and return below are made as the cashier, which
        // is how the commission finds them.
        Assert.Null(AuthService.Login("cashier", "pass1234"));
        var sale = Sell(1000, (p, 2));
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.SaleReturn, RefInvoiceId = sale.Id, PaidCash = 500,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 500 }],
        });
        // Back to the admin before the moves are recorded.
        Assert.Null(AuthService.Login(Admin, Password));

        var cash = AccountService.Default(PaymentMethod.Cash)!.Value;
        HrService.AddMove(e.Id, "bonus", 150, DateTime.Today);
        HrService.AddMove(e.Id, "deduction", 50, DateTime.Today);
        var advance = HrService.AddMove(e.Id, "advance", 300, DateTime.Today, null, "سلفة");
        Assert.Equal(200m, AccountService.Balance(cash));   // 1000 − 500 − 300
        // A move with a zero amount is refused.
        Assert.Throws<InvalidOperationException>(() => HrService.AddMove(e.Id, "bonus", 0, DateTime.Today));

        var period = DateTime.Today.ToString("yyyy-MM");
        var payroll = HrService.Build(period);
        var line = HrService.Lines(payroll.Id).Single().Line;
        // Commission is 10% of 1000 sold less 500 returned.
        Assert.Equal(50m, line.Commission);
        Assert.Equal(150m, line.Bonus);
        Assert.Equal(50m, line.Deductions);
        Assert.Equal(300m, line.Advances);
        Assert.Equal(2600m + 400 + 150 + 50 - 50 - 300 - 100, line.Net);

        // A bonus added after the build is not in the net, so paying waits for a rebuild.
        HrService.AddMove(e.Id, "bonus", 100, DateTime.Today);
        Assert.Throws<InvalidOperationException>(() => HrService.Pay(payroll.Id, null));
        line = HrService.Lines(HrService.Build(period).Id).Single().Line;
        Assert.Equal(250m, line.Bonus);

        // After the rebuild, payroll.Id from the first build is still accepted for payment.
        HrService.Pay(payroll.Id, null);
        // Cash drops from 200 by the net.
        Assert.Equal(200m - line.Net, AccountService.Balance(cash));
        Assert.Equal("paid", HrService.GetPayroll(period)!.Status);
        // Paying locks every move, so an advance can no longer be deleted, and the period can be
        // neither paid nor built again.
        Assert.True(HrService.Moves(e.Id).All(m => m.Locked));
        Assert.Throws<InvalidOperationException>(() => HrService.DeleteMove(advance.Id));
        Assert.Throws<InvalidOperationException>(() => HrService.Pay(payroll.Id, null));
        Assert.Throws<InvalidOperationException>(() => HrService.Build(period));
    }

    [Fact]
    public void Deleting_an_open_advance_gives_the_money_back()
    {
        using var shop = new TestShop();
        Modules.Hr = true;
        var e = Hire("سامي");
        var cash = AccountService.Default(PaymentMethod.Cash)!.Value;
        // An open advance is paid out of cash at once.
        var advance = HrService.AddMove(e.Id, "advance", 300, DateTime.Today);
        Assert.Equal(-300m, AccountService.Balance(cash));
        // Deleting it before any payroll locks it puts the 300 back.
        HrService.DeleteMove(advance.Id);
        Assert.Equal(0m, AccountService.Balance(cash));
        Assert.Empty(HrService.Moves(e.Id));
    }
}
