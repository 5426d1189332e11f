/*
 * Runs the reports on one day of trade built by Trade. It checks that every report kind yields a
 * table and a summary, and that the daily sales, profit and loss, tax, cash closing and customer
 * balance figures agree with that trade. Row values are read by column index and summary values as
 * strings with two decimals. Changing a report's column order or number format will therefore
 * break these checks.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The reports page: every report runs on a small day of trade, and the main ones add up.</summary>
public class ReportsTests
{
    /// <summary>
    /// Tax 14% inside the price: two sales (one partly on credit), a return, a credit purchase
    /// and a cash expense, all today.
    /// </summary>
    private static void Trade()
    {
        // Sells at 114, with 10 in stock at a cost of 40 each.
        var p = Product("عطر", 114, 10, 40);
        var sale = Sell(228, (p, 2));                                        // 200 + 28 tax, cost 80
        SalesService.CreateInvoice(new InvoiceRequest                       // 100 + 14 tax, 100 on credit
        {
            Type = InvoiceType.Sale, PaidCash = 14, CustomerName = "هالة", CustomerPhone = "01000000003",
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 114 }],
        });
        SalesService.CreateInvoice(new InvoiceRequest                       // 100 + 14 tax back, cost 40
        {
            Type = InvoiceType.SaleReturn, RefInvoiceId = sale.Id, PaidCash = 114,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 1, UnitPrice = 114 }],
        });
        var supplier = SupplierService.Save(new Supplier { Name = "المورد" });
        SalesService.CreateInvoice(new InvoiceRequest                       // 250 + 35 tax on credit
        {
            Type = InvoiceType.Purchase, SupplierId = supplier.Id, AllowCredit = true,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 5, UnitPrice = 50 }],
        });
        ExpenseService.AddExpense(new Expense
        {
            CategoryId = ExpenseService.GetCategories().First().Id, Amount = 60, Date = DateTime.Today, Method = PaymentMethod.Cash,
        });
        // Paying the supplier 50 in cash takes the money out of the drawer.
        SupplierService.Pay(supplier.Id, 50, false, PaymentMethod.Cash, null, null);
    }

    /// <summary>
    /// The summary values of a report run for today only.
    /// </summary>
    private static List<string> Summary(ReportKind kind) =>
        ReportService.Run(kind, DateTime.Today, DateTime.Today).Summary.Select(s => s.Value).ToList();

    [Fact]
    public void Every_report_runs_to_a_table()
    {
        using var shop = new TestShop();
        Trade();
        foreach (var kind in Enum.GetValues<ReportKind>())
        {
            // Each kind runs over the last 30 days, and the kind's name labels any failing
            // assertion.
            var r = ReportService.Run(kind, DateTime.Today.AddDays(-30), DateTime.Today);
            Assert.NotEqual("", r.Title);
            Assert.True(r.Table.Columns.Count > 0, kind.ToString());
            Assert.NotEmpty(r.Summary);
        }
        // No two definitions share a kind.
        Assert.Equal(ReportService.Definitions.Count, ReportService.Definitions.Select(d => d.Kind).Distinct().Count());
        // One row per item, however many moves it had.
        Assert.Equal(1, ReportService.Run(ReportKind.StockMovements, DateTime.Today, DateTime.Today).Table.Rows.Count);
    }

    [Fact]
    public void Daily_sales_profit_tax_cash_and_customer_figures_add_up()
    {
        using var shop = new TestShop();
        Trade();

        var day = ReportService.Run(ReportKind.DailySales, DateTime.Today, DateTime.Today).Table.Rows[0];
        // The count of 2 matches the two sales; the return is not among them.
        Assert.Equal(2, day[1]);
        Assert.Equal(342m, day[2]);   // 228 + 114
        // The 114 sale return.
        Assert.Equal(114m, day[4]);
        Assert.Equal(28m, day[5]);    // 28 + 14 − 14
        Assert.Equal(228m, day[6]);
        Assert.Equal(171m, day[7]);

        // Net sales 300 − 100 returned = 200; cost 80 + 40 − 40 = 80; expenses 60.
        var pl = ReportService.CalculateProfitAndLoss(DateTime.Today, DateTime.Today);
        // Gross sales of 300 are 200 + 100 net of tax. Gross profit is 200 − 80 = 120, and net
        // profit is 120 − 60 = 60.
        Assert.Equal((300m, 100m, 200m, 80m, 120m, 60m, 60m), (pl.GrossSales, pl.Returns, pl.NetSales, pl.Cost, pl.GrossProfit, pl.TotalExpenses, pl.NetProfit));
        Assert.Equal(28m, pl.TaxCollected);
        // Purchases include their tax: 250 + 35.
        Assert.Equal(285m, pl.Purchases);
        Assert.Equal(["200.00", "120.00", "60.00", "60.00"], Summary(ReportKind.ProfitAndLoss));

        // Output 42 − 14 = 28, input 35: 7 to reclaim.
        Assert.Equal(["28.00", "35.00", "-7.00"], Summary(ReportKind.TaxSummary));

        // Drawer: 228 + 14 in, 114 refunded, 60 spent, 50 paid to the supplier.
        var cash = Summary(ReportKind.CashClosing);
        // 228 + 14 − 114 − 60 − 50 = 18.
        Assert.Equal("18.00", cash[0]);
        Assert.Equal("100.00", cash[1]);   // new credit

        var customers = ReportService.Run(ReportKind.CustomerBalances, DateTime.Today, DateTime.Today);
        var row = Assert.Single(customers.Table.Rows.Cast<System.Data.DataRow>());
        Assert.Equal("هالة", row[0]);
        // The 100 is the unpaid part of the credit sale.
        Assert.Equal(100m, row[4]);
        Assert.Equal("100.00", customers.Summary[0].Value);

        // A service line sold (50 + 7 tax) and returned comes off net sales once, not twice.
        InvoiceLineRequest[] service = [new() { Kind = LineKind.Service, Description = "تغليف", Qty = 1, UnitPrice = 57 }];
        // Sold for 57 in cash, then returned in full by the next request.
        var wrapped = SalesService.CreateInvoice(new InvoiceRequest { Type = InvoiceType.Sale, PaidCash = 57, Lines = [.. service] });
        SalesService.CreateInvoice(new InvoiceRequest { Type = InvoiceType.SaleReturn, RefInvoiceId = wrapped.Id, PaidCash = 57, Lines = [.. service] });
        pl = ReportService.CalculateProfitAndLoss(DateTime.Today, DateTime.Today);
        // Returns stay at 100 and net sales at 200, because the service return cancels the service
        // line instead of adding to returns.
        Assert.Equal((100m, 0m, 200m), (pl.Returns, pl.ServiceAndDelivery, pl.NetSales));
    }

    [Fact]
    public void The_daily_discount_column_holds_line_and_invoice_discounts()
    {
        using var shop = new TestShop();
        // Tax is off, so the line amounts are net.
        AppSettings.TaxEnabled = false;
        var p = Product("قلم", 50, 10, 20);
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 80, InvoiceDiscount = 15,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 2, UnitPrice = 50, Discount = 5 }],
        });

        var day = ReportService.Run(ReportKind.DailySales, DateTime.Today, DateTime.Today).Table.Rows[0];
        Assert.Equal((80m, 20m), (day[2], day[3]));   // 100 less 5 on the line and 15 on the invoice
    }
}
