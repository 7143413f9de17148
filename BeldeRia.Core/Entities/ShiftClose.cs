using System.ComponentModel.DataAnnotations.Schema;

namespace BeldeRia.Core.Entities;

/// <summary>A recorded day-close (وردية) for an end-of-day check.</summary>
public class ShiftClose
{
    public int Id { get; set; }
    /// <summary>Shift number.</summary>
    public int Number { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime ClosedAt { get; set; }
    /// <summary>
    /// The JSON fields below are snapshots taken at close, so later changes elsewhere leave them as
    /// they were. They default to an empty object and empty arrays.
    /// </summary>
    public decimal CashDiff { get; set; }
    /// <summary>ملخص الوردية المقفولة — لقطة وقت الإقفال.</summary>
    public string SummaryJson { get; set; } = "{}";
    /// <summary>النقدي — لقطة وقت الإقفال.</summary>
    public string CashJson { get; set; } = "[]";
    /// <summary>القيم الذهبية — لقطة وقت الإقفال.</summary>
    public string GoldJson { get; set; } = "[]";
    public string? Notes { get; set; }
    public string UserName { get; set; } = "";
}
