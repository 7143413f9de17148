/*
 * GlAccount nodes form the chart of accounts, nested through ParentId. A JournalEntry owns its
 * JournalLines through EntryId, and each line posts a Debit or Credit to one GlAccount. The
 * unmapped helpers are computed on read and never stored.
 */
using System.ComponentModel.DataAnnotations.Schema;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Entities;

/// <summary>
/// One chart-of-accounts node.
/// </summary>
public class GlAccount
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public GlType Type { get; set; }
    public int? ParentId { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Notes { get; set; }

    [NotMapped] public string TypeName => Display.Of(Type);
    /// <summary>
    /// Joins code and name with an em dash, e.g. Code "1100" and Name "Cash" give "1100 — Cash".
    /// </summary>
    [NotMapped] public string DisplayName => $"{Code} — {Name}";
}

/// <summary>
/// A double-entry journal entry (Σ Debit == Σ Credit).
/// </summary>
public class JournalEntry
{
    public int Id { get; set; }
    public int Number { get; set; }
    public DateTime Date { get; set; }
    public string Description { get; set; } = "";
    /// <summary>"manual" or "auto".</summary>
    public string Source { get; set; } = "manual";
    /// <summary>Idempotency key for automatic postings; null for manual.</summary>
    public string? AutoKey { get; set; }
    public string UserName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public List<JournalLine> Lines { get; set; } = new();

    [NotMapped] public decimal Total => Lines.Sum(l => l.Debit);
    /// <summary>
    /// Only the exact string "auto" gets the automatic label; anything else, including a different
    /// casing, shows as manual.
    /// </summary>
    [NotMapped] public string SourceName => Source == "auto" ? L.T("آلي") : L.T("يدوي");
}

public class JournalLine
{
    public int Id { get; set; }
    public int EntryId { get; set; }
    public JournalEntry? Entry { get; set; }
    public int GlAccountId { get; set; }
    public GlAccount? GlAccount { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string? Memo { get; set; }
}
