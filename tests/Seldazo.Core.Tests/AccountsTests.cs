/*
 * Tests the treasury on two accounts: the default bank made on first load and a drawer opened at
 * 500. Balances come from the opening amount plus moves. A transfer writes a pair of moves that
 * point at each other. Withdrawals and transfers are checked against the balance unless the
 * AccAllowNegative setting is on. Statements and the period report open with the moves dated
 * before the period.
 */
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;

namespace Seldazo.Core.Tests;

/// <summary>The treasury page: transfers, deposits and withdrawals, the statement and the period report, through AccountsViewModel's calls.</summary>
public class AccountsTests
{
    /// <summary>
    /// Calling GetSummaries first is what makes the default accounts, so Single finds exactly one
    /// bank.
    /// </summary>
    private static (Account Drawer, Account Bank) TwoAccounts()
    {
        // The page's first load makes the default drawer and bank account.
        var bank = AccountService.GetSummaries().Single(s => s.Account.Type == AccountType.Bank).Account;
        var drawer = AccountService.Save(new Account { Name = "خزنة الفرع", Type = AccountType.Cash, OpeningBalance = 500, IsActive = true, SortOrder = 1 });
        return (drawer, bank);
    }

    [Fact]
    public void Transfer_moves_money_between_two_linked_moves()
    {
        using var shop = new TestShop();
        var (drawer, bank) = TwoAccounts();
        AccountService.Transfer(drawer.Id, bank.Id, 200, "إيداع البنك");
        Assert.Equal(300m, AccountService.Balance(drawer.Id));
        Assert.Equal(200m, AccountService.Balance(bank.Id));
        // Each side's TransferId holds the other side's Id, which lets either move find its
        // partner.
        using (var db = Db.Create())
        {
            var outMove = db.AccountMoves.Single(m => m.Kind == "transfer_out");
            var inMove = db.AccountMoves.Single(m => m.Kind == "transfer_in");
            Assert.Equal(inMove.Id, outMove.TransferId);
            Assert.Equal(outMove.Id, inMove.TransferId);
        }
        // A transfer to the same account and a transfer of 0 are both refused.
        Assert.Throws<InvalidOperationException>(() => AccountService.Transfer(drawer.Id, drawer.Id, 10, null));
        Assert.Throws<InvalidOperationException>(() => AccountService.Transfer(drawer.Id, bank.Id, 0, null));
        // An account with moves is kept; one without can go.
        Assert.Throws<InvalidOperationException>(() => AccountService.Delete(drawer.Id));
        var spare = AccountService.Save(new Account { Name = "محفظة", Type = AccountType.Wallet, IsActive = true });
        AccountService.Delete(spare.Id);
        Assert.DoesNotContain(AccountService.GetSummaries(), s => s.Account.Id == spare.Id);
    }

    [Fact]
    public void Going_below_zero_is_refused_unless_negative_balances_are_allowed()
    {
        using var shop = new TestShop();
        var (drawer, bank) = TwoAccounts();
        // With false the move adds money, so 500 + 100 = 600; with true it takes money out.
        AccountService.CashMove(drawer.Id, false, 100, "رأس مال");
        Assert.Equal(600m, AccountService.Balance(drawer.Id));
        // A withdrawal needs a note, and 601 is one over the 600 balance, whether it is withdrawn
        // or transferred.
        Assert.Throws<InvalidOperationException>(() => AccountService.CashMove(drawer.Id, true, 50, " "));
        Assert.Throws<InvalidOperationException>(() => AccountService.CashMove(drawer.Id, true, 601, "مسحوبات"));
        Assert.Throws<InvalidOperationException>(() => AccountService.Transfer(drawer.Id, bank.Id, 601, null));
        // Down to exactly zero is fine.
        AccountService.CashMove(drawer.Id, true, 600, "مسحوبات");
        Assert.Equal(0m, AccountService.Balance(drawer.Id));

        // With the setting on, taking 50 and then 30 out of 0 leaves −80.
        AppSettings.Set("AccAllowNegative", true.ToString());
        AccountService.CashMove(drawer.Id, true, 50, "مسحوبات");
        AccountService.Transfer(drawer.Id, bank.Id, 30, null);
        Assert.Equal(-80m, AccountService.Balance(drawer.Id));
    }

    [Fact]
    public void Statement_opens_with_earlier_moves_and_the_report_splits_in_and_out()
    {
        using var shop = new TestShop();
        var (drawer, bank) = TwoAccounts();
        // An expense dated yesterday leaves the drawer before today's statement starts.
        var category = ExpenseService.GetCategories().First();
        ExpenseService.AddExpense(new Expense
        {
            CategoryId = category.Id, Amount = 50, Date = DateTime.Today.AddDays(-1), Method = PaymentMethod.Cash, AccountId = drawer.Id,
        });
        AccountService.CashMove(drawer.Id, false, 100, "رأس مال");
        AccountService.Transfer(drawer.Id, bank.Id, 200, null);

        // The opening 450 is the 500 start less yesterday's 50 expense. The rows then run 450 +
        // 100 = 550 and 550 − 200 = 350.
        var (opening, rows) = AccountService.Statement(drawer.Id, DateTime.Today, DateTime.Today);
        Assert.Equal(450m, opening);
        Assert.Equal([100m, 0m], rows.Select(r => r.In));
        Assert.Equal([0m, 200m], rows.Select(r => r.Out));
        Assert.Equal([550m, 350m], rows.Select(r => r.Balance));

        // The report repeats those figures per account.
        var (accounts, kinds) = AccountService.Report(DateTime.Today, DateTime.Today);
        var row = accounts.Single(a => a.Name == "خزنة الفرع");
        Assert.Equal(450m, row.Opening);
        Assert.Equal(100m, row.In);
        Assert.Equal(200m, row.Out);
        Assert.Equal(350m, row.Closing);
        // The bank had no moves before today, so it closes at the 200 it received. Each k.kind is
        // matched to a value in Kinds to recover its key, and the nets come out here as 200, 100
        // and −200.
        Assert.Equal(200m, accounts.Single(a => a.Name == bank.Name).Closing);
        // Yesterday's expense is outside the period; the transfer shows as its two sides.
        Assert.Equal([("transfer_in", 200m), ("deposit", 100m), ("transfer_out", -200m)],
            kinds.Select(k => (AccountService.Kinds.Single(n => n.Value == k.kind).Key, k.net)));
    }
}
