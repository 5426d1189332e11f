/*
 * Plain data classes for expense categories and expenses, money accounts and the signed moves on
 * them, two kinds of shift record, and the chart of accounts with its journal entries. Records
 * point at each other through integer ids such as CategoryId, AccountId, ShiftId and GlAccountId.
 * Only some of these links also carry a navigation property. A few read-only properties are marked
 * NotMapped, so their value is worked out on each read instead of being stored. Both Shift and
 * ShiftClose hold counted-cash figures, along with JSON text kept as plain strings.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Seldazo.Core.Entities;

/// <summary>تصنيف المصروفات.</summary>
public class ExpenseCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public decimal MonthlyBudget { get; set; }
    /// <summary>
    /// A new category starts active unless the caller clears this flag.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>مصروف.</summary>
public class Expense
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    /// <summary>
    /// Nullable, so code that reads the category must handle a missing object; CategoryId still
    /// holds the link.
    /// </summary>
    public ExpenseCategory? Category { get; set; }
    public decimal Amount { get; set; }
    public DateTime Date { get; set; }
    public string Description { get; set; } = "";
    /// <summary>
    /// Takes any PaymentMethod value, including Opening and Adjust, which are not customer payment
    /// types.
    /// </summary>
    public PaymentMethod Method { get; set; }
    /// <summary>
    /// Nullable: an expense can be saved without naming the money account it came from.
    /// </summary>
    public int? AccountId { get; set; }
    public string UserName { get; set; } = "";
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Worked out from Method through Display.Of on every read; nothing is stored for it.
    /// </summary>
    [NotMapped] public string MethodName => Display.Of(Method);
}

/// <summary>حساب أموال: خزنة، بنك، محفظة، أو شركة تقسيط.</summary>
public class Account
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public AccountType Type { get; set; }
    public string? Number { get; set; }
    public decimal OpeningBalance { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }

    [NotMapped] public string TypeName => Display.Of(Type);
}

/// <summary>حركة على حساب أموال — المبلغ بإشارته (موجب داخل، سالب خارج).</summary>
public class AccountMove
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    /// <summary>
    /// Declared non-nullable but starts as null!, so it must be loaded or set before it is read;
    /// AccountId is the stored link.
    /// </summary>
    public Account Account { get; set; } = null!;
    public decimal Amount { get; set; }
    public string Kind { get; set; } = "";
    /// <summary>
    /// RefType and RefId are both optional; together they name a source record by a type string and
    /// an id.
    /// </summary>
    public string? RefType { get; set; }
    public int? RefId { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
    public int? ShiftId { get; set; }
    /// <summary>
    /// Optional links to a shift and to a transfer. Either can stay null when the move belongs to
    /// neither.
    /// </summary>
    public int? TransferId { get; set; }
}

/// <summary>إقفال يومية (النظام القديم) — لقطة JSON من الملخص والعدّ.</summary>
public class ShiftClose
{
    public int Id { get; set; }
    public int Number { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime ClosedAt { get; set; }
    public string UserName { get; set; } = "";
    /// <summary>
    /// Both snapshots are stored as raw JSON text and start empty rather than null.
    /// </summary>
    public string SummaryJson { get; set; } = "";
    public string CashJson { get; set; } = "";
    public decimal CashDiff { get; set; }
    public string? Notes { get; set; }
}

/// <summary>وردية الكاشير.</summary>
public class Shift
{
    public int Id { get; set; }
    public int Number { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = "";
    public int? AccountId { get; set; }
    /// <summary>
    /// Holds a ShiftStatus constant, 0 or 1, in an int column rather than an enum.
    /// </summary>
    public int Status { get; set; }
    public DateTime OpenedAt { get; set; }
    public decimal OpeningFloat { get; set; }
    public string? OpenNotes { get; set; }
    /// <summary>
    /// The closing fields are nullable, so the type allows a shift with no close data.
    /// </summary>
    public DateTime? ClosedAt { get; set; }
    public int? ClosedById { get; set; }
    public string? ClosedBy { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal CountedCash { get; set; }
    public decimal CashDiff { get; set; }
    public decimal SalesTotal { get; set; }
    public int InvoiceCount { get; set; }
    public string? TotalsJson { get; set; }
    public string? DenomsJson { get; set; }
    public string? CloseNotes { get; set; }

    /// <summary>
    /// True only when Status equals ShiftStatus.Open, which is 0. For example, Status 1 gives
    /// false, and so does any other number.
    /// </summary>
    [NotMapped] public bool IsOpen => Status == ShiftStatus.Open;
}

/// <summary>حساب في دليل الحسابات.</summary>
public class GlAccount
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public GlType Type { get; set; }
    /// <summary>
    /// Nullable, so an account can stand with no parent.
    /// </summary>
    public int? ParentId { get; set; }
    /// <summary>
    /// IsSystem and IsActive are independent flags; a new account starts active and not system.
    /// </summary>
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Notes { get; set; }

    /// <summary>
    /// Computed from Type through Display.Of on each read and not stored. CodeAndName below joins
    /// the two fields with a single space, so Code "1101" and Name "Cash" give "1101 Cash".
    /// </summary>
    [NotMapped] public string TypeName => Display.Of(Type);
    /// <summary>الكود والاسم معاً (عنوان كشف الحساب).</summary>
    [NotMapped] public string CodeAndName => Code + " " + Name;
}

/// <summary>قيد يومية.</summary>
public class JournalEntry
{
    public int Id { get; set; }
    public int Number { get; set; }
    public DateTime Date { get; set; }
    public string Description { get; set; } = "";
    public string? Source { get; set; }
    /// <summary>
    /// Optional string key next to Source; both may be null for an entry made by hand.
    /// </summary>
    public string? AutoKey { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so lines can be added to a new entry without a null check.
    /// </summary>
    public List<JournalLine> Lines { get; set; } = new();
}

/// <summary>طرف قيد.</summary>
public class JournalLine
{
    public int Id { get; set; }
    public int EntryId { get; set; }
    public JournalEntry Entry { get; set; } = null!;
    public int GlAccountId { get; set; }
    public GlAccount GlAccount { get; set; } = null!;
    /// <summary>
    /// Each line has separate Debit and Credit amounts rather than one signed amount.
    /// </summary>
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string? Memo { get; set; }
}
