/*
 * Checks purchases and purchase returns, built as InvoiceRequests and posted through
 * SalesService.CreateInvoice. It covers average cost with landed cost, new sell prices, expiry
 * batches, and the supplier balance and cash account after returns. Tax is switched off in each
 * test so the figures stay net.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The purchases page, through the requests PurchaseViewModel builds.</summary>
public class PurchaseTests
{
    /// <summary>
    /// AllowCredit with no cash paid leaves the whole amount owed to the supplier. The landed cost
    /// and the new sell price are optional.
    /// </summary>
    private static InvoiceRequest Purchase(int supplierId, Product p, decimal qty, decimal cost, decimal landed = 0, decimal? newPrice = null) => new()
    {
        Type = InvoiceType.Purchase, SupplierId = supplierId, AllowCredit = true, LandedCost = landed,
        Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = qty, UnitPrice = cost, NewSellPrice = newPrice }],
    };

    [Fact]
    public void Purchase_averages_cost_spreads_landed_cost_and_changes_the_sell_price()
    {
        using var shop = new TestShop();
        AppSettings.TaxEnabled = false;
        var supplier = SupplierService.Save(new Supplier { Name = "المورد" });
        var p = Product("أرز", 30, 10, 20);          // 10 at 20 = 200

        // 10 more at 25 plus 50 freight = 300; average (200 + 300) / 20 = 25.
        var inv = SalesService.CreateInvoice(Purchase(supplier.Id, p, 10, 25, landed: 50, newPrice: 35));
        // CostTotal takes in the freight: 10 × 25 + 50 = 300.
        Assert.Equal(300m, inv.CostTotal);
        var after = InventoryService.GetProduct(p.Id)!;
        Assert.Equal(20m, after.StockQty);
        Assert.Equal(25m, after.AverageCost);
        Assert.Equal(35m, after.SellPrice);
        // The supplier is owed only 10 × 25 = 250; the 50 freight goes into item cost but not into
        // the debt.
        Assert.Equal(250m, SupplierService.Balance(supplier.Id));

        // An item that tracks expiry is bought only with its expiry date.
        var milk = InventoryService.SaveProduct(new Product { Name = "لبن", Unit = "علبة", SellPrice = 20, TrackExpiry = true });
        // Without a batch and an expiry date, the line is refused.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(Purchase(supplier.Id, milk, 5, 15)));
        var dated = Purchase(supplier.Id, milk, 5, 15);
        // The helper sets no batch fields, so its line is replaced with one that carries batch L7
        // and an expiry date.
        dated.Lines[0] = new InvoiceLineRequest { Kind = LineKind.Product, ProductId = milk.Id, Qty = 5, UnitPrice = 15, BatchNo = "L7", ExpiryDate = DateTime.Today.AddDays(9) };
        SalesService.CreateInvoice(dated);
        Assert.Equal("L7", Assert.Single(InventoryService.GetBatches(milk.Id)).BatchNo);
    }

    [Fact]
    public void Purchase_return_takes_stock_back_and_lowers_what_the_supplier_is_owed()
    {
        using var shop = new TestShop();
        AppSettings.TaxEnabled = false;
        var supplier = SupplierService.Save(new Supplier { Name = "المورد" });
        var p = Product("زيت", 60, 0, 0);
        // 10 at 40 on credit leaves the supplier owed 400.
        var inv = SalesService.CreateInvoice(Purchase(supplier.Id, p, 10, 40));

        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.PurchaseReturn, RefInvoiceId = inv.Id, AllowCredit = true,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 3, UnitPrice = 40 }],
        });
        // Returning 3 on credit: stock falls from 10 to 7 and the debt from 400 to 400 − 120 =
        // 280.
        Assert.Equal(7m, Stock(p.Id));
        Assert.Equal(280m, SupplierService.Balance(supplier.Id));

        // Refunded in cash, the return is money in: the cash account rises and the debt stays.
        var cash = AccountService.Default(PaymentMethod.Cash)!.Value;
        var before = AccountService.Balance(cash);
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.PurchaseReturn, RefInvoiceId = inv.Id, PaidCash = 80,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 2, UnitPrice = 40 }],
        });
        // Two at 40 refunded in cash add 80 to the cash account.
        Assert.Equal(80m, AccountService.Balance(cash) - before);
        Assert.Equal((5m, 280m), (Stock(p.Id), SupplierService.Balance(supplier.Id)));
        // 6 is more than the 5 left in stock and more than the 5 not yet returned from this
        // invoice, so the return is refused.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.PurchaseReturn, RefInvoiceId = inv.Id, AllowCredit = true,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 6, UnitPrice = 40 }],
        }));
    }
}
