/*
 * Holds the data for a shift-close preview: the shift's time window, label/value summary lines,
 * and rows for each account and karat comparing expected with counted amounts.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Services;

/// <summary>Expected vs counted for one account or one karat, over one shift.</summary>
public sealed record CountRow(int Id, string Name, decimal Expected, decimal? Counted)
{
    /// <summary>
    /// This stays null until a count is entered; for example, Expected 100 and Counted 95 give -5.
    /// </summary>
    public decimal? Diff => Counted == null ? null : Counted.Value - Expected;
}

public sealed class ShiftPreview
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public List<(string Label, string Value)> Summary { get; init; } = [];
    public List<CountRow> Accounts { get; init; } = [];
    public List<CountRow> Karats { get; init; } = [];
}
