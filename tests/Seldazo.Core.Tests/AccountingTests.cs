/*
 * Tests the double-entry ledger. Manual entries are checked for balance, leaf accounts and a
 * description, then read back through the ledger, the chart and the trial balance. Automatic
 * entries are built from a day's sales, purchases and expenses. Each test starts a fresh TestShop
 * and switches accounting on before posting.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The general ledger page: manual entries, automatic daily entries, ledger and trial balance, through AccountingViewModel's calls.</summary>
public class AccountingTests
{
    /// <summary>
    /// Looks an account up by code among the posting accounts only; Single throws if the code is
    /// not one of them.
    /// </summary>
    private static int Gl(string code) => AccountingService.PostingAccounts().Single(a => a.Code == code).Id;

    [Fact]
    public void A_manual_entry_must_balance_and_post_to_leaf_accounts()
    {
        using var shop = new TestShop();
        AccountingService.Enabled = true;
        int cash = Gl(AccountingService.Cash), capital = Gl(AccountingService.Capital), rent = Gl("5203");
        var yesterday = DateTime.Today.AddDays(-1);

        // The all-zero third line is dropped, which is why the entry keeps two lines, and as the
        // first entry it is numbered 1.
        var first = AccountingService.SaveEntry(0, yesterday, "رأس مال", [new(cash, 1000, 0, null), new(capital, 0, 1000, null), new(0, 0, 0, null)]);
        Assert.Equal(1, first.Number);
        Assert.Equal(2, first.Lines.Count);
        AccountingService.SaveEntry(0, DateTime.Today, "إيجار", [new(rent, 300, 0, "شهر"), new(cash, 0, 300, null)]);

        // Refused in turn: debits of 300 against credits of 200, a single line, a line holding
        // both a debit and a credit (with totals 0.01 apart), a group account, and a blank
        // description.
        Assert.Throws<InvalidOperationException>(() => AccountingService.SaveEntry(0, DateTime.Today, "خطأ", [new(rent, 300, 0, null), new(cash, 0, 200, null)]));
        Assert.Throws<InvalidOperationException>(() => AccountingService.SaveEntry(0, DateTime.Today, "خطأ", [new(rent, 300, 0, null)]));
        Assert.Throws<InvalidOperationException>(() => AccountingService.SaveEntry(0, DateTime.Today, "خطأ", [new(rent, 300, 300, null), new(cash, 0, 0.01m, null)]));
        var group = AccountingService.Chart().Single(r => r.Account.Code == "11").Account.Id;
        Assert.Throws<InvalidOperationException>(() => AccountingService.SaveEntry(0, DateTime.Today, "خطأ", [new(group, 300, 0, null), new(cash, 0, 300, null)]));
        Assert.Throws<InvalidOperationException>(() => AccountingService.SaveEntry(0, DateTime.Today, " ", [new(rent, 300, 0, null), new(cash, 0, 300, null)]));

        // Yesterday's entry opens today's ledger; the group account "11" reads its branch.
        var (opening, lines) = AccountingService.Ledger(group, DateTime.Today, DateTime.Today);
        // The opening 1000 is yesterday's cash debit. Today's 300 rent credit leaves 700 on the
        // branch, and the top group "1" shows the same 700.
        Assert.Equal(1000m, opening);
        Assert.Equal(700m, Assert.Single(lines).Balance);
        Assert.Equal(700m, AccountingService.Chart().Single(r => r.Account.Code == "1").Balance);

        // Cash opens with a 1000 debit, takes 300 in credit and closes at a 700 debit. Capital
        // closes at a 1000 credit, and 700 of cash plus 300 of rent match it, so both closing
        // columns sum alike.
        var trial = AccountingService.TrialBalance(DateTime.Today, DateTime.Today);
        var cashRow = trial.Single(r => r.Code == AccountingService.Cash);
        Assert.Equal((1000m, 0m, 300m, 700m), (cashRow.OpenDebit, cashRow.Debit, cashRow.Credit, cashRow.CloseDebit));
        Assert.Equal(1000m, trial.Single(r => r.Code == AccountingService.Capital).CloseCredit);
        Assert.Equal(trial.Sum(r => r.CloseDebit), trial.Sum(r => r.CloseCredit));
    }

    [Fact]
    public void Automatic_entries_post_the_days_sales_purchases_and_expenses_and_replace_on_rerun()
    {
        using var shop = new TestShop();
        AccountingService.Enabled = true;
        AppSettings.TaxEnabled = false;
        var p = Product("قلم", 50, 10, 20);                  // opening stock 200 against capital
        Sell(100, (p, 2));                                   // sales 100, cost 40
        var supplier = SupplierService.Save(new Supplier { Name = "المورد" });
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Purchase, SupplierId = supplier.Id, AllowCredit = true,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 5, UnitPrice = 20 }],
        });
        ExpenseService.AddExpense(new Expense
        {
            CategoryId = ExpenseService.GetCategories().First().Id, Amount = 30, Date = DateTime.Today, Method = PaymentMethod.Cash,
        });

        // Running generation twice for the same day still yields one entry, because the rerun
        // replaces the day's automatic entry instead of adding another.
        Assert.Equal(1, AccountingService.GenerateAuto(DateTime.Today, DateTime.Today));
        Assert.Equal(1, AccountingService.GenerateAuto(DateTime.Today, DateTime.Today));
        var entry = Assert.Single(AccountingService.Entries(DateTime.Today, DateTime.Today, null));
        Assert.Equal("auto", entry.Source);
        // An automatic entry cannot be edited by hand through SaveEntry.
        Assert.Throws<InvalidOperationException>(() => AccountingService.SaveEntry(entry.Id, DateTime.Today, "تعديل",
            [new(Gl(AccountingService.Cash), 1, 0, null), new(Gl(AccountingService.Capital), 0, 1, null)]));

        // The purchase was on credit, so 5 × 20 = 100 sits with suppliers and not in cash.
        // Receivables stay at 0 after the sale. Credit balances show as negative nets.
        var trial = AccountingService.TrialBalance(DateTime.Today, DateTime.Today).ToDictionary(r => r.Code);
        decimal Net(string code) => trial[code].CloseDebit - trial[code].CloseCredit;
        Assert.Equal(70m, Net(AccountingService.Cash));               // 100 in, 30 out
        Assert.Equal(260m, Net(AccountingService.Inventory));         // 200 − 40 + 100
        Assert.Equal(0m, Net(AccountingService.Receivables));
        Assert.Equal(-100m, Net(AccountingService.Suppliers));
        Assert.Equal(-200m, Net(AccountingService.Capital));
        Assert.Equal(-100m, Net(AccountingService.Sales));
        Assert.Equal(40m, Net(AccountingService.Cogs));
        Assert.Equal(30m, Net(AccountingService.Expenses));
        Assert.Equal(trial.Values.Sum(r => r.Debit), trial.Values.Sum(r => r.Credit));
    }
}
