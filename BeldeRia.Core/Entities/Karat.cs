using System.ComponentModel.DataAnnotations.Schema;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Entities;

/// <summary>Gold purity (karat) with its own live card price (21K / 24K / 18K ...
/// any purity the user adds). Prices are editable any time; every change is
/// also appended to <see cref="PriceHistory"/>.</summary>
public class Karat
{
    public int Id { get; set; }
    /// <summary>Display name e.g. "24K".</summary>
    public string Name { get; set; } = "";
    /// <summary>Purity in thousandths, e.g. 875 for 21K, 999 for 24K, 750 for 18K.</summary>
    public int Purity { get; set; }
    public int SortOrder { get; set; }
    /// <summary>Today's price of one gram when YOU sell gold of this purity.</summary>
    public decimal SellPrice { get; set; }
    /// <summary>Today's price of one gram when YOU buy gold of this purity.</summary>
    public decimal BuyPrice { get; set; }
    public DateTime? PriceUpdatedAt { get; set; }
    /// <summary>Gold stock weight held for this karat.</summary>
    public decimal StockWeight { get; set; }
    /// <summary>Cost value of the stock held for this karat.</summary>
    public decimal StockCost { get; set; }
    /// <summary>Minimum stock weight for this karat.</summary>
    public decimal MinWeight { get; set; }

    /// <summary>
    /// Members that are not mapped are computed on read and never stored. AverageCost example: 100
    /// g costing 250,000 gives 2,500 per gram, and zero or negative weight gives 0 instead of
    /// dividing. Factor21 divides by 875 exactly, so purity 999 gives 1.141714.
    /// </summary>
    [NotMapped] public string DisplayName => L.F("عيار {0}", Name);

    /// <summary>Weighted average cost per gram for this purity — derived, never stored:
    /// StockCost / StockWeight while stock is positive, otherwise 0.</summary>
    [NotMapped] public decimal AverageCost =>
        StockWeight > 0m ? Math.Round(StockCost / StockWeight, 4) : 0m;

    /// <summary>How many 21-karat grams one gram of this karat is worth
    /// (e.g. 24/21 = 1.142857 for 24K; 18/21 = 0.857143 for 18K).</summary>
    [NotMapped] public decimal Factor21 => Purity / 875m;
    /// <summary>
    /// A flag rather than a delete, so pieces, movements and price history holding this KaratId
    /// still point at a row.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>Archive of every price the shop sets for a karat (tracked by time and user).</summary>
public class PriceHistory
{
    public int Id { get; set; }
    public int KaratId { get; set; }
    public Karat? Karat { get; set; }
    public decimal SellPrice { get; set; }
    public decimal BuyPrice { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
}
