/*
 * Holds one karat's stock totals and derives weights and values from the karat's current prices
 * and costs on every read. PieceFilter carries the criteria for querying pieces.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>رصيد عيار واحد</summary>
public sealed class KaratBalance
{
    public required Karat Karat { get; init; }
    public decimal TotalWeight { get; init; }
    public int PiecesCount { get; init; }
    public decimal PiecesWeight { get; init; }

    /// <summary>
    /// This is the weight not held as counted pieces, found by subtracting the pieces' weight from
    /// the total.
    /// </summary>
    public decimal LooseWeight => TotalWeight - PiecesWeight;

    public decimal Equivalent21 => PricingEngine.Equivalent21(TotalWeight, Karat.Purity);
    public decimal SellValue => PricingEngine.Money(TotalWeight * Karat.SellPrice);
    public decimal BuyValue => PricingEngine.Money(TotalWeight * Karat.BuyPrice);

    public decimal CostValue => Karat.StockCost;
    public decimal AverageCost => Karat.AverageCost;

    /// <summary>مكسب/خسارة آجلة — الفرق بين قيمة الشراء الحالية والتكلفة</summary>
    public decimal UnrealizedGain => BuyValue - CostValue;
}

/// <summary>فلتر استعلام القطع</summary>
public sealed class PieceFilter
{
    public int? KaratId { get; set; }
    public int? CategoryId { get; set; }
    /// <summary>
    /// A new filter starts out limited to in-stock pieces.
    /// </summary>
    public ItemStatus? Status { get; set; } = ItemStatus.InStock;
    public string? Search { get; set; }
}
