/*
 * Checks a first sale end to end and the login lockout, each test on its own fresh shop from
 * TestShop. The sale test sends one request to SalesService.CreateInvoice, then reads back the
 * invoice totals, the product's stock, the stock movement and the account moves. The login test
 * calls AuthService.Login again and again with one username until it locks.
 */
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The first sale and the login.</summary>
public class SaleAndLoginTests
{
    [Fact]
    public void Sale_numbers_the_invoice_takes_tax_and_discount_moves_stock_and_cash()
    {
        using var shop = new TestShop();
        // Opening stock 10 at cost 60, so selling two leaves 8 and costs 2 × 60 = 120.
        var p = Product("شاي", 114, 10, 60);

        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale,
            InvoiceDiscount = 28,
            PaidCash = 200,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 2, UnitPrice = 114 }],
        });

        // Prices include 14% tax: 228 − 28 = 200, of which 200 × 14 / 114 = 24.56 is tax.
        Assert.False(string.IsNullOrEmpty(inv.Number));
        Assert.Equal(228m, inv.SubTotal);
        Assert.Equal(200m, inv.NetTotal);
        Assert.Equal(24.56m, inv.TaxTotal);
        Assert.Equal(120m, inv.CostTotal);
        Assert.Equal(0m, inv.CreditAmount);

        Assert.Equal(8m, Stock(p.Id));
        using var db = Db.Create();
        Assert.Contains(db.StockMovements.ToList(), m => m.ProductId == p.Id && m.Reason == MovementReason.Sale && m.Qty == -2);
        var moves = SalesService.AccountMovesFor(inv.Id);
        // The single account move carries the whole 200 paid in cash.
        Assert.Equal(200m, Assert.Single(moves).Amount);
    }

    [Fact]
    public void Login_accepts_the_right_password_refuses_a_wrong_one_and_locks_after_five()
    {
        using var shop = new TestShop(login: false);

        // Login returns null on success and an error message otherwise.
        Assert.Null(AuthService.Login(Admin, Password));
        Assert.NotNull(AuthService.Login(Admin, "wrong"));
        Assert.Equal(0, AuthService.LockedMinutes(Admin));

        // Four more wrong tries make five in all, which sets a five-minute lock.
        for (int i = 0; i < 4; i++) AuthService.Login(Admin, "wrong");
        Assert.Equal(5, AuthService.LockedMinutes(Admin));
        // While locked even the right password is refused.
        Assert.NotNull(AuthService.Login(" ADMIN ", Password));
    }
}
