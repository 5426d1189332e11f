
/*
 * Plain data classes for rentable units, rent contracts, the bills raised under them, maintenance
 * requests and costs spent on units. Records refer to each other only by integer ids such as
 * UnitId, ContractId, MaintId, ExpenseId, BillId and InvoiceId. Statuses, kinds, periods and
 * priorities are free strings, and some have starting values such as "month" and "normal".
 * RentContract tracks its deposit in several columns and derives how much is still held from them.
 */
namespace Seldazo.Core.Entities;

public class RentUnit
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? Location { get; set; }
    public string? Description { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// A free string that starts as "month".
    /// </summary>
    public string RatePeriod { get; set; } = "month";
    /// <summary>
    /// The unit's Deposit figure is a separate field from the contract's own Deposit.
    /// </summary>
    public decimal Deposit { get; set; }
    public string Status { get; set; } = "";
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

public class RentContract
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int CustomerId { get; set; }
    public string Number { get; set; } = "";
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Period { get; set; } = "";
    public decimal Rent { get; set; }
    /// <summary>
    /// Period and Billing are free strings with empty defaults.
    /// </summary>
    public string Billing { get; set; } = "";
    public decimal Deposit { get; set; }
    public decimal DepositPaid { get; set; }
    public int? DepositAccountId { get; set; }
    public decimal DepositRefunded { get; set; }
    public decimal DepositApplied { get; set; }
    /// <summary>
    /// DepositHeld subtracts these three from DepositPaid. For example, paid 1000, refunded 200,
    /// applied 300 and kept 100 leaves 400. Nothing here stops the result from going below zero.
    /// </summary>
    public decimal DepositKept { get; set; }
    public string Status { get; set; } = "";
    public string? CheckinNotes { get; set; }
    public string? CheckoutNotes { get; set; }
    public string? Notes { get; set; }
    public DateTime? EndedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string UserName { get; set; } = "";

    /// <summary>التأمين المحتجز = المدفوع − المردود − المخصوم من الإيجار − المصادَر.</summary>
    public decimal DepositHeld => DepositPaid - DepositRefunded - DepositApplied - DepositKept;
}

public class RentBill
{
    public int Id { get; set; }
    public int ContractId { get; set; }
    /// <summary>
    /// Seq is stored per bill; this class does not number bills itself.
    /// </summary>
    public int Seq { get; set; }
    public string Kind { get; set; } = "";
    public string? Description { get; set; }
    public DateTime? PeriodFrom { get; set; }
    public DateTime? PeriodTo { get; set; }
    public DateTime DueDate { get; set; }
    public decimal Amount { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// Nullable: a bill is linked to an invoice only once InvoiceId is set.
    /// </summary>
    public int? InvoiceId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class RentMaint
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public int? ContractId { get; set; }
    public string Number { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Details { get; set; }
    /// <summary>
    /// A free string that starts as "normal".
    /// </summary>
    public string Priority { get; set; } = "normal";
    public string Status { get; set; } = "";
    public string? ReportedBy { get; set; }
    public string? Assignee { get; set; }
    /// <summary>
    /// A plain flag stored on the request; this class does not change the unit's Status from it.
    /// </summary>
    public bool BlocksUnit { get; set; }
    public DateTime ReportedAt { get; set; }
    public DateTime? DoneAt { get; set; }
    public string? Notes { get; set; }
    public string UserName { get; set; } = "";
}

public class RentCost
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    /// <summary>
    /// MaintId and ContractId are optional, so a cost can belong to the unit alone.
    /// </summary>
    public int? MaintId { get; set; }
    public int? ContractId { get; set; }
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// ExpenseId and BillId are optional links to an expense record and a rent bill.
    /// </summary>
    public int? ExpenseId { get; set; }
    public int? BillId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
}
