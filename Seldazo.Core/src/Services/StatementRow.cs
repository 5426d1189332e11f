namespace Seldazo.Core.Services;

/// <summary>
/// A single transaction row extracted from a bank statement.
/// </summary>
public sealed record StatementRow(DateTime Date, string Description, decimal Debit, decimal Credit, decimal Balance);
