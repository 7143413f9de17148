using System.ComponentModel.DataAnnotations.Schema;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Entities;

/// <summary>A customer's kept piece — either left for REPAIR or saved in safekeeping
/// (ذهب عندنا أمانة). A fee is agreed at receipt; part may be paid upfront.</summary>
public class CustomerDeposit
{
    public int Id { get; set; }
    /// <summary>Ticket number.</summary>
    public string Number { get; set; } = "";
    /// <summary>Customer link (null for walk-in names, kept as text for display).</summary>
    public int? CustomerId { get; set; }
    public string? CustomerPhone { get; set; }
    /// <summary>Denormalized name so the record reads directly even after customer edits.</summary>
    public string CustomerName { get; set; } = "";
    /// <summary>
    /// Display shows every kind other than Repair as safekeeping.
    /// </summary>
    public DepositKind Kind { get; set; }
    /// <summary>Number of pieces on the ticket.</summary>
    public int Pieces { get; set; } = 1;
    public string Description { get; set; } = "";
    /// <summary>
    /// Plain id with no navigation. Weight below is the total for all pieces, not per piece.
    /// </summary>
    public int KaratId { get; set; }
    /// <summary>Total gold weight (grams) of all pieces on the ticket.</summary>
    public decimal Weight { get; set; }
    public DateTime ReceivedAt { get; set; }
    public DateTime? DueDate { get; set; }
    /// <summary>Charge agreed at receipt (repair service / securing service).</summary>
    public decimal Fee { get; set; }
    /// <summary>
    /// Starts Held. Any status other than Held and Ready displays as returned.
    /// </summary>
    public DepositStatus Status { get; set; } = DepositStatus.Held;
    /// <summary>
    /// Left to collect at return is Fee minus FeePaid: a fee of 200 with 50 paid upfront leaves
    /// 150.
    /// </summary>
    public DateTime? ReturnedAt { get; set; }
    /// <summary>Name of the person the piece was returned to.</summary>
    public string? ReturnedTo { get; set; }
    /// <summary>Upfront payment recorded with the ticket; the rest is collected at return.</summary>
    public decimal FeePaid { get; set; }
    /// <summary>Treasury the upfront fee went into.</summary>
    public int? AccountId { get; set; }
    public string? Notes { get; set; }
    public string UserName { get; set; } = "";

    [NotMapped] public string KindName => Display.Of(Kind);
    [NotMapped] public string StatusName => Display.Of(Status);
}
