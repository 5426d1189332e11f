/*
 * Lists the report kinds, covering sales and returns, purchases, stock, expenses, profit, tax,
 * cash closing, and customer and supplier balances.
 */
namespace Seldazo.Core.Services;

/// <summary>أنواع التقارير (ReportService.Definitions و Run).</summary>
public enum ReportKind
{
    DailySales, InvoicesDetail, SalesByProduct, SalesByCategory, SalesByUser, SalesByHour, SalesByOrderType,
    Returns, Purchases, PurchasesBySupplier, InventoryValuation, LowStock, Expiring, SlowMoving, StockMovements,
    ExpensesByCategory, ExpensesDetail, ProfitAndLoss, ProductProfit, TaxSummary, CashClosing,
    CustomerBalances, SupplierBalances,
}
