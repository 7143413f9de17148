using System.ComponentModel.DataAnnotations.Schema;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Entities;

/// <summary>A gold supplier / dealer.</summary>
public class Supplier
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Supplier balance movement. Positive = we OWE the supplier more money,
/// negative = the supplier owes us.
/// Gold movements owed to a supplier are tracked per karat (Weight) and in 21K grams (Gold21).</summary>
public class SupplierMove
{
    public int Id { get; set; }
    /// <summary>
    /// Under the sign rule above, summing Money over a supplier's rows gives what we owe them.
    /// </summary>
    public int SupplierId { get; set; }
    /// <summary>
    /// One row may move money, gold or both, and with KaratId null only Money applies. Gold21
    /// example: 10 g at purity 750 is 10 × 750/875 = 8.571429 grams.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    /// <summary>Debt karat this money/gold motion relates to (null = money only).</summary>
    public int? KaratId { get; set; }
    /// <summary>Gold in that karat (+: we owe more supplier gold; −: we paid supplier gold).</summary>
    public decimal Weight { get; set; }
    /// <summary>Gold delta in 21K-equivalent grams.</summary>
    public decimal Gold21 { get; set; }
    /// <summary>Money: +increases what we owe, −decreases it.</summary>
    public decimal Money { get; set; }
    /// <summary>Movement kind (UI classifier).</summary>
    public string Kind { get; set; } = "";
    /// <summary>Treasury account involved, if any.</summary>
    public int? AccountId { get; set; }
    /// <summary>Source document type.</summary>
    public string? RefType { get; set; }
    public int? RefId { get; set; }
    public string? Notes { get; set; }
    public string UserName { get; set; } = "";
}
