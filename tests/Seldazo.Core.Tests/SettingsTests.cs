/*
 * Checks that settings survive a reload and that a full reset wipes the trade data. The first test
 * writes values through setters, re-reads the cache with AppSettings.Load and asserts what comes
 * back after trimming, parsing or limiting. The second test builds trade data and shows that a
 * non-admin's reset is refused before any backup is made. It then resets as admin and checks the
 * counts, balances, kept setup rows, the audit entry and the restarted numbering.
 */
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The settings page: what Save writes comes back after a restart, and starting fresh wipes the trial data.</summary>
public class SettingsTests
{
    [Fact]
    public void Saved_settings_are_kept_in_range_and_numbering_continues_from_the_set_number()
    {
        using var shop = new TestShop();
        AppSettings.Currency = " ر.س ";
        AppSettings.TaxEnabled = false;
        // 1000 comes back as 730 and 5 slow days as 7, so both values are pulled into a range.
        AppSettings.ExpiryAlertDays = 1000;
        StockAlertService.SlowDays = 5;
        AppSettings.DeliveryFees = "30, 50";
        // The next sale takes number 500, and the counter then moves on to 501.
        SalesService.SetNextSeq(InvoiceType.Sale, 500);

        // As on the next start: the cache is read again from the database.
        AppSettings.Load();
        Assert.Equal("ر.س", AppSettings.CurrencyKey);
        Assert.Equal(0m, AppSettings.EffectiveTaxRate);
        Assert.Equal(730, AppSettings.ExpiryAlertDays);
        Assert.Equal(7, StockAlertService.SlowDays);
        Assert.Equal([30m, 50m], AppSettings.DeliveryFeeOptions);
        Assert.EndsWith("000500", Sell(10, (Product("قلم", 10, 5, 4), 1)).Number);
        Assert.Equal(501, SalesService.NextSeq(InvoiceType.Sale));
    }

    [Fact]
    public void Starting_fresh_backs_up_then_wipes_the_trade_but_keeps_the_setup()
    {
        using var shop = new TestShop();
        AppSettings.TaxEnabled = false;
        var drawer = AccountService.Save(new Account { Name = "خزنة الفرع", Type = AccountType.Cash, OpeningBalance = 500, IsActive = true });
        var p = Product("قلم", 50, 10, 20);
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 50, CustomerName = "منى", CustomerPhone = "01000000004", AccountCash = drawer.Id,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 2, UnitPrice = 50 }],
        });
        SupplierService.Save(new Supplier { Name = "المورد" });
        var expenseCategories = ExpenseService.GetCategories(true).Count;

        // Only an admin may wipe, and a refusal leaves no backup behind.
        var cashier = AuthService.GetRoles().First(r => r.MaxDiscountPercent == 5);
        AuthService.SaveUser(new User { Username = "cashier", FullName = "كاشير", RoleId = cashier.Id, IsActive = true }, "pass1234");
        // The cashier becomes the session user, and ResetAll is refused under that session.
        Assert.Null(AuthService.Login("cashier", "pass1234"));
        Assert.Throws<InvalidOperationException>(() => DataResetService.ResetAll());
        Assert.Empty(BackupService.List());
        // Logs back in as admin, because the reset below runs under the session's user.
        Assert.Null(AuthService.Login(Admin, Password));

        // Counts returns four totals. Each is 1 after the setup above, and all are 0 after the
        // reset.
        Assert.Equal((1, 1, 1, 1), DataResetService.Counts());
        // ResetAll returns the backup it makes first, and that backup's manifest still records the
        // one invoice.
        var backup = DataResetService.ResetAll();
        Assert.Equal(1, BackupService.ReadManifest(backup).Invoices);
        Assert.Equal((0, 0, 0, 0), DataResetService.Counts());
        // The drawer account is kept, yet its balance reads 0 even though it opened at 500 and
        // took a 50 cash sale.
        Assert.Equal(0m, AccountService.Balance(drawer.Id));
        Assert.Equal(expenseCategories, ExpenseService.GetCategories(true).Count);
        Assert.Equal(2, AuthService.GetUsers().Count);
        using (var db = Db.Create())
            Assert.Equal(SeedService.CategoriesFor(BusinessType.Retail).Length, db.Categories.Count());
        Assert.Equal(1, AuditService.Query(DateTime.Today, DateTime.Today, "بدء من جديد").Total);

        // Numbering starts again.
        Assert.EndsWith("000001", Sell(50, (Product("قلم", 50, 10, 20), 1)).Number);
    }
}
