using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

public static partial class ReportService
{
    public sealed partial record ProfitAndLossData(
        decimal GrossSales, decimal Discounts, decimal Returns, decimal NetSales,
        decimal Cost, decimal GrossProfit, decimal ServiceAndDelivery, decimal StockLosses,
        decimal TotalExpenses, decimal NetProfit, decimal TaxCollected, decimal Purchases,
        List<(string Category, decimal Value)> Expenses);
}
