/*
 * Immutable records for supplier figures: a summary with invoice count, purchases, last date and
 * balance, and statement rows with debit and credit.
 */
namespace Seldazo.Core.Services;

public sealed record SupplierSummary(Entities.Supplier Supplier, int Invoices, decimal Purchases, DateTime? LastAt, decimal Balance)
{
    public string Name => Supplier.Name;
    /// <summary>
    /// Recomputed from Balance on every read, so the text always matches the current Balance value.
    /// </summary>
    public string BalanceText => SupplierService.BalanceText(Balance);
}
public sealed record SupplierStatementRow(DateTime Date, string Kind, string Notes, decimal Debit, decimal Credit, decimal Balance, string UserName, string RefType, int? RefId);
