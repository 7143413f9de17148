/*
 * Ledger account categories, numbered from 1, so zero matches no member.
 */
namespace BeldeRia.Core.Entities;

/// <summary>نوع الحساب الختامي.</summary>
public enum GlType
{
    Asset = 1,
    Liability = 2,
    Equity = 3,
    Revenue = 4,
    Expense = 5,
}
