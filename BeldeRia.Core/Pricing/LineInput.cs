using BeldeRia.Core.Entities;

namespace BeldeRia.Core.Pricing;

/// <summary>What one invoice line is priced from.</summary>
public sealed record LineInput
{
    public LineDirection Direction { get; init; } = LineDirection.Sell;
    public decimal GrossWeight { get; init; }
    public decimal StonesWeight { get; init; }
    public decimal PricePerGram { get; init; }
    public MakingType MakingType { get; init; }
    public decimal MakingValue { get; init; }
    /// <summary>Discount off the making charge (sale).</summary>
    public decimal Discount { get; init; }
    public decimal StonesValue { get; init; }
    public decimal StampFee { get; init; }
    /// <summary>Deduction off the gold value (purchase).</summary>
    public decimal Deduction { get; init; }
}

/// <summary>The shop's tax: rate in percent and what it is charged on.</summary>
public sealed record TaxSettings(decimal Rate, TaxBase Base);
