using BeldeRia.Core.Entities;

namespace BeldeRia.Core.Services;

/// <summary>حساب في شجرة الدليل: مستواه، وهل تحته حسابات، ورصيده (مدين − دائن) بما تحته.</summary>
public sealed record GlRow(GlAccount Account, int Level, bool HasChildren, decimal Balance);

/// <summary>سطر قيد كما يدخله المستخدم.</summary>
public sealed record JournalLineInput(int GlAccountId, decimal Debit, decimal Credit, string? Memo = null);

/// <summary>سطر في دفتر الأستاذ، بالرصيد الجاري بعده.</summary>
public sealed record LedgerRow(DateTime Date, int Number, int EntryId, string Description, decimal Debit, decimal Credit, decimal Balance);

/// <summary>حساب في ميزان المراجعة: أول المدة وحركة الفترة وآخر المدة، كل رصيد في جانب واحد.</summary>
public sealed record TrialRow(string Code, string Name, string TypeName,
    decimal OpeningDebit, decimal OpeningCredit, decimal Debit, decimal Credit, decimal ClosingDebit, decimal ClosingCredit);
