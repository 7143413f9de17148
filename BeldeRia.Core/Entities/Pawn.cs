using System.ComponentModel.DataAnnotations.Schema;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Entities;

/// <summary>A gold pawn ticket. Collateral is held by the shop; redeeming repays
/// the amount plus fee.</summary>
public class Pawn
{
    public int Id { get; set; }
    /// <summary>Ticket number.</summary>
    public string Number { get; set; } = "";
    public int? CustomerId { get; set; }
    public string? CustomerPhone { get; set; }
    public string CustomerName { get; set; } = "";
    /// <summary>
    /// Display shows every kind other than BuyBack as the admin-fee kind.
    /// </summary>
    public PawnKind Kind { get; set; }
    /// <summary>Number of pieces on the ticket.</summary>
    public int Pieces { get; set; } = 1;
    public string Description { get; set; } = "";
    public int KaratId { get; set; }
    public decimal Weight { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Customer ID number on the ticket.</summary>
    public string? CustomerIdNumber { get; set; }
    /// <summary>Money lent to the customer at pledge.</summary>
    public decimal Amount { get; set; }
    /// <summary>Admin fee.</summary>
    public decimal Fee { get; set; }
    public DateTime? DueDate { get; set; }
    /// <summary>
    /// New tickets start Active, the only status IsOpen counts.
    /// </summary>
    public PawnStatus Status { get; set; } = PawnStatus.Active;
    /// <summary>Treasury the money was paid from.</summary>
    public int? AccountId { get; set; }
    public DateTime? ClosedAt { get; set; }
    /// <summary>Total paid back, set on redemption.</summary>
    public decimal RedeemTotal { get; set; }
    /// <summary>Treasury the redemption payment went into.</summary>
    public int? RedeemAccountId { get; set; }
    public string? ClosedBy { get; set; }
    public string? Notes { get; set; }
    public string UserName { get; set; } = "";

    [NotMapped] public string KindName => Display.Of(Kind);
    /// <summary>
    /// Profit is 0 for every status but Redeemed, whatever RedeemTotal holds. Lending 5,000 and
    /// being repaid 5,300 gives 300.
    /// </summary>
    [NotMapped] public string StatusName => Display.Of(Status);
    /// <summary>Profit of a redeemed pawn: total paid back minus the amount lent.</summary>
    [NotMapped] public decimal Profit => Status == PawnStatus.Redeemed ? RedeemTotal - Amount : 0m;
    [NotMapped] public bool IsOpen => Status == PawnStatus.Active;
    /// <summary>
    /// Uses the local date, so a ticket due today already counts. A null DueDate never does,
    /// because the lifted comparison yields false.
    /// </summary>
    [NotMapped] public bool IsDue => IsOpen && (DueDate?.Date <= DateTime.Today);
}
