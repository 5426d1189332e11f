/*
 * Tests customer price lists and serial-number tracking through the services' static methods. Each
 * test works in its own TestShop, disposed at the end by its using declaration. The Phones helper
 * buys a serial-tracked phone on a credit purchase so that its serials enter stock. The serial
 * tests then sell, void and return against that stock and read each serial back through
 * SerialService.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>Price lists and serial lookup.</summary>
public class PriceListsTests
{
    [Fact]
    public void A_customers_list_prices_an_item_by_its_own_price_or_the_lists_percent()
    {
        using var shop = new TestShop();
        // Product's figures are sell price, opening stock and unit cost, as the purchase and
        // report tests' comments work out. Only the sell prices matter here: 10 for the pen and 40
        // for the book.
        var pen = Product("قلم", 10, 50, 5);
        var book = Product("كشكول", 40, 50, 20);
        var list = PriceListService.Save(new PriceList { Name = "جملة", Percent = 10, IsActive = true });
        // The pen gets its own list price of 8. The book has no item row, so it falls back to the
        // list's 10 percent.
        PriceListService.SetItem(list.Id, pen.Id, 8, 0);
        var customer = CustomerService.Save(new Customer { Name = "مكتبة النور", Phone = "01000000003" });
        PriceListService.SetCustomerList(customer.Id, list.Id);

        var pricer = PriceListService.ForCustomer(customer.Id)!;
        Assert.Equal(8m, pricer.PriceOf(pen, false));
        // Book: 40 less 10 percent is 36.
        Assert.Equal(36m, pricer.PriceOf(book, false));
        Assert.Single(PriceListService.Items(list.Id));
        // CustomerCounts is keyed by list id and counts the customers assigned to each list.
        Assert.Equal(1, PriceListService.CustomerCounts()[list.Id]);

        // A list that is switched off prices nothing.
        list.IsActive = false;
        PriceListService.Save(list);
        // ForCustomer gives null once the list is inactive, so a caller must cope with having no
        // pricer.
        Assert.Null(PriceListService.ForCustomer(customer.Id));
        // A percent of 150 is refused on save.
        Assert.Throws<InvalidOperationException>(() => PriceListService.Save(new PriceList { Name = "غلط", Percent = 150 }));
    }

    [Fact]
    public void Serials_are_bought_sold_and_looked_up()
    {
        using var shop = new TestShop();
        var phone = Phones("SN-1", "SN-2");
        // Both serials bought by the helper are in stock before any sale.
        Assert.Equal(["SN-1", "SN-2"], SerialService.InStock(phone.Id).Order().ToList());

        // A sale must name one serial per piece, from stock.
        InvoiceRequest Sale(params string[] serials) => new()
        {
            Type = InvoiceType.Sale, PaidCash = 5000,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = phone.Id, Qty = 1, UnitPrice = 5000, Serials = serials.ToList() }],
        };
        // A line naming no serial is refused, and so is a serial that was never bought.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(Sale()));
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(Sale("SN-9")));
        var sale = SalesService.CreateInvoice(Sale("SN-1"));

        // Lookup ties the serial to the sale that took it, both by status and by invoice number.
        var row = Assert.Single(SerialService.Lookup("SN-1"));
        Assert.Equal("sold", row.Serial.Status);
        Assert.Equal(sale.Number, row.SaleNumber);
        Assert.Equal(["SN-2"], SerialService.InStock(phone.Id));
        // Voiding the sale puts SN-1 back, so both serials count as in stock again.
        SalesService.VoidInvoice(sale.Id, "رجوع", null);
        Assert.Equal(2, SerialService.InStock(phone.Id).Count);
    }

    [Fact]
    public void A_sale_return_hands_the_sold_serial_back_to_stock()
    {
        using var shop = new TestShop();
        var phone = Phones("IMEI-A1", "IMEI-A2");
        InvoiceRequest Sale() => new()
        {
            Type = InvoiceType.Sale, PaidCash = 5000,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = phone.Id, Qty = 1, UnitPrice = 5000,
                Description = L.F("{0} — SN {1}", phone.Name, "IMEI-A1"), Serials = ["IMEI-A1"] }],
        };
        var sale = SalesService.CreateInvoice(Sale());

        // The point of sale loads the sale for return and finds the serial its line names.
        var line = Assert.Single(SalesService.Returnable(sale.Id)).Line;
        // SoldOn finds the serial from the sale, the item and the line description, which names
        // the serial through the format above. The return then has to name that same serial.
        var serial = SerialService.SoldOn(sale.Id, phone.Id, line.Description);
        Assert.Equal("IMEI-A1", serial);
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.SaleReturn, RefInvoiceId = sale.Id, PaidCash = 5000,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = phone.Id, Qty = 1, UnitPrice = 5000, Serials = [serial] }],
        });
        // The returned serial is back beside the unsold one.
        Assert.Equal(["IMEI-A1", "IMEI-A2"], SerialService.InStock(phone.Id));
        // Selling IMEI-A1 a second time works only because the return put it back in stock; the
        // previous test shows that a serial not in stock is refused.
        SalesService.CreateInvoice(Sale());
    }

    /// <summary>A serial-tracked phone, bought with these serials.</summary>
    private static Product Phones(params string[] serials)
    {
        // TrackSerial is what makes the sale lines in these tests need serials.
        var phone = InventoryService.SaveProduct(new Product { Name = "موبايل", Unit = "جهاز", SellPrice = 5000, TrackSerial = true });
        var supplier = SupplierService.Save(new Supplier { Name = "الموزع" });
        // The phone is bought on credit with Qty equal to the number of serials, one serial per
        // piece, at a cost of 4000 each.
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Purchase, SupplierId = supplier.Id, AllowCredit = true,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = phone.Id, Qty = serials.Length, UnitPrice = 4000, Serials = serials.ToList() }],
        });
        return phone;
    }
}
