/*
 * Walks one supplier's balance through an opening balance, a credit purchase, a cash payment and
 * an adjustment. It then checks that the statement, the invoice list and the summary agree on the
 * result, and that Delete is refused.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The suppliers page: balances, payments, adjustments, statement.</summary>
public class SuppliersTests
{
    [Fact]
    public void Payments_and_adjustments_move_the_balance_and_the_statement_runs_it()
    {
        using var shop = new TestShop();
        AppSettings.TaxEnabled = false;
        var supplier = SupplierService.Save(new Supplier { Name = "المورد", Phone = "0220000000" }, openingBalance: 100);
        var p = Product("سكر", 30, 0, 0);
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Purchase, SupplierId = supplier.Id, AllowCredit = true,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 10, UnitPrice = 20 }],
        });
        // Opening 100 plus 10 × 20 bought on credit gives 300.
        Assert.Equal(300m, SupplierService.Balance(supplier.Id));

        // Paying from the drawer needs money in it.
        Assert.Throws<InvalidOperationException>(() => SupplierService.Pay(supplier.Id, 120, false, PaymentMethod.Cash, null, null));
        // A 500 cash sale puts money in the drawer so that the 120 payment can go through.
        Sell(500, (Product("قلم", 500, 1, 100), 1));
        SupplierService.Pay(supplier.Id, 120, false, PaymentMethod.Cash, null, "دفعة");
        Assert.Equal(180m, SupplierService.Balance(supplier.Id));
        // An adjustment needs a reason that is not blank.
        Assert.Throws<InvalidOperationException>(() => SupplierService.Adjust(supplier.Id, -30, " "));
        SupplierService.Adjust(supplier.Id, -30, "خصم اتفاق");
        Assert.Equal(150m, SupplierService.Balance(supplier.Id));

        var (opening, rows) = SupplierService.Statement(supplier.Id, DateTime.Today, DateTime.Today);
        Assert.Equal(0m, opening);
        // The statement's running balance ends at the same 150 that Balance reports.
        Assert.Equal(150m, rows.Last().Balance);
        Assert.Single(SupplierService.Invoices(supplier.Id));
        Assert.Equal(150m, SupplierService.GetSummaries(null).Single(s => s.Supplier.Id == supplier.Id).Balance);
        Assert.Throws<InvalidOperationException>(() => SupplierService.Delete(supplier.Id));
    }
}
