using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public sealed record PawnRow(Pawn Pawn, string KaratName)
{
    public bool IsDue => Pawn.IsDue;
    /// <summary>
    /// Non-gold pawns without a fee are repaid at sale price, so no figure is shown. Redeemed pawns
    /// show the actual total.
    /// </summary>
    public string Expected => Pawn.Status != PawnStatus.Redeemed
        ? (Pawn.Kind == PawnKind.Gold || Pawn.Fee > 0 ? (Pawn.Amount + Pawn.Fee).ToString("#,0.##") : L.T("حسب سعر البيع"))
        : Pawn.RedeemTotal.ToString("#,0.##");
}
