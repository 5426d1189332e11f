/*
 * Carries dashboard figures as init-only values: today's and this month's totals, stock and
 * balance counts, a daily series, top-product lists, recent invoices and alerts. Only the today
 * average is computed here; the code that builds the object sets every other value.
 */
namespace Seldazo.Core.Services;

public sealed record DayPoint(DateTime Date, decimal Sales, int Count);
public sealed record TopProduct(string Name, decimal Qty, decimal Total);
public sealed class DashboardData
{
    public decimal TodaySales { get; init; }
    public int    TodayCount { get; init; }
    /// <summary>
    /// Computed on each read with no division when the count is zero, returning 0; for example 100
    /// over 3 sales gives 33.33.
    /// </summary>
    public decimal TodayAverage { get => TodayCount > 0 ? Math.Round(TodaySales / TodayCount, 2) : 0m; }
    public decimal TodayReturns  { get; init; }
    public decimal TodayProfit   { get; init; }
    public decimal TodayExpenses { get; init; }
    public decimal TodayCash     { get; init; }
    public decimal TodayPurchases{ get; init; }

    public decimal MonthSales    { get; init; }
    public decimal MonthProfit   { get; init; }
    public decimal MonthExpenses { get; init; }

    public int ProductsCount { get; init; }
    public decimal StockCost { get; init; }
    public decimal StockRetail { get; init; }
    public int LowStockCount { get; init; }
    public int ExpiringCount { get; init; }

    public decimal CustomersDue { get; init; }
    public decimal SuppliersDue { get; init; }
    public int OpenOrders { get; init; }
    public decimal OpenOrdersTotal { get; init; }

    /// <summary>
    /// The list properties start empty, so they are never null when left unset.
    /// </summary>
    public List<DayPoint> Last14Days { get; init; } = [];
    public List<TopProduct> TopToday { get; init; } = [];
    public List<TopProduct> TopMonth { get; init; } = [];
    public List<Seldazo.Core.Entities.Invoice> Recent { get; init; } = [];
    public List<string> Alerts { get; init; } = [];
}
