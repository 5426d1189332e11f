/*
 * Exercises ExpenseService on a fresh TestShop per test. Expenses move money out of the default
 * cash account, and deleting one puts it back. Categories carry a monthly budget that
 * ReportService scales to the report's period. The Spend helper is the one way expenses are added
 * here, always in cash.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;

namespace Seldazo.Core.Tests;

/// <summary>The expenses page: expenses paid from an account, deleted, and measured against each category's budget.</summary>
public class ExpensesTests
{
    /// <summary>
    /// AccountId is left null, and the first test shows the expense then lands on the default cash
    /// account.
    /// </summary>
    private static void Spend(int categoryId, decimal amount, DateTime? date = null, string description = "") =>
        ExpenseService.AddExpense(new Expense
        {
            CategoryId = categoryId, Amount = amount, Date = date ?? DateTime.Today,
            Method = PaymentMethod.Cash, Description = description, AccountId = null,
        });

    [Fact]
    public void An_expense_leaves_its_account_and_deleting_it_gives_the_money_back()
    {
        using var shop = new TestShop();
        var rent = ExpenseService.GetCategories().First();
        var cash = AccountService.Default(PaymentMethod.Cash)!.Value;

        Spend(rent.Id, 250, description: "إيجار الشهر");
        // The fresh shop's cash account holds only this expense, so its balance is the negative
        // amount.
        Assert.Equal(-250m, AccountService.Balance(cash));
        var expense = Assert.Single(ExpenseService.GetExpenses(DateTime.Today, DateTime.Today, rent.Id));
        Assert.Equal(cash, expense.AccountId);
        Assert.Equal(rent.Name, expense.Category!.Name);

        // An expense dated another day is stored at noon of that day, outside today's list.
        Spend(rent.Id, 40, DateTime.Today.AddDays(-1));
        Assert.Equal(12, ExpenseService.GetExpenses(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1), null).Single().Date.Hour);
        Assert.Single(ExpenseService.GetExpenses(DateTime.Today, DateTime.Today, null));

        ExpenseService.DeleteExpense(expense.Id);
        Assert.Equal(-40m, AccountService.Balance(cash));
        Assert.Empty(ExpenseService.GetExpenses(DateTime.Today, DateTime.Today, null));
        // The deletion leaves one audit entry under that action name.
        Assert.Equal(1, AuditService.Query(DateTime.Today, DateTime.Today, "حذف مصروف").Total);

        // A zero amount and a category id of 0 are both refused.
        Assert.Throws<InvalidOperationException>(() => Spend(rent.Id, 0));
        Assert.Throws<InvalidOperationException>(() => Spend(0, 10));
    }

    [Fact]
    public void Category_budget_is_scaled_to_the_period_and_compared_with_its_spending()
    {
        using var shop = new TestShop();
        // Surrounding spaces are trimmed from the name and an empty colour is given a default, so
        // the lookup below uses the trimmed name.
        ExpenseService.SaveCategory(new ExpenseCategory { Name = " صيانة أجهزة ", MonthlyBudget = 1000, Color = "", IsActive = true });
        var repairs = ExpenseService.GetCategories().Single(c => c.Name == "صيانة أجهزة");
        Assert.Equal("#C9A227", repairs.Color);
        // Saving a second category with the same name is refused.
        Assert.Throws<InvalidOperationException>(() =>
            ExpenseService.SaveCategory(new ExpenseCategory { Name = "صيانة أجهزة", IsActive = true }));

        var other = ExpenseService.GetCategories().First();
        Spend(repairs.Id, 300);
        Spend(repairs.Id, 200);
        Spend(other.Id, 500);

        // 30 days make one month of budget, 60 days two.
        var month = ReportService.Run(ReportKind.ExpensesByCategory, DateTime.Today.AddDays(-29), DateTime.Today).Table;
        var row = month.Rows.Cast<System.Data.DataRow>().Single(r => (string)r[0] == "صيانة أجهزة");
        // Columns: expense count 2, spent 300 + 200 = 500, 50 percent, budget 1000 for 30 days,
        // and 1000 − 500 = 500 left.
        Assert.Equal(2, row[1]);
        Assert.Equal(500m, row[2]);
        Assert.Equal(50.0m, row[3]);
        Assert.Equal(1000m, row[4]);
        Assert.Equal(500m, row[5]);
        // A category without a budget shows no difference.
        var noBudget = month.Rows.Cast<System.Data.DataRow>().Single(r => (string)r[0] == other.Name);
        Assert.Equal(0m, noBudget[4]);
        Assert.Equal(0m, noBudget[5]);

        var twoMonths = ReportService.Run(ReportKind.ExpensesByCategory, DateTime.Today.AddDays(-59), DateTime.Today).Table;
        row = twoMonths.Rows.Cast<System.Data.DataRow>().Single(r => (string)r[0] == "صيانة أجهزة");
        // Sixty days double the budget to 2000, leaving 2000 − 500 = 1500.
        Assert.Equal(2000m, row[4]);
        Assert.Equal(1500m, row[5]);
    }
}
