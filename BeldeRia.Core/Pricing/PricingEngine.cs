/*
 * Prices one gold line as either a purchase from a customer or a sale. Calculate rounds each part
 * with Money (2 places) or Weight (3 places) before combining the parts, so the totals are sums of
 * already-rounded amounts. A buy line is gold value minus a capped deduction. A sell line adds
 * making charge after discount, stones, stamp fee and tax, where TaxSettings decides which amounts
 * are taxed.
 */
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Pricing;

/// <summary>
/// On a buy line only NetWeight, GoldValue, Deduction and LineTotal are set; every other amount
/// stays zero.
/// </summary>
public sealed record LineResult
{
    public decimal NetWeight { get; init; }       // وزن الذهب (صافي)
    public decimal GoldValue { get; init; }       // قيمة الذهب
    public decimal MakingAmount { get; init; }    // المصنعية
    public decimal Discount { get; init; }        // الخصم (بالجنيه)
    public decimal StonesValue { get; init; }     // قيمة الأحجار
    public decimal StampFee { get; init; }        // الدمغة
    public decimal TaxBase { get; init; }         // الوعاء الضريبي
    public decimal TaxRate { get; init; }         // نسبة الضريبة المطبقة
    public decimal TaxAmount { get; init; }       // الضريبة
    public decimal Deduction { get; init; }       // خصم المشترى
    public decimal LineTotal { get; init; }       // إجمالي البند

    // حقول مشتقة للعرض
    public decimal NetMaking => MakingAmount - Discount;      // المصنعية بعد الخصم
    /// <summary>
    /// Example: making 975 and discount 75 give 75 / 975 * 100 = 7.69.
    /// </summary>
    public decimal DiscountPercent =>
        MakingAmount > 0 ? Math.Round(Discount / MakingAmount * 100, 2) : 0;
}

public static class PricingEngine
{
    /// <summary>
    /// AwayFromZero rounds halves upward in size: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal Money(decimal v)   => Trim(Math.Round(v, 2, MidpointRounding.AwayFromZero));
    public static decimal Weight(decimal v)  => Trim(Math.Round(v, 3, MidpointRounding.AwayFromZero));

    // إزالة أصفار القيم المستديرة من العرض والمخزون
    public static decimal Trim(decimal v) => v / 1.0000000000000000000000000000m;

    public static LineResult Calculate(LineInput i, TaxSettings tax)
    {
        // Only these five inputs are checked for negative values.
        if (i.GrossWeight < 0 || i.StonesWeight < 0 || i.PricePerGram < 0 ||
            i.MakingValue < 0 || i.Discount < 0)
            throw new ArgumentException(L.T("القيم لا يمكن أن تكون سالبة"));

        // Stones heavier than the gross weight give zero rather than a negative weight. Example:
        // 10.5 - 0.75 = 9.75 g, and at 3000 per gram the gold value is 29250.
        var netWeight = Weight(Math.Max(0, i.GrossWeight - i.StonesWeight));
        var goldValue = Money(netWeight * i.PricePerGram);

        // ===== شراء =====
        if (i.Direction == LineDirection.Buy)
        {
            // Capping the deduction at the gold value keeps the buy total from going below zero.
            var deduction = Math.Min(Money(i.Deduction), goldValue);
            return new LineResult
            {
                NetWeight = netWeight, GoldValue = goldValue,
                Deduction = deduction, LineTotal = goldValue - deduction
            };
        }

        // ===== بيع =====
        decimal making = i.MakingType switch
        {
            MakingType.PerGram  => Money(netWeight * i.MakingValue),
            MakingType.Fixed    => Money(i.MakingValue),
            MakingType.Percent  => Money(goldValue * i.MakingValue / 100m),
            _ => 0m
        };
        // الخصم بالجنيه على المصنعية ولا يتجاوزها
        var discount = Math.Min(Money(i.Discount), making);
        // The discount was capped at the making charge, so netMaking is never negative. Example:
        // 9.75 g at 100 per gram gives 975, minus 75 gives 900.
        var netMaking = making - discount;
        var stones = Money(i.StonesValue);
        var stamp = Money(i.StampFee);

        // The tax base is chosen from the settings. Continuing the example with MakingOnly, the
        // base is 900, and a rate of 14 gives a tax of 126.
        var taxBase = tax.Base switch
        {
            TaxBase.MakingOnly   => netMaking,
            TaxBase.MakingAndStamp => netMaking + stamp,
            TaxBase.Total        => goldValue + netMaking + stones + stamp,
            _                    => 0m
        };
        // With TaxBase.None the stored rate is zero as well. An unrecognized base value gives a
        // zero base but keeps the configured rate.
        var rate = tax.Base == TaxBase.None ? 0m : tax.Rate;
        var taxAmount = Money(taxBase * rate / 100m);

        // Example total: 29250 + 900 + 0 stones + 0 stamp + 126 = 30276.
        return new LineResult
        {
            NetWeight = netWeight, GoldValue = goldValue, MakingAmount = making,
            Discount = discount, StonesValue = stones, StampFee = stamp,
            TaxBase = taxBase, TaxRate = rate, TaxAmount = taxAmount,
            LineTotal = goldValue + netMaking + stones + stamp + taxAmount
        };
    }

    // تحويل وزن إلى عيار 21 (للتقارير)
    public static decimal Equivalent21(decimal weight, int purity)
        => Weight(weight * purity / 875m);

    // استنتاج سعر عيار آخر من سعر عيار أساسي
    public static decimal DerivePrice(decimal basePrice, int basePurity, int targetPurity)
        => basePurity > 0 ? Money(basePrice * targetPurity / basePurity) : 0m;
}
