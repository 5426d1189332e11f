using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The insights page: reorder suggestions, ABC ranking and the sales forecast, through InsightsViewModel's calls.</summary>
public class InsightsTests
{
    [Fact]
    public void Reorder_flags_items_running_out_or_under_their_minimum()
    {
        using var shop = new TestShop();
        AppSettings.TaxEnabled = false;
        var milk = Product("حليب", 10, 10, 5);
        var sale = Sell(90, (milk, 9));
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.SaleReturn, RefInvoiceId = sale.Id, PaidCash = 10,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = milk.Id, Qty = 1, UnitPrice = 10 }],
        });
        InventoryService.SaveProduct(new Product { Name = "سكر", Unit = "كيس", SellPrice = 30, CostPrice = 20, MinQty = 5 }, 3, 20);
        InventoryService.SaveProduct(new Product { Name = "أرز", Unit = "كيس", SellPrice = 30, CostPrice = 20, MinQty = 5 }, 5, 20);
        var tea = Product("شاي", 10, 100, 5);
        Sell(20, (tea, 2));

        // Milk: 8 out net of the return in 30 days, 2 left, so 7 days; 14 days need 3.73, 2 more.
        // Sugar is under its minimum with no sales; rice sits at its minimum and needs nothing.
        var rows = InsightsService.Reorder(30, 14);
        Assert.Equal([("حليب", (int?)7, 0.27m, 2m), ("سكر", null, 0m, 2m)],
            rows.Select(r => (r.Product.Name, r.DaysLeft, r.AvgDaily, r.Suggest)));
    }

    [Fact]
    public void Abc_ranks_by_sales_or_profit_with_the_top_80_percent_as_a()
    {
        using var shop = new TestShop();
        AppSettings.TaxEnabled = false;
        foreach (var (name, price, cost) in new[] { ("تلفزيون", 600m, 550m), ("سماعة", 250m, 50m), ("شاحن", 100m, 50m), ("كابل", 50m, 10m) })
            Sell(price, (Product(name, price, 1, cost), 1));

        var bySales = InsightsService.Abc(DateTime.Today.AddDays(-30), DateTime.Today.AddDays(1), false);
        Assert.Equal([("تلفزيون", "A", 60m), ("سماعة", "A", 25m), ("شاحن", "B", 10m), ("كابل", "C", 5m)],
            bySales.Select(r => (r.Name, r.Class, r.Share)));
        Assert.Equal(100m, bySales.Last().Cum);

        var byProfit = InsightsService.Abc(DateTime.Today.AddDays(-30), DateTime.Today.AddDays(1), true);
        Assert.Equal("سماعة", byProfit[0].Name);
        Assert.Equal(200m, byProfit[0].Profit);
    }

    [Fact]
    public void Forecast_follows_the_weekly_trend_and_the_weekday_pattern()
    {
        using var shop = new TestShop();
        AppSettings.TaxEnabled = false;
        Sell(300, (Product("قلم", 300, 5, 100), 1));

        // Twelve weeks with 300 in the last: the fitted line gives 300 / 3 = 100 next week,
        // all of it on today's weekday.
        var f = InsightsService.Forecast();
        Assert.Equal(12, f.Weeks.Count);
        Assert.Equal(300m, f.Weeks[^1].Qty);
        Assert.Equal(100m, f.Next[0].Qty);
        Assert.Equal(100m, f.Days.Single(d => d.Date.DayOfWeek == DateTime.Today.DayOfWeek).Net);
        Assert.Equal(0m, f.Days.Where(d => d.Date.DayOfWeek != DateTime.Today.DayOfWeek).Sum(d => d.Net));
        Assert.Null(f.Growth);
    }
}
