using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

/// <summary>سطر في شجرة الدليل: المستوى، وهل له فروع، والرصيد (مدين − دائن) شاملاً الفروع.</summary>
public sealed record GlRow(GlAccount Account, int Level, bool HasChildren, decimal Balance);

/// <summary>حركة في دفتر الأستاذ مع الرصيد المتراكم بعدها.</summary>
public sealed record LedgerRow(DateTime Date, int EntryNumber, int EntryId, string Description, decimal Debit, decimal Credit, decimal Balance);

/// <summary>سطر ميزان المراجعة: أول المدة والحركة والختامي مقسومة مدين/دائن.</summary>
public sealed record TrialRow(string Code, string Name, string TypeName, decimal OpenDebit, decimal OpenCredit,
    decimal Debit, decimal Credit, decimal CloseDebit, decimal CloseCredit);

/// <summary>طرف قيد يدوي كما يدخله المستخدم.</summary>
public sealed record JournalLineInput(int GlAccountId, decimal Debit, decimal Credit, string? Memo);
