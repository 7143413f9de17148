using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>سطر الرهن في الجدول.</summary>
public sealed record PawnRow(Pawn Pawn, string KaratName)
{
    /// <summary>
    /// The phone is added to the line only when it isn't null.
    /// </summary>
    public string CustomerLine => Pawn.CustomerPhone is null ? Pawn.CustomerName : $"{Pawn.CustomerName} — {Pawn.CustomerPhone}";
    public string KindName => Pawn.KindName;
    /// <summary>
    /// A pawn with no due date shows as open.
    /// </summary>
    public string Due => Pawn.DueDate?.ToString("yyyy/MM/dd") ?? L.T("مفتوح");
    public string WeightText => $"{Pawn.Weight:N3} {L.T("جم")}";
    public string AmountText => Num.Money(Pawn.Amount);

    public bool IsDue => Pawn.IsDue;
    /// <summary>
    /// Buy-back pawns without a fee are repaid at sale price, so no figure is shown. Redeemed pawns
    /// show the actual total.
    /// </summary>
    public string Expected => Pawn.Status != PawnStatus.Redeemed
        ? (Pawn.Kind == PawnKind.Fee || Pawn.Fee > 0 ? (Pawn.Amount + Pawn.Fee).ToString("#,0.##") : L.T("حسب سعر البيع"))
        : Pawn.RedeemTotal.ToString("#,0.##");
}
