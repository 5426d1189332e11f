
/*
 * Plain data classes for employees and their attendance, leaves and money moves, payroll runs with
 * one line per employee, and fixed assets with their depreciation records. They link to each other
 * only through integer ids such as EmployeeId, PayrollId, AssetId and AccountId, with no
 * navigation properties. Several fields have set starting values: ContractType "full", WorkDays 26
 * and IsActive true. Kinds, periods and statuses are free strings, not enums.
 */
namespace Seldazo.Core.Entities;

public class Employee
{
    public int Id { get; set; }
    /// <summary>
    /// Nullable: an employee need not be tied to a user login.
    /// </summary>
    public int? UserId { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? NationalId { get; set; }
    public string? JobTitle { get; set; }
    public DateTime? HireDate { get; set; }
    /// <summary>
    /// A free string that starts as "full" for a new employee.
    /// </summary>
    public string ContractType { get; set; } = "full";
    public DateTime? ContractEnd { get; set; }
    public decimal BasicSalary { get; set; }
    public decimal Allowances { get; set; }
    public decimal Insurance { get; set; }
    public decimal CommissionPct { get; set; }
    /// <summary>
    /// Starts at 26 for a new employee; the field is a plain int with no range check here.
    /// </summary>
    public int WorkDays { get; set; } = 26;
    /// <summary>
    /// Decimal, so a balance can hold part days such as 1.5.
    /// </summary>
    public decimal LeaveBalance { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

public class Attendance
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public DateTime Day { get; set; }
    /// <summary>
    /// Both times are nullable, so a Day row can exist with no check-in or check-out, or with only
    /// one of them.
    /// </summary>
    public DateTime? CheckIn { get; set; }
    public DateTime? CheckOut { get; set; }
    public string Source { get; set; } = "";
    public string? Notes { get; set; }
}

public class EmployeeLeave
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public string Kind { get; set; } = "";
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    /// <summary>
    /// Days is stored beside the two dates as a decimal. It is not computed from FromDate and
    /// ToDate here.
    /// </summary>
    public decimal Days { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class HrMove
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public string Kind { get; set; } = "";
    public decimal Amount { get; set; }
    public DateTime Date { get; set; }
    public int? AccountId { get; set; }
    /// <summary>
    /// Nullable: a move is linked to a payroll run only when PayrollId is set; AccountId is
    /// optional too.
    /// </summary>
    public int? PayrollId { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
}

public class Payroll
{
    public int Id { get; set; }
    /// <summary>
    /// Period and Status are free strings with empty defaults.
    /// </summary>
    public string Period { get; set; } = "";
    public string Status { get; set; } = "";
    public decimal Total { get; set; }
    public int? AccountId { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
}

public class PayrollLine
{
    public int Id { get; set; }
    public int PayrollId { get; set; }
    public int EmployeeId { get; set; }
    /// <summary>
    /// Each pay component is stored in its own column, and Net is stored too; this class does not
    /// derive Net from the others.
    /// </summary>
    public decimal Basic { get; set; }
    public decimal Allowances { get; set; }
    public decimal Bonus { get; set; }
    public decimal Commission { get; set; }
    public decimal Deductions { get; set; }
    public decimal Absence { get; set; }
    public decimal Advances { get; set; }
    public decimal Insurance { get; set; }
    public decimal Net { get; set; }
    /// <summary>
    /// Decimal, so half-day absences can be recorded.
    /// </summary>
    public decimal DaysAbsent { get; set; }
}

public class FixedAsset
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string? Serial { get; set; }
    public string? Location { get; set; }
    public string? Custodian { get; set; }
    public DateTime PurchaseDate { get; set; }
    /// <summary>
    /// Cost, Salvage and LifeMonths are stored as entered. Nothing in this class checks them or
    /// uses them to compute depreciation.
    /// </summary>
    public decimal Cost { get; set; }
    public decimal Salvage { get; set; }
    public int LifeMonths { get; set; }
    public int? AccountId { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// DisposedAt, DisposalPrice and DisposalAccountId stay at their defaults (null, 0, null) for
    /// an asset that has not been disposed of.
    /// </summary>
    public DateTime? DisposedAt { get; set; }
    public decimal DisposalPrice { get; set; }
    public int? DisposalAccountId { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
}

public class AssetDepreciation
{
    public int Id { get; set; }
    public int AssetId { get; set; }
    public string Period { get; set; } = "";
    /// <summary>
    /// One row per asset and period string, holding that period's amount.
    /// </summary>
    public decimal Amount { get; set; }
    public DateTime CreatedAt { get; set; }
}
