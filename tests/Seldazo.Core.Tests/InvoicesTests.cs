/*
 * Checks invoice search by date range, voided flag, text and type, and the voiding rule. A user
 * without the void permission can void only by naming an approver. That approver's credentials
 * must pass VerifyApprover, and the approver's full name is then stored on the invoice as
 * VoidedBy.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Security;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The invoices page: find, approve a void, follow an invoice's postings.</summary>
public class InvoicesTests
{
    [Fact]
    public void Search_filters_by_type_voided_and_text()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 50, 10, 20);
        var a = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 50, CustomerName = "سارة", CustomerPhone = "01000000009",
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 50 }],
        });
        var b = Sell(50, (p, 1));
        SalesService.VoidInvoice(b.Id, "تجربة", null);

        var today = DateTime.Today;
        // The default search leaves out the voided invoice b.
        Assert.Single(SalesService.GetInvoices(today, today));
        Assert.Equal(2, SalesService.GetInvoices(today, today, null, includeVoided: true).Count);
        // The text filter matches the customer name given on the sale.
        Assert.Equal(a.Id, Assert.Single(SalesService.GetInvoices(today, today, "سارة")).Id);
        // The last argument filters by invoice type; neither invoice is a purchase.
        Assert.Empty(SalesService.GetInvoices(today, today, null, true, InvoiceType.Purchase));
        Assert.Equal(a.Number, SalesService.FindByNumber(a.Number)!.Number);
    }

    [Fact]
    public void A_user_without_the_void_permission_voids_only_with_an_approver()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 50, 10, 20);
        var inv = Sell(50, (p, 1));
        // This picks the first role that is not a system role and lacks the void permission.
        var cashier = AuthService.GetRoles().First(r => !r.IsSystem && !r.Has(Perm.InvoicesVoid));
        AuthService.SaveUser(new User { Username = "cashier", FullName = "كاشير", RoleId = cashier.Id, IsActive = true }, "pass1234");
        // A null result means the login succeeded, so the cashier is the user for the void attempt
        // below.
        Assert.Null(AuthService.Login("cashier", "pass1234"));

        // Without an approver, the cashier's void is refused.
        Assert.Throws<InvalidOperationException>(() => SalesService.VoidInvoice(inv.Id, "خطأ", null));
        // The cashier's own credentials fail the permission check, so no approver comes back.
        Assert.Null(AuthService.VerifyApprover("cashier", "pass1234", r => r.Has(Perm.InvoicesVoid)));
        // Admin and Password come from TestShop.
        var approver = AuthService.VerifyApprover(Admin, Password, r => r.Has(Perm.InvoicesVoid));
        SalesService.VoidInvoice(inv.Id, "خطأ", approver!.FullName);
        Assert.Equal(approver.FullName, SalesService.GetInvoice(inv.Id)!.VoidedBy);
    }
}
