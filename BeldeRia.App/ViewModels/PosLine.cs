/*
 * Holds one pending invoice line for display, pairing the request with its computed pricing result
 * and exposing read-only values for binding, including a signed total.
 */
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>سطر واحد في الفاتورة على الشاشة قبل التثبيت.</summary>
public sealed class PosLine
{
    public required InvoiceLineRequest Request { get; init; }
    public required Core.Pricing.LineResult Result { get; init; }
    public required string KaratName { get; init; }
    public string? Barcode { get; init; }
    /// <summary>
    /// Only the Buy direction counts as a purchase; any other direction is shown as a sale, so a
    /// LineTotal of 500 appears as -500 for a buy and 500 otherwise.
    /// </summary>
    public bool IsBuy => Request.Input.Direction == Core.Entities.LineDirection.Buy;
    public string DirectionName => IsBuy ? Core.Localization.L.T("شراء") : Core.Localization.L.T("بيع");
    public string Description => Request.Description;
    public decimal NetWeight => Result.NetWeight;
    public decimal PricePerGram => Request.Input.PricePerGram;
    public decimal GoldValue => Result.GoldValue;
    public decimal NetMaking => Result.NetMaking;
    public decimal Tax => Result.TaxAmount;
    /// <summary>المبلغ بإشارته: البيع موجب يدخل الخزنة، والشراء سالب.</summary>
    public decimal Total => IsBuy ? -Result.LineTotal : Result.LineTotal;
}
