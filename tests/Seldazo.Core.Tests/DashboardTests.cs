/*
 * Sells one product twice, returns part of the first sale, then checks the figures
 * DashboardService.Load gives and the text and WhatsApp link DailySummary builds from the same
 * day. Tax is off, so each amount is price times quantity.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The dashboard's figures and the daily summary it sends.</summary>
public class DashboardTests
{
    [Fact]
    public void Figures_follow_the_days_sales_returns_and_profit()
    {
        using var shop = new TestShop();
        AppSettings.TaxEnabled = false;
        var p = Product("قلم", 50, 10, 20);
        var sale = Sell(150, (p, 3));
        Sell(50, (p, 1));
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.SaleReturn, RefInvoiceId = sale.Id, PaidCash = 50,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 50 }],
        });

        var d = DashboardService.Load();
        // The return is not counted as a sale.
        Assert.Equal(2, d.TodayCount);
        Assert.Equal(50m, d.TodayReturns);
        // Profit: (200 − 80) for the sales less (50 − 20) for the return.
        Assert.Equal(90m, d.TodayProfit);
        Assert.Equal(1, d.ProductsCount);
        // Ten stocked, four sold and one returned leave seven, each at cost 20.
        Assert.Equal(7m * 20, d.StockCost);

        var text = DailySummary.Text();
        Assert.Contains("150.00", text);   // net sales 200 − 50
        Assert.Contains("90.00", text);
        Assert.Contains("قلم", text);
        Assert.StartsWith("https://wa.me/20", DailySummary.WhatsAppLink("01001234567", text));
    }
}
