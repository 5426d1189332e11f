using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

/// <summary>An account with its current balance, for an accounts-with-balances listing.</summary>
public sealed record AccountSummary(Account Account, decimal Balance)
{
    /// <summary>Convenience: delegates to the wrapped account's <see cref="Account.Name"/>.</summary>
    public string Name => Account.Name;

    /// <summary>Convenience: delegates to the wrapped account's <see cref="Account.TypeName"/>.</summary>
    public string TypeName => Account.TypeName;

    /// <summary>Convenience: delegates to the wrapped account's <see cref="Account.IsActive"/>.</summary>
    public bool IsActive => Account.IsActive;

    /// <summary>Display string "Cash Drawer (1,234.56)" — account name and balance.</summary>
    public string Display => $"{Account.Name} ({Balance:N2})";
}

/// <summary>One row of an account's statement: the entry that touched it, and its balance after.</summary>
public sealed record AccountStatementRow(
    DateTime Date,
    string Notes,
    string KindName,
    decimal In,
    decimal Out,
    decimal Balance,
    string UserName,
    string RefType,
    int? RefId);

/// <summary>Period summary for one account over a date range, with its opening and closing balances.</summary>
/// <param name="Name">The account's resolved name.</param>
/// <param name="TypeName">The account type name.</param>
/// <param name="Opening">Balance before the range start.</param>
/// <param name="In">Total in within the range.</param>
/// <param name="Out">Total out within the range.</param>
/// <param name="Closing">Balance after the range end.</param>
public sealed record AccountPeriodRow(
    string Name,
    string TypeName,
    decimal Opening,
    decimal In,
    decimal Out,
    decimal Closing);
