using System.ComponentModel.DataAnnotations.Schema;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Entities;

/// <summary>Stock movement ledger entry: gold weight (pure) and cost in/out of the vault.
/// Supply = gold purchased from suppliers; Sale = gold sold / picked by customer.</summary>
public class StockMovement
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public int KaratId { get; set; }
    public Karat? Karat { get; set; }
    /// <summary>Piece involved (informational; the karat updates are what matter).</summary>
    public int? ItemId { get; set; }
    /// <summary>Positive = stock rises, negative = stock falls (grams of pure gold).</summary>
    public decimal Weight { get; set; }
    /// <summary>Positive = inventory value rises, negative = falls.</summary>
    public decimal CostValue { get; set; }
    /// <summary>
    /// Reason labels the entry. The sign of Weight and CostValue, not Reason, gives the direction.
    /// </summary>
    public MovementReason Reason { get; set; }
    /// <summary>Source document type.</summary>
    public string? RefType { get; set; }
    /// <summary>
    /// Read together with RefType, since ids repeat across document tables.
    /// </summary>
    public int? RefId { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// A name, not a user id.
    /// </summary>
    public string UserName { get; set; } = "";
}
